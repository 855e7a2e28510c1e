/*
 * Holds the weights in one basket and arranges them on the layout whose index equals the number of
 * weights already present, so layout k serves k+1 weights.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;

public class ArbitraryBasket : MonoBehaviour {
	[Serializable]
	public class Layout {
		public int size;
		public UIWidget[] points;
	}
	public Layout[] _layouts = null;
	
	private List<ArbitraryWeight> _weights = null;
	public List<ArbitraryWeight> weights { get {
		return _weights;
	}}
	
	public int totalWeight { get {
		int weight = 0;
		foreach (ArbitraryWeight w in _weights) {
			weight += w.weight;
		}
		return weight;
	}}
	
	void Start () {
		_weights = new List<ArbitraryWeight>();
	}
	
	public int addWeight(ArbitraryWeight weight, int size) {
		// _layouts needs an entry for every weight that will be added.
		Layout layout = _layouts[_weights.Count];
		
		_weights.Add(weight);
		
		weight.SendMessage("Start");
		
		// Every add re-parents all weights onto the new layout's points. With size 5, the integer
		// size/2 is 2, so each weight sits at y 1.5.
		for (int i = 0; i < _weights.Count && i < layout.points.Length; i++) {
			_weights[i].transform.parent = layout.points[i].transform;
			
			int weightOffset = size / 2;
			
			_weights[i].transform.localPosition = new Vector3(0, weightOffset * .75f);
			
			_weights[i].transform.localScale = Vector3.one;
			
			_weights[i].size = size;
		}
		
		return totalWeight;
	}
	public void removeWeights() {
		foreach (ArbitraryWeight w in _weights) {
			NGUITools.Destroy(w.gameObject);
		}
		
		_weights.Clear();
	}
}
