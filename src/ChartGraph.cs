/*
 * Plots a list of values as a line chart inside an NGUI widget, either through a UILineRenderer or
 * by positioning ChartPoint children chained to each other, with axis ticks laid out by UIGrid
 * components. Start gathers and orders the points and ticks and hides every point. plot grows
 * those arrays by cloning their first element when the data is longer, stores each value as a raw
 * position and settles the Y upper bound. It then labels the ticks and rescales the raw positions
 * into the drawing area's width and height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI.Extensions;

public class ChartGraph : MonoBehaviour {

	private ChartPoint[] _points;
	public UISprite _spriteX;
	private UIGrid _xAxisTicksGrid;
	private ChartTick[] _xAxisTicks;
	public UISprite _spriteY;
	public int _ticksX;
	public int _ticksY;
	[Tooltip("if set to 0, chart will clamp upper bound to max value")]
	public float _maxY;
	// The upper bound last taken from the data; while _maxY still holds it, the next plot clamps
	// to its own maximum.
	private float _dataMaxY;
	[Tooltip("lower bound of chart")]
	public float _minY;
	private UIGrid _yAxisTicksGrid;
	private ChartTick[] _yAxisTicks;
	private UILineRenderer _lineRenderer;

	public List<float> testData;

	void Start () {
		_lineRenderer = GetComponentInChildren<UILineRenderer>();

		_points = GetComponentsInChildren<ChartPoint>(true);
		// A three-digit index such as "point 007" makes the name sort below keep the found order,
		// and clones that plot adds sort after them.
		for (var i=0; i<_points.Length; i++) {
			_points[i].name = "point " + i.ToString("D3");
		}
		Array.Sort(_points, delegate(ChartPoint left, ChartPoint right) {
			return left.name.CompareTo(right.name);
		});

		_xAxisTicksGrid = _spriteX.GetComponentInChildren<UIGrid>();
		if (_xAxisTicksGrid != null) {
			_xAxisTicks = _xAxisTicksGrid.GetComponentsInChildren<ChartTick>();
		} else {
			_xAxisTicks = new ChartTick[0];
		}
		for (var i=0; i<_xAxisTicks.Length; i++) {
			_xAxisTicks[i].name = "tick " + i.ToString("D3");
		}
		Array.Sort(_xAxisTicks, delegate(ChartTick left, ChartTick right) {
			return left.name.CompareTo(right.name);
		});

		_yAxisTicksGrid = _spriteY.GetComponentInChildren<UIGrid>();
		if (_yAxisTicksGrid != null) {
			_yAxisTicks = _yAxisTicksGrid.GetComponentsInChildren<ChartTick>();
		} else {
			_yAxisTicks = new ChartTick[0];
		}
		Array.Sort(_yAxisTicks, delegate(ChartTick left, ChartTick right) {
			return left.name.CompareTo(right.name);
		});

		foreach (var point in _points) {
			point.gameObject.SetActive(false);
		}
	}

	[ContextMenu("plot")]void plot() {
		plot(testData);
	}

	public void plot(List<float> data, List<string> labelsX=null, List<string> labelsY=null) {
		testData = data;

		var maxValue = float.MinValue;
		var minValue = float.MaxValue;

		// The arrays only ever grow; with shorter data the extra points are hidden and the extra
		// ticks are relabelled further down. With a UILineRenderer only the X ticks grow.
		if (_points.Length < data.Count) {

			var tempXTicks = new List<ChartTick>(_xAxisTicks);
			var tempPoints = new List<ChartPoint>(_points);

			if (_lineRenderer == null) {
				_points = new ChartPoint[data.Count];
			}
			if (_xAxisTicksGrid != null) {
				_xAxisTicks = new ChartTick[data.Count];
			}

			for (var i=0; i<data.Count; i++) {

				if (_xAxisTicksGrid != null) {
					if (i < tempXTicks.Count) {
						_xAxisTicks[i] = tempXTicks[i];
					} else {
						// Each new tick is a clone of tick 0 under the same parent, so at least
						// one tick must already exist.
						_xAxisTicks[i] = NGUITools.AddChild(_xAxisTicks[0].
							transform.parent.gameObject, _xAxisTicks[0].gameObject).
							GetComponent<ChartTick>();
						_xAxisTicks[i].name = "tick " + i.ToString("D3");
					}
				}

				if (_lineRenderer != null) { continue; }
				if (i < tempPoints.Count) {
					_points[i] = tempPoints[i];
				} else {
					_points[i] = NGUITools.AddChild(_points[0].transform.parent.gameObject, _points[0].gameObject).GetComponent<ChartPoint>();
					_points[i].name = "point " + i.ToString("D3");
				}

			}
		}

		if (_lineRenderer != null) {
			(transform as RectTransform).sizeDelta = new Vector2(GetComponent<UIWidget>().width, GetComponent<UIWidget>().height);
			_lineRenderer.Points = new Vector2[data.Count];
			for (var i=0; i<data.Count; i++) {
				maxValue = Mathf.Max (maxValue, data[i]);
				minValue = Mathf.Min (minValue, data[i]);
				_lineRenderer.Points[i] = new Vector2((float)i, data[i]);
			}

		} else {
			for (var i=0; i<_points.Length; i++) {
				_points[i].gameObject.SetActive(i<data.Count);
				if (i < data.Count) {
					maxValue = Mathf.Max (maxValue, data[i]);
					minValue = Mathf.Min (minValue, data[i]);
					// The raw value waits in localPosition.y until the rescaling loop at the end
					// reads it back.
					_points[i].transform.localPosition = new Vector2((float)i, data[i]);
					// The point for the last value gets null, so ChartPoint draws no segment past
					// it.
					_points[i]._next = (i < data.Count-1) ? _points[i+1] : null;
					if (_points[i]._showLabel) {
						_points[i].text = data[i].ToString("N0");
					}
				}

			}
		}

		// Example: with _maxY left at 0, a plot peaking at 80 sets both fields to 80, and a later
		// plot peaking at 120 raises them to 120; an inspector value of 200 differs from _dataMaxY
		// and is kept.
		if (_maxY == _dataMaxY && data.Count > 0) {
			_maxY = _dataMaxY = maxValue;
		}

		UIWidget parentWidget = _points[0].transform.parent.GetComponent<UIWidget>();

		var totalWidthForRendering = _lineRenderer != null ? _lineRenderer.rectTransform.rect.width : parentWidget.width;
		var totalHeighForRendering = _lineRenderer != null ? _lineRenderer.rectTransform.rect.height : parentWidget.height;

		if (_yAxisTicksGrid != null) {
			for (var i=0; i<_yAxisTicks.Length; i++) {
				_yAxisTicks[i].gameObject.SetActive(i<=_ticksY);
				// With _minY 0, _maxY 100 and _ticksY 4, ticks 0 to 3 read 100, 75, 50 and 25, and
				// the bottom tick 4 is blank; entries in labelsY take precedence.
				_yAxisTicks[i].text = (labelsY != null && i < labelsY.Count) ? labelsY[i] : (i == _ticksY) ? string.Empty : Mathf.RoundToInt(_minY + (_maxY - _minY) / _ticksY * (_ticksY-i)).ToString();
			}
			_yAxisTicksGrid.cellHeight = totalHeighForRendering / _ticksY;
			_yAxisTicksGrid.repositionNow = true;
		}
		if (_xAxisTicksGrid != null) {
			for (var i=0; i<_xAxisTicks.Length; i++) {
				_xAxisTicks[i].gameObject.SetActive(i<=(_ticksX == 0 ? data.Count : _ticksX));
				_xAxisTicks[i].text = (labelsX != null && i < labelsX.Count) ? labelsX[i] : (i == 0) ? string.Empty : i.ToString();
			}
			_xAxisTicksGrid.cellWidth = totalWidthForRendering / Mathf.Max(1, _ticksX == 0 ? data.Count : _ticksX);
			_xAxisTicksGrid.repositionNow = true;
		}

		var xPos = 0f;
		// Four values over a width of 300 sit at x 0, 100, 200 and 300; a single value divides by
		// 1.
		var xInterval = totalWidthForRendering / Mathf.Max(1, data.Count-1);


		if (_lineRenderer != null) {
			for (var i =0; i< _lineRenderer.Points.Length; i++) {
				// With bounds 0 and 80 and a height of 200, a value of 40 maps to y 100.
				_lineRenderer.Points[i].Set(xPos, (data[i] - _minY) / (_maxY - _minY) * totalHeighForRendering);
				xPos += xInterval;
			}
		} else {

			for (var i=0; i<_points.Length; i++) {
				_points[i].transform.localPosition = new Vector2(xPos,(_points[i].transform.localPosition.y - _minY) / (_maxY - _minY) * totalHeighForRendering);
				xPos += xInterval;
			}
		}

	}

}
