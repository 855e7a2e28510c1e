using UnityEngine;
using System.Collections.Generic;

public class SpottyPatterns : MonoBehaviour {
	
	public SpottyPattern[] Patterns;
	
	private void Awake(){
		foreach(SpottyPattern pattern in Patterns){
			// Cached once so GetSpots and the round code can index spots without searching the
			// hierarchy; inactive children are included because patterns start hidden.
			pattern._spots = new List<SpottySpot>(pattern.transform.GetComponentsInChildren<SpottySpot>(true));
		}
	}
	
	// Total number of spots
	// The type of pattern
	// Allow the dictionary to return another pattern other than the one requested
	public SpottyPattern GetSpots(int spots, int pattern, bool allowAnotherPattern = true){
		SpottyPattern selection = null;
		SpottyPattern backupSelection = null;
		
		foreach(SpottyPattern p in Patterns){
			// Is is the right amount of spots?
			// If so, check if it's the right pattern...
			if(p.spots == spots){
				// Pattern 2 reuses the first pattern with the right spot count and scatters its
				// spots over a fixed grid instead of matching a pattern name.
				if(pattern == 2){
					selection = p;
					
					List<Vector3> positions = new List<Vector3>();
					// Builds a 3 by 3 grid: x in -135, 0, 135 and y in -300, -100, 100, so at most
					// nine spots can be placed.
					for(int i = -135; i <= 135; i += 135){
						for(int j = -300; j <= 100; j += 200){
							positions.Add(new Vector3(i, j, 0));
						}
					}
					
					for(int k = 0; k < spots; k++){
						int randomPosition = Random.Range(0, positions.Count);
						selection._spots[k].transform.localPosition = positions[randomPosition];
						// Removing the used cell keeps two spots from landing on the same
						// position.
						positions.RemoveAt(randomPosition);
					}
					
					break;
				} else if((int)p.patternName == pattern){
					selection = p;
					break;
				} else if(allowAnotherPattern){
					// The last non-matching pattern with the right count wins as the fallback.
					backupSelection = p;
				}
			}
		}
		
		// Return back up selection if we didn't find the pattern we wanted and the dictionary allowed 
		// for another selection
		if(selection == null && allowAnotherPattern){
			return backupSelection;
		}
		
		return selection;
	}
}

[System.Serializable]
public class SpottyPattern{
	
	public int spots;
	public PatternName patternName;
	public Transform transform;
	
	[HideInInspector]
	public List<SpottySpot> _spots;
	
	public enum PatternName{
		Circle,
		Rect
	}
}
