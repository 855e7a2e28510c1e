/// <summary>
/// Tween groups of WildRecall's animal: the tweens that bring it in and take it out.
/// </summary>
public enum EventGroup {
	In = 0,
	Out = 1
}
