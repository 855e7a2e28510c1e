/*
 * Controls one answer cube. It maps each logical Face to the renderer material slot whose name
 * contains that face's name, and exposes this as a texture indexer so the game can paint the cube
 * face by face. It also resets and sets the cube's spin through a Spin component on the parent.
 * RampSpeed plays a scale tween while speeding up the spin.
 */
using UnityEngine;
using System.Collections;

public class CubeWrapCube : MonoBehaviour
{
    /// <summary>
    /// Indexer used by setupTest. Renderer.materials gives this renderer's own material instances,
    /// so a texture set here changes only this cube.
    /// </summary>
    public class CubeWrapFace
    {
        public CubeWrapFace(Renderer renderer, Face[] lookupTable)
        {
            _renderer = renderer;
            _materialLookupTable = lookupTable;
            
        }

        public Texture this[Face index]
        {
            get
            {
                return _renderer.materials[(int)_materialLookupTable[(int)index]].mainTexture;
            }

            set
            {
                _renderer.materials[(int)_materialLookupTable[(int)index]].mainTexture = value;
            }
        }

        Renderer _renderer;
        Face[] _materialLookupTable;
    }

    public enum Face
    {
        Front,
        Right,
        Back,
        Left,
        Top,
        Bottom
    };

    private void Start()
    {
        // Matching uses a case-insensitive substring, and the last matching face wins; a slot with
        // no match keeps Front, the default.
        Face[] allFaces = System.Enum.GetValues(typeof(Face)) as Face[];
        Face[] fromMaterial = new Face[_cube.renderer.sharedMaterials.Length];
        Face[] toMaterial = new Face[_cube.renderer.sharedMaterials.Length];
        for (int i = 0; i < _cube.renderer.sharedMaterials.Length; i++)
        {
            foreach (Face face in allFaces)
            {
                if (_cube.renderer.sharedMaterials[i].name.ToLower().Contains(face.ToString().ToLower()))
                {
                    fromMaterial[i] = face;
                }
            }
            _cube.renderer.materials[i] = Instantiate(_cube.renderer.sharedMaterials[i]) as Material;
        }
        // Turns slot-to-face into face-to-slot, using allFaces[i] as the Face whose int value is
        // i. Slot 2 named for Top gives toMaterial[4] = Back, and (int)Back is 2, so the indexer
        // reaches slot 2. Assumes six slots.
        foreach (Face face in allFaces)
        {
            for(int i = 0; i < fromMaterial.Length; i++)
            {
                if(fromMaterial[i] == face)
                {
                    toMaterial[(int)face] = allFaces[i];
                }
            }
        }

        _faces = new CubeWrapFace( _cube.renderer, toMaterial);
        _spin = _cube.transform.parent.GetComponent<Spin>();
        _scale = _cube.GetComponent<TweenScale>();
    }

    public void SetVelocity(Vector3 vel)
    {
        _spin.enabled = false;
        // Each puzzle starts the spin from the identity rotation, and the scale tween is reset to
        // undo the last RampSpeed.
        _cube.transform.parent.rotation = Quaternion.identity;
        _spin.enabled = true;
        _spin.rotationsPerSecond = vel;

        _scale.ResetToBeginning();
    }

    IEnumerator SpeedRamp(float duration)
    {
        float time = 0.0f;
        // Sets the speed to length 1 in the same direction, then grows it 15% every 0.1 s. A 1.5 s
        // duration gives about 15 steps, ending near 8; a zero velocity stays zero.
        _spin.rotationsPerSecond = _spin.rotationsPerSecond.normalized * 1.0f;
        while (time < duration)
        {
            _spin.rotationsPerSecond *= 1.15f;
            yield return new WaitForSeconds(0.1f);
            time += 0.1f;
        }
    }

    public void RampSpeed(float duration)
    {
        // The scale tween and the speed ramp run over the same duration.
        _scale.duration = duration;
        _scale.PlayForward();
        StartCoroutine(SpeedRamp(duration));
    }


    //======================================================================
    // Public fields
    //======================================================================

    public MeshRenderer _cube = null;

    /// <summary>
    /// Null until Start has run.
    /// </summary>
    public CubeWrapFace faces
    {
        get { return _faces; }
    }

    //======================================================================
    // Private fields
    //======================================================================

    private Spin _spin;
    private TweenScale _scale;

    private CubeWrapFace _faces;
}
