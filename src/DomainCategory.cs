/// <summary>
/// The training domains, plus Brain for the overall score. None, NONE and Unknown are one value
/// (0): an unmapped or missing domain, which the domain charts and colours skip.
/// </summary>
public enum DomainCategory {
	None = 0,
	NONE = None,
	Memory,
	Attention,
	VisualSpatial,
	Language,
	ProblemSolving,
	ExecutiveFunctions,
	Brain,
	Unknown = None
}
