/*
 * Spawns colored burst effects. The first instance to wake becomes the prototype. Create clones it
 * beside a target object, then colors and randomly rotates the clone. Update destroys each played
 * clone once its animation time has passed.
 */
using UnityEngine;

public class ColorRollExplosion : MonoBehaviour {
	public UISprite _sprite;
	public SimpleAnimation _animation;

	float _endTime;

	static ColorRollExplosion _prototype;

	// Use this for initialization
	void Awake () {
		_endTime = 0;
		if (_prototype == null) {
			_prototype = this;
		}
	}

	/// <summary>
	/// Spawns one burst per digit of colorData, each digit indexing ColorRoll's active colors.
	/// </summary>
	public static void Create(GameObject obj, string colorData) {
		ColorRoll game = GameObject.FindObjectOfType<ColorRoll>();
		for (int i = 0; i < colorData.Length; i++) {
			string part = colorData.Substring(i, 1);
			int intpart = int.Parse(part);
			Create (obj, game.wedgeColors[intpart]);
		}
	}

	public static void Create(GameObject obj, Color color) {
		GameObject temp = NGUITools.AddChild(obj.transform.parent.gameObject, _prototype.gameObject);
		temp.transform.localPosition = obj.transform.localPosition;
		ColorRollExplosion expl = temp.GetComponent<ColorRollExplosion>();
		expl.Play(color);
	}

	void Play(Color color) {
		_sprite.color = color;
		_sprite.transform.Rotate(Vector3.forward, Random.Range(0, 360));
		_animation.enabled = true;
		_endTime = Time.time + _animation._framesPerSecond/60f * _animation._numFrames;
	}

	void Start () {

	}

	// Update is called once per frame
	void Update () {
		// _endTime stays 0 on the prototype, so only clones that were played destroy themselves.
		if (_endTime > 0 && Time.time > _endTime) {
			NGUITools.Destroy(gameObject);
		}
	}
}
