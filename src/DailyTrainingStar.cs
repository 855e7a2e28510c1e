/*
 * Shows today's training games as star segments. Awake sorts the segments by name. Then
 * updateSegments colors each segment by its game's primary domain, taking completed games first
 * and then the remaining games. It also decides which segments are filled and which one bounces.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class DailyTrainingStar : MonoBehaviour
{
	private DailyTrainingStarSegment[] _segments;

	void Awake()
	{
		_segments = GetComponentsInChildren<DailyTrainingStarSegment>();
		System.Array.Sort(_segments, (left, right) => {
			return left.name.CompareTo(right.name);
		});
	}

	public void updateSegments()
	{
		List<string> trainingGames = new List<string>(UserDataManager.instance.todaysCompletedGames);
		trainingGames.AddRange(UserDataManager.instance.todaysGames);

		int gamesCompleted = UserDataManager.instance.todaysGames.Count;
		// For example, 5 segments with 2 games still in todaysGames give gamesToSlot 3. Segments
		// 0–2 fill and slot, segment 3 bounces, and segment 4 stays empty.
		int gamesToSlot = _segments.Length - gamesCompleted;
		gamesCompleted = _segments.Length - gamesToSlot;

		for (int i = 0; i < _segments.Length; i++)
		{
			DailyTrainingStarSegment segment = _segments[i];
			segment.locked = !(UserDataManager.instance.isUnlocked);
			if (i < trainingGames.Count)
			{
				DomainCategory domain = UserDataManager.instance.gameData[trainingGames[i]].primaryDomain;
				// Locked segments use the dark domain colors.
				segment.color = segment.locked ? DomainColorizer.domainColorsDark[domain] : DomainColorizer.domainColorsLight[domain];
			}

			if (i < gamesToSlot)
			{
				segment.filled = true;
				segment.bouncing = false;
				segment.slotted = true;
			}
			else
			{
				segment.bouncing = (i == gamesToSlot);
				segment.filled = false;
			}
		}
	}
}
