/// <summary>
/// Three values kept together: CubeCount's field boundaries (limit, step to the neighbour, and
/// whether the step is along x).
/// </summary>
public class FieldBoundary<T1, T2, T3> {
	public T1 limit;
	public T2 adjustment;
	public T3 horizontal;

	public FieldBoundary(T1 limit, T2 adjustment, T3 horizontal) {
		this.limit = limit;
		this.adjustment = adjustment;
		this.horizontal = horizontal;
	}
}
