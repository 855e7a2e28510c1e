/**
 * Filters and sorts games list
 */

using UnityEngine;

/// <summary>
/// One domain filter entry with its colour and category.
/// </summary>
public class GamesListFilter : MonoBehaviour {
	public Color _domainColor;
	public DomainCategory _category;
	public bool inTrainingGameSelection;
}
