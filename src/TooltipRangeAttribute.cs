using System;

/// <summary>
/// Describes a game config field and the range of values it takes.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class TooltipRangeAttribute : Attribute {
	public readonly string tooltip;
	public readonly float min;
	public readonly float max;

	public TooltipRangeAttribute(string tooltip, float min, float max) {
		this.tooltip = tooltip;
		this.min = min;
		this.max = max;
	}
}
