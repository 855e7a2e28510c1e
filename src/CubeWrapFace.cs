/*
 * Drives the flat, unfolded copy of the answer cube. Each child UITexture is matched to a Face by
 * its object name, and CubeUnwrapFace exposes a Face-indexed texture property over them. The game
 * copies the chosen cube's six textures through it, using the same Face-based access as the 3D
 * cubes.
 */
using UnityEngine;

public class CubeWrapFace : MonoBehaviour
{
    //----------------------------------------------------------------------
    public class CubeUnwrapFace
    {
        public CubeUnwrapFace(UITexture[] textures, CubeWrapCube.Face[] lookupTable)
        {
            _textures = textures;
            _materialLookupTable = lookupTable;
        }

        /// <summary>
        /// Uses the same face-to-slot step as the 3D cube, where the lookup gives an index into the
        /// child textures.
        /// </summary>
        public Texture this[CubeWrapCube.Face index]
        {
            get
            {
                return _textures[(int)_materialLookupTable[(int)index]].mainTexture;
            }

            set
            {
                _textures[(int)_materialLookupTable[(int)index]].mainTexture = value;
            }
        }

        UITexture[] _textures;
        CubeWrapCube.Face[] _materialLookupTable;
    }

    //======================================================================
    // Private methods
    //======================================================================

    //----------------------------------------------------------------------
    private void Start()
    {
        // Every UITexture under this object takes part, and each needs a face name in its object
        // name; any that match no face default to Front.
        _textures = GetComponentsInChildren<UITexture>();
        CubeWrapCube.Face[] allFaces = System.Enum.GetValues(typeof(CubeWrapCube.Face)) as CubeWrapCube.Face[];
        CubeWrapCube.Face[] fromMaterial = new CubeWrapCube.Face[_textures.Length];
        CubeWrapCube.Face[] toMaterial = new CubeWrapCube.Face[_textures.Length];
        for (int i = 0; i < _textures.Length; i++)
        {
            foreach (CubeWrapCube.Face face in allFaces)
            {
                if (_textures[i].name.ToLower().Contains(face.ToString().ToLower()))
                {
                    fromMaterial[i] = face;
                }
            }
        }
        // Builds the face-to-texture indices the same way as CubeWrapCube.Start, and likewise
        // assumes six child textures, one per face.
        foreach (CubeWrapCube.Face face in allFaces)
        {
            for(int i = 0; i < fromMaterial.Length; i++)
            {
                if(fromMaterial[i] == face)
                {
                    toMaterial[(int)face] = allFaces[i];
                }
            }
        }

        _faces = new CubeUnwrapFace(_textures, toMaterial);
    }

    //======================================================================
    // Accessors
    //======================================================================

    //----------------------------------------------------------------------
    public CubeUnwrapFace faces
    {
        // Null until Start has run; the game reads it only after waiting one frame.
        get { return _faces; }
    }

    //======================================================================
    // Private fields
    //======================================================================

    private UITexture[] _textures;
    private CubeUnwrapFace _faces;
}
