/*
 * Lays out a bar chart. Start gathers the child BarPoint bars and the axis ChartTick labels, sorts
 * each set by name and hides the bars, and plot relies on those cached arrays. plot first parks
 * each raw value in its bar's local y. It then fills the tick texts and sizes the axis grids.
 * Finally it turns each parked value into a bar height and a slot position along x, shaped by
 * _minY, _maxY, _ticksY, _alignment and _minDotSpacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BarGraph : MonoBehaviour {

	private BarPoint[] _points;

	public UISprite _spriteX;
	private UIGrid _xAxisTicksGrid;
	private ChartTick[] _xAxisTicks;
	public UISprite _spriteY;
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

	public UIWidget.Pivot _alignment;
	public float _minDotSpacing;

	public List<float> testData;

	void Start () {
		_points = GetComponentsInChildren<BarPoint>(true);
		// Name order is bar order; plot renames bars point00, point01 and so on, so a later Start
		// keeps the same order.
		Array.Sort(_points, (left,right) => left.name.CompareTo(right.name));
		
		_xAxisTicksGrid = _spriteX.GetComponentInChildren<UIGrid>();
		if(_xAxisTicksGrid!=null){
			_xAxisTicks = _xAxisTicksGrid.GetComponentsInChildren<ChartTick>(true);
		}else{
			_xAxisTicks = new ChartTick[0];
		}
		Array.Sort(_xAxisTicks, (left, right) => left.name.CompareTo(right.name));
		_yAxisTicksGrid = _spriteY.GetComponentInChildren<UIGrid>();
		if(_yAxisTicksGrid!=null){
			_yAxisTicks = _yAxisTicksGrid.GetComponentsInChildren<ChartTick>(true);
		}else{
			_yAxisTicks = new ChartTick[0];
		}
		Array.Sort(_yAxisTicks, (left, right) => left.name.CompareTo(right.name));

		foreach (BarPoint bp in _points) {
			bp.gameObject.SetActive(false);
		}
	}
	[ContextMenu("plot")]
	void plot(){
		Start();
		this.plot(testData);
	}

	public void plot(List<float> data, List<string> labelsX = null, List<string> labelsY = null){
		testData = data;
		float maxData = float.MinValue;
		float minData = float.MaxValue;
		for (int i = 0; i < _points.Length; i++) {
			_points[i].gameObject.SetActive(i < data.Count);
			_points[i].name = "point" + i.ToString("D2");
			if(i < data.Count){
				maxData = Mathf.Max(maxData,data[i]);
				minData = Mathf.Min(minData,data[i]);
				// localPosition.y holds the raw value only until the last loop reads it back to
				// compute the bar height.
				_points[i].transform.localPosition = new Vector2(i,data[i]);
				if(_points[i]._showLabel){
					_points[i].text = data[i].ToString(string.Empty);
				}
			}
		}
		// Both fields start at 0, so a _maxY of 0 tracks the data: a plot with maximum 37 sets
		// both to 37, and the next with maximum 50 sets both to 50. Any other _maxY is kept.
		if(_maxY == _dataMaxY && data.Count > 0){
			_maxY = _dataMaxY = maxData;
		}
		UIWidget graphWidget = _points[0].transform.parent.GetComponent<UIWidget>();
		
		//setup Y axis ticks
		for (int i = 0; i < _yAxisTicks.Length; i++) {
			// Shows _ticksY + 1 ticks; with range 0 to 100 and _ticksY 4 the default labels read
			// 100, 75, 50, 25, 0 from index 0 down.
			_yAxisTicks[i].gameObject.SetActive(i <= _ticksY);
			//assume animator is disabled
			if(_yAxisTicks[i].gameObject.activeSelf){
				_yAxisTicks[i].text = labelsY != null && i < labelsY.Count? labelsY[i] : Mathf.RoundToInt(_minY + (_maxY-_minY)/_ticksY*(_ticksY-i)).ToString();
			}
		}
		//setup X axis ticks
		for (int i = 0; i < _xAxisTicks.Length; i++) {
			_xAxisTicks[i].gameObject.SetActive(i < data.Count);
			//assume animator is disabled
			if(_xAxisTicks[i].gameObject.activeSelf){
				_xAxisTicks[i].text = labelsX != null && i < labelsX.Count? labelsX[i] : i == 0? string.Empty : i.ToString();
			}
		}
		// The cell height uses integer division: a 310-high graph with 4 tick intervals gets
		// 77-high cells.
		if(_yAxisTicksGrid!=null){
			//properly space y grid
			_yAxisTicksGrid.cellHeight = graphWidget.height / _ticksY;
			_yAxisTicksGrid.Reposition();
		}

		//calculate dot widths/spacing and positions
		//subtract desired spacing from spacing to get dot widths
		float width = Mathf.Round((float)(graphWidget.width / Mathf.Max(1,data.Count)));//graph space around each point
		// The slot width above is integer division: 500 wide over 6 values gives 83, and
		// _minDotSpacing 10 makes bars Mathf.Round(83 - 5) = 78 wide.
		float dotWidth = Mathf.Round(width - _minDotSpacing * 0.5f); 
		if(_xAxisTicksGrid!=null){
			//spread x grid evenly
			_xAxisTicksGrid.cellWidth = width;
			_xAxisTicksGrid.Reposition();
		}


		float x = 0;
		float offsetX = 0;
		switch (_alignment) {
		case UIWidget.Pivot.Left:
		case UIWidget.Pivot.TopLeft:
		case UIWidget.Pivot.BottomLeft:
		default:
			offsetX = 0;
			break;
		case UIWidget.Pivot.Center:
		case UIWidget.Pivot.Top:
		case UIWidget.Pivot.Bottom:
			offsetX = width * 0.5f;
			break;
		case UIWidget.Pivot.Right:
		case UIWidget.Pivot.TopRight:
		case UIWidget.Pivot.BottomRight:
			offsetX = width;
			break;
		}
		for (int i = 0; i < _points.Length; i++) {
			// A value of 50 in the range 0 to 100 on a 200-high graph gives a 100-high bar.
			float y = Mathf.Round((_points[i].transform.localPosition.y - _minY) / (_maxY - _minY) * graphWidget.height);
			_points[i].dotHeight = y;
			_points[i].dotWidth = dotWidth;
			float offsetY = 0;
			// Each offset matches the pivot, so every bar's bottom edge sits at local y 0.
			switch (_alignment) {
			case UIWidget.Pivot.Left:
			case UIWidget.Pivot.Center:
			case UIWidget.Pivot.Right:
				offsetY = y * 0.5f;
				break;
			case UIWidget.Pivot.TopLeft:
			case UIWidget.Pivot.Top:
			case UIWidget.Pivot.TopRight:
				offsetY = y;
				break;
			case UIWidget.Pivot.BottomLeft:
			case UIWidget.Pivot.Bottom:
			case UIWidget.Pivot.BottomRight:
			default:
				offsetY = 0;
				break;
			}
			_points[i].GetComponent<UIWidget>().pivot = _alignment;
			_points[i].transform.localPosition = new Vector2(x + offsetX, offsetY);
			x += width;
		}
	}
	
}
