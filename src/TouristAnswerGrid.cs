/*
 * Lays out the children of a UIGrid-derived grid in one row or column, advancing each child by its
 * own measured width or height plus _cellPadding instead of a fixed cell size. A child with a
 * TouristShape is measured by that shape's bounds, and any other child by its widgets. Children
 * are ordered by the chosen sorting mode, then either placed directly or animated with
 * SpringPosition. A pivot offset is then subtracted, the panel constraint is applied, and
 * onReposition fires.
 */
using UnityEngine;
using System.Collections.Generic;

public class TouristAnswerGrid : UIGrid {

	/// <summary>
	/// Gap added after each child's size, in the grid's local units; for example, widths 40 and 60
	/// with padding 5 place three children at x = 0, 45 and 110.
	/// </summary>
	public float _cellPadding;

    #region METHODS
    public override void Reposition()
	{
		// While playing, if Init has not yet run on an active grid, the request is only flagged so
		// the layout happens after initialization.
		if (Application.isPlaying && !mInitDone && NGUITools.GetActive(this))
		{
			mReposition = true;
			return;
		}
		
		if (!mInitDone) Init();
		mReposition = false;
		
		Transform myTrans = transform;
		int x = 0, y = 0, maxX = 0, maxY = 0;
		
		
		if (sorting != Sorting.None)
		{
			List<Transform> list = new List<Transform>();

			// Null children are dropped, and so are inactive ones when hideInactive is set, so
			// only laid-out children get sorted.
			for (int i = 0; i < myTrans.childCount; ++i)
			{
				Transform t = myTrans.GetChild(i);
				
				if (t)
				{
					if (!hideInactive || NGUITools.GetActive(t.gameObject))
					{
						list.Add(t);
					}
				}
			}
			
			if (sorting == Sorting.Alphabetic) list.Sort(UIGrid.SortByName);
			else if (sorting == Sorting.Horizontal) list.Sort(UIGrid.SortHorizontal);
			else if (sorting == Sorting.Vertical) list.Sort(UIGrid.SortVertical);
			else Sort(list);

			float tempX = 0;
			float tempY = 0;
			
			for (int i = 0, imax = list.Count; i < imax; ++i)
			{
				Transform t = list[i];
				
				if (!NGUITools.GetActive(t.gameObject) && hideInactive) continue;
				// The existing z is kept so the child's depth ordering survives repositioning.
				float depth = t.localPosition.z;
				
				TouristShape shape = t.GetComponent<TouristShape>();
				// TouristShape.bounds is the size the shape computed from its visible blocks,
				// which is used in preference to measuring every child widget.
				Bounds b = (shape != null ? shape.bounds : NGUIMath.CalculateRelativeWidgetBounds(t));
				Vector3 pos = (arrangement == Arrangement.Horizontal) ?
					new Vector3(tempX, -tempY, depth):
					new Vector3(tempX, -tempY, depth);
				
				// Only the arrangement's axis advances, so every child keeps 0 on the other axis.
				if (arrangement == Arrangement.Horizontal)
					tempX+= b.size.x + _cellPadding;
				else
					tempY += b.size.y + _cellPadding;

				if (animateSmoothly && Application.isPlaying)
				{
					SpringPosition sp = SpringPosition.Begin(t.gameObject, pos, 15f);
					sp.updateScrollView = true;
				}
				else t.localPosition = pos;

				// maxX and maxY count children per line up to maxPerLine, not distances; when
				// maxPerLine is 0, x keeps growing and y stays 0.
				maxX = Mathf.Max(maxX, x);
				maxY = Mathf.Max(maxY, y);

				if (++x >= maxPerLine && maxPerLine > 0)
				{
					x = 0;
					++y;
				}
			}
		}
		else
		{
			float tempX = 0;
			float tempY = 0;
			for (int i = 0; i < myTrans.childCount; ++i)
			{
				Transform t = myTrans.GetChild(i);
				
				if (!NGUITools.GetActive(t.gameObject) && hideInactive) continue;
				
				TouristShape shape = t.GetComponent<TouristShape>();
				Bounds b = (shape != null ? shape.bounds : NGUIMath.CalculateRelativeWidgetBounds(t));
				float depth = t.localPosition.z;
				Vector3 pos = (arrangement == Arrangement.Horizontal) ?
					new Vector3(tempX, -tempY, depth):
					new Vector3(tempX, -tempY, depth);

				if (arrangement == Arrangement.Horizontal)
					tempX+= b.size.x + _cellPadding;
				else
					tempY += b.size.y + _cellPadding;

				if (animateSmoothly && Application.isPlaying)
				{
					SpringPosition sp = SpringPosition.Begin(t.gameObject, pos, 15f);
					sp.updateScrollView = true;
				}
				else t.localPosition = pos;
				
				maxX = Mathf.Max(maxX, x);
				maxY = Mathf.Max(maxY, y);
				
				if (++x >= maxPerLine && maxPerLine > 0)
				{
					x = 0;
					++y;
				}
			}
		}
		
		if (pivot != UIWidget.Pivot.TopLeft)
		{
			Vector2 po = NGUIMath.GetPivotOffset(pivot);
			float fx, fy;
			
			if (arrangement == Arrangement.Horizontal)
            {
				// With a centre pivot, po.x is 0.5, so maxX 3 and cellWidth 100 give fx = 150, and
				// every child shifts left by 150.
				fx = Mathf.Lerp(0f, maxX * cellWidth, po.x);
				fy = Mathf.Lerp(-maxY * cellHeight, 0f, po.y);
            }
            else
            {
				fx = Mathf.Lerp(0f, maxY * cellWidth, po.x);
				fy = Mathf.Lerp(-maxX * cellHeight, 0f, po.y);
            }
			
			for (int i = 0; i < myTrans.childCount; ++i)
			{
				Transform t = myTrans.GetChild(i);
				
				if (!NGUITools.GetActive(t.gameObject) && hideInactive) continue;
				
				// A child that has a SpringPosition gets its target shifted instead, so its
				// animation ends at the offset spot.
				SpringPosition sp = t.GetComponent<SpringPosition>();
				
				if (sp != null)
				{
					sp.target.x -= fx;
					sp.target.y -= fy;
				}
				else
				{
					Vector3 pos = t.localPosition;
					pos.x -= fx;
					pos.y -= fy;
					t.localPosition = pos;
				}
			}
		}
		if (keepWithinPanel && mPanel != null)
			mPanel.ConstrainTargetToBounds(myTrans, true);
		
        // Fires only after all positions or spring targets have been set.
        if (onReposition != null) onReposition();
    }
    #endregion
}
