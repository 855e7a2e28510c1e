/*
 * Holds an inspector-filled texture array, with index and enumeration access, a cast back to the
 * array, and an editor menu command that sorts it by name.
 */
using UnityEngine;
using System.Collections;

public class TextureBundle : MonoBehaviour, IEnumerable {

	public Texture2D[]	_allTextures;

	public Texture2D this[int index] {
		get {
			// Out-of-range indices return null rather than throwing.
			return index >= 0 && index < _allTextures.Length ? _allTextures[index] : null;
		}
	}
	
	public int	Length	{ get { return _allTextures.Length; } }
		
	public IEnumerator GetEnumerator()
	{
		return _allTextures.GetEnumerator();
	}

	static public explicit operator Texture2D[](TextureBundle bundle)
	{
		// Returns the field itself, so changes made through the result change the bundle.
		return bundle._allTextures;
	}

	[ContextMenu("sort")]
	private void sort()
	{
		System.Array.Sort(_allTextures, (left, right) =>
			{
				return left.name.CompareTo(right.name);
			});
	}
}
