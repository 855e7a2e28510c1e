using UnityEngine;

/// <summary>
/// Grid whose cells get _cellPadding on each side, so neighbouring cells sit
/// cellWidth + 2 * _cellPadding apart (cellHeight + 2 * _cellPadding between lines). A negative
/// padding overlaps them.
/// </summary>
public class PaddedGrid : UIGrid {

	public float _cellPadding;

	public override void Reposition()
	{
		// Laid out as a UIGrid whose cells are widened by the padding on both sides.
		float width = cellWidth, height = cellHeight;
		cellWidth += 2f * _cellPadding;
		cellHeight += 2f * _cellPadding;
		base.Reposition();
		cellWidth = width;
		cellHeight = height;
	}
}
