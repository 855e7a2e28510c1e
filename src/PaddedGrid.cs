using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Grid whose cells get _cellPadding on each side, so neighbouring cells sit
/// cellWidth + 2 * _cellPadding apart (cellHeight + 2 * _cellPadding between lines). A negative
/// padding overlaps them.
/// </summary>
public class PaddedGrid : UIGrid {

	public float _cellPadding;

	public override void Reposition()
	{
		// As in UIGrid, a grid not yet initialised only flags the reposition for later.
		if (Application.isPlaying && !mInitDone && NGUITools.GetActive(this))
		{
			mReposition = true;
			return;
		}

		if (!mInitDone) Init();
		mReposition = false;

		float stepX = cellWidth + 2f * _cellPadding;
		float stepY = cellHeight + 2f * _cellPadding;
		List<Transform> list = GetChildList();
		int x = 0, y = 0, maxX = 0, maxY = 0;

		foreach (Transform t in list)
		{
			Vector3 pos = (arrangement == Arrangement.Horizontal) ?
				new Vector3(stepX * x, -stepY * y, t.localPosition.z) :
				new Vector3(stepX * y, -stepY * x, t.localPosition.z);
			t.localPosition = pos;

			maxX = Mathf.Max(maxX, x);
			maxY = Mathf.Max(maxY, y);

			if (++x >= maxPerLine && maxPerLine > 0)
			{
				x = 0;
				++y;
			}
		}

		if (pivot != UIWidget.Pivot.TopLeft)
		{
			Vector2 po = NGUIMath.GetPivotOffset(pivot);
			float fx, fy;

			if (arrangement == Arrangement.Horizontal)
			{
				fx = Mathf.Lerp(0f, maxX * stepX, po.x);
				fy = Mathf.Lerp(-maxY * stepY, 0f, po.y);
			}
			else
			{
				fx = Mathf.Lerp(0f, maxY * stepX, po.x);
				fy = Mathf.Lerp(-maxX * stepY, 0f, po.y);
			}

			foreach (Transform t in list)
			{
				Vector3 pos = t.localPosition;
				pos.x -= fx;
				pos.y -= fy;
				t.localPosition = pos;
			}
		}

		if (onReposition != null) onReposition();
	}
}
