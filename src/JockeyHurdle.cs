/*
 * A hurdle on the track. When its edge trigger collider enters, it announces itself through
 * onHurdleAppear. show() and hide() fade its grid of child shapes, and onCrashed plays a
 * fence-drop sprite sequence and then fades the fence. A horse leaving contact while not jumping,
 * landing or avoiding fires onCrashFinished. removeShapes deactivates every child shape, and
 * addShape activates and styles the first inactive one.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;


public class JockeyHurdle : MonoBehaviour
{
	public delegate void HurdleEvent(JockeyHurdle hurdle);
	
	public HurdleEvent onHurdleAppear,
					   onCrashFinished;
	public UISprite _fence;
	public string _fenceDropFormat;
	public int _fenceDropFrames;
	public float _fenceDropDelay,
				 _fenceDropFramerate;
	private string _fenceDefaultSprite;
	public UIGrid _shapesGrid;
	public Collider _edgeTrigger;
	
	private TweenAlpha _fenceTween,
					   _shapesTween;
	
	private JockeyShape[] _shapes;
	private List<JockeyShape> _activeShapes;
	
	/// <summary>
	/// An empty cache is refilled from the active children, so an empty result rescans on every
	/// call.
	/// </summary>
	public List<JockeyShape> shapes
	{
		get
		{
			if (_activeShapes.Count == 0)
				foreach (JockeyShape s in _shapes)
					if (s.gameObject.activeSelf)
						_activeShapes.Add(s);
			return _activeShapes;
		}
	}
	
	void Start()
	{
		// Keeps the upright fence sprite so show() can restore it after a drop animation.
		if (string.IsNullOrEmpty(_fenceDefaultSprite))
			_fenceDefaultSprite = _fence.spriteName;
		_fenceTween = _fence.GetComponent<TweenAlpha>();
		
		_activeShapes = new List<JockeyShape>();
		_shapes = GetComponentsInChildren<JockeyShape>();
		for (int i = 0; i < _shapes.Length; i++)
		{
			_shapes[i].name = "shape " + i;
			// Starts each shape by hand so its sprite is cached before addShape sets shape or
			// colour.
			_shapes[i].SendMessage("Start");
		}
		
		_shapesTween = _shapesGrid.GetComponent<TweenAlpha>();
		_shapesTween.value = 0.0f;
	}
	
	/// <summary>
	/// Creates the list and finds the shapes itself, so it works even before Start.
	/// </summary>
	public void removeShapes()
	{
		if (_activeShapes == null)
			_activeShapes = new List<JockeyShape>();
		int before = shapes.Count;
		_activeShapes.Clear();
		if (_shapes == null)
			_shapes = GetComponentsInChildren<JockeyShape>();
		foreach (JockeyShape s in _shapes)
			s.gameObject.SetActive(false);
		int after = shapes.Count;
	}
	
	/// <summary>
	/// Fills the first inactive shape; does nothing once all are active.
	/// </summary>
	public void addShape(string shapeSprite, Color color)
	{
		foreach (JockeyShape s in _shapes)
		{
			if (!s.gameObject.activeSelf)
			{
				s.gameObject.SetActive(true);
				s.shape = shapeSprite;
				s.color = color;
				_activeShapes.Add(s);
				int count = shapes.Count;
				break;
			}
		}
	}
	
	public void show()
	{
		int count = shapes.Count;
		_fenceTween.ResetToBeginning();
		_shapesGrid.Reposition();
		_shapesTween.PlayForward();
		_fence.spriteName = _fenceDefaultSprite;
	}
	
	public void hide()
	{
		_shapesTween.PlayReverse();
	}
	
	public void onCrashed()
	{
		StartCoroutine(fenceDropAnimation());
	}
	
	/// <summary>
	/// Each frame name comes from _fenceDropFormat with the index as {0}; three frames at 12 fps
	/// take about a quarter second before the fade.
	/// </summary>
	IEnumerator fenceDropAnimation()
	{
		yield return new WaitForSeconds(_fenceDropDelay);
		
		for (int f = 0; f < _fenceDropFrames; f++)
		{
			_fence.spriteName = string.Format(_fenceDropFormat, f);
			yield return new WaitForSeconds(1f / _fenceDropFramerate);
		}
		
		_fenceTween.PlayForward();
	}
	
	private void OnTriggerEnter(Collider other)
	{
		if (other == _edgeTrigger)
			onHurdleAppear(this);
	}
	
	private void OnTriggerExit(Collider other)
	{
		JockeyHorse horse = other.GetComponent<JockeyHorse>();
		if (horse != null && !horse.isJumping && !horse.isLanding && !horse.isAvoiding)
			if (onCrashFinished != null)
				onCrashFinished(this);
	}
}
