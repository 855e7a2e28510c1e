/*
 * Adds a disabled setter that plays each listed tween forward or in reverse.
 */
using UnityEngine;

public class BrainScoreTrainingChart : BrainScoreChart {

	public UITweener[] _disabledTweens;

	public bool disabled{
		set{
			foreach (UITweener tween in _disabledTweens) {
				tween.Play(value);
			}
		}
	}

}
