/*
 * Holds the shapes under one cluster object. Indexing returns a shape and records this cluster as
 * its parent.
 */
using UnityEngine;

public class RedHerringCluster : MonoBehaviour {
	private RedHerringShape[] _shapes;

	public RedHerringShape this[int value] {
		get {
			_shapes[value].parentCluster = this;
			return _shapes[value];
		}
	}

	public int numShapes {
		get {
			return _shapes.Length;
		}
	}

	public RedHerringGroup parentGroup { get; set; }

	void Start () {
		_shapes = GetComponentsInChildren<RedHerringShape>();
	}
}
