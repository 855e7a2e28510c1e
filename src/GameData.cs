/*
 * Describes one game: its catalog fields, its domain weights, score distributions grouped by age,
 * and one player's record of results, each with implicit JSON conversions. GameData's operators
 * chain into the DomainWeights and DemographicInfo operators, and DemographicInfo in turn builds
 * its Demographic buckets. The User record has its own operators and keeps a history ordered by
 * time, plus a high-score list that is rebuilt from that history when it is read. Times are kept
 * in UTC and stored as whole seconds since unixEpoch.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;

public class GameData
{
	public GameData(string gameName) {
		name = gameName;
	}

	/// <summary>
	/// Every stored timestamp counts whole seconds from this UTC instant, and a missing timestamp
	/// or birthday falls back to it.
	/// </summary>
	public static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Start of the current day in UTC, recomputed on each read.
	/// </summary>
	public static DateTime midnight {
		get { return DateTime.UtcNow.Date; }
	}

    public class DomainWeights
    {
        private Dictionary<DomainCategory, float> _weights = new Dictionary<DomainCategory, float>();

        /// <summary>
        /// Cached total of all stored weights, rebuilt in full on every assignment.
        /// </summary>
        private float _weightsSum = 0;

        public DomainWeights()
        {

        }

        public float this[DomainCategory category] {
            get { return _weights.ContainsKey(category) ? _weights[category] : 0; }
            // Assigning to DomainCategory.None stores nothing but still recomputes the sum. After
            // weights of 0.5 and 0.3 on two categories the sum is 0.8, and setting the first to
            // 0.2 makes it 0.5.
            set { if(category != DomainCategory.None) _weights[category] = value; _weightsSum = 0; foreach(float weight in _weights.Values) _weightsSum += weight;  }
        }

        public float sum
        {
            get { return _weightsSum; }
        }

        public static implicit operator DomainWeights(JSONNode data)
        {
            DomainWeights domainWeights = new DomainWeights();

            foreach(KeyValuePair<string, JSONNode> kvp in data.AsObject)
            {
                // Each key is mapped to a category through UserDataManager.domainStringMap, and
                // the indexer keeps the sum up to date.
                domainWeights[UserDataManager.domainStringMap[kvp.Key]] = kvp.Value.AsFloat;
            }

            return domainWeights;
        }

        public static implicit operator JSONNode(DomainWeights weights)
        {
            JSONClass jsonWeights = new JSONClass();

            foreach (KeyValuePair<DomainCategory, float> kvp in weights._weights)
            {
                // Only positive weights are written, so a weight of zero or below is lost after a
                // save and reload.
                if(kvp.Value > 0)
                    jsonWeights.Add(UserDataManager.domainStringMap[kvp.Key], new JSONData(kvp.Value));
            }

            return jsonWeights;
        }
    }

	public class DemographicInfo {
		public class Demographic {
			/// <summary>
			/// Parallel lists: count i belongs to the bucket whose lower bound is range i.
			/// </summary>
			private List<int> _distributionRanges;
			private List<int> _distributionCounts;

			public Demographic () {
				mean = 1000;
				max = 3500;
				total = 0;
				_distributionRanges = new List<int>();
				_distributionCounts = new List<int>();
			}

			public int mean { get; private set; }
			public int max { get; private set; }
			public int total { get; private set; }

			public int deviation {
				// Treats max as three deviations above the mean. With the defaults, (3500 - 1000)
				// / 3 = 833.33, which rounds to 833.
				get { return Mathf.RoundToInt(((float)max - (float)mean) / 3); }
			}

			/// <summary>
			/// Adds the counts of buckets whose lower bound is at or below score, stops at the
			/// first bound above it, and divides by total, so buckets must be in ascending order.
			/// With ranges 0, 1000, 2000, counts 10, 20, 30 and total 60, a score of 1500 gives 30
			/// / 60 = 0.5. Having no buckets, or a total of zero, also gives 0.5.
			/// </summary>
			public float calculatePercentile (int score) {
				float sum = 0;

				for (int i = 0; i < _distributionCounts.Count; ++i) {
					if (score < _distributionRanges[i]) {
						break;
					}

					sum += _distributionCounts[i];
				}

				return (_distributionCounts.Count == 0 || total == 0) ? 0.5f : sum / total;
			}

			public static implicit operator Demographic (JSONNode data) {
				Demographic demographic = new Demographic();
				demographic.mean = data["mean"].AsInt;
				demographic.max = data["max"].AsInt;
				demographic.total = data["total"] == null ? 0 : data["total"].AsInt;

				// Buckets come from a "distribution" object keyed by lower bound, skipping keys
				// that are not integers, or from parallel "ranges" and "counts" arrays. If both
				// are present, both are appended in that order.
				if (data["distribution"] != null && data["distribution"].AsObject != null) {
					foreach (KeyValuePair<string, JSONNode> kvp in data["distribution"].AsObject) {
						int key = -1;
						if (int.TryParse (kvp.Key, out key)) {
							demographic._distributionRanges.Add (key);
							demographic._distributionCounts.Add (kvp.Value.AsInt);
						}
					}
				}

				if (data["ranges"] != null && data["counts"] != null) {
					JSONArray ranges = data["ranges"].AsArray;
					JSONArray counts = data["counts"].AsArray;
					if (ranges != null && counts != null) {
						// Pairs are read only up to the length of the shorter array.
						for (int i = 0; i < ranges.Count && i < counts.Count; ++i) {
							demographic._distributionRanges.Add (ranges[i].AsInt);
							demographic._distributionCounts.Add (counts[i].AsInt);
						}
					}
				}

				return demographic;
			}

			public static implicit operator JSONNode (Demographic demographic) {
				JSONClass jsonDemographic = new JSONClass ();
				jsonDemographic.Add ("mean", new JSONData (demographic.mean));
				jsonDemographic.Add ("max", new JSONData (demographic.max));
				jsonDemographic.Add ("total", new JSONData (demographic.total));

				JSONArray distributionRanges = new JSONArray ();
				JSONArray distributionCounts = new JSONArray ();

				// Only the array form is written, with the numbers as strings that AsInt parses
				// back on reading.
				for (int i = 0; i < demographic._distributionRanges.Count; ++i) {
					distributionRanges.Add (demographic._distributionRanges[i].ToString ());
					distributionCounts.Add (demographic._distributionCounts[i].ToString ());
				}

				jsonDemographic.Add ("ranges", distributionRanges);
				jsonDemographic.Add ("counts", distributionCounts);

				return jsonDemographic;
			}
		}
		
		/// <summary>
		/// Parallel to ageGroups: demographics[i] covers ages from ageGroups[i] up to the start of
		/// the next group.
		/// </summary>
		private List<Demographic> demographics;

		public DemographicInfo () {
			demographics = new List<Demographic>();
			ageGroups = new List<int>();
		}

		public List<int> ageGroups { get; private set; }

		/// <summary>
		/// Picks the last group whose start is at or below age, or the first group when age is
		/// below the second start. With groups 0, 18 and 35, age 25 stops at index 1 and age 40
		/// runs on to index 2. With no groups, a default Demographic is added and returned; it has
		/// no age group, so the writer skips it.
		/// </summary>
		public Demographic this[int age] {
			get {
				int index = 0;
				for (index = 0; index < ageGroups.Count - 1; ++index) {
					if (age < ageGroups[index + 1])
						break;
				}

				if (demographics.Count == 0) {
					demographics.Add(new Demographic());
				}

				return demographics[index];
			}
		}

		public static implicit operator DemographicInfo (JSONNode data) {
			DemographicInfo demographicInfo = new DemographicInfo();

			foreach (KeyValuePair<string, JSONNode> kvp in data.AsObject) {
				int age = 0;
				// A key that is not an integer is kept only when it is the object's only key, and
				// then TryParse has left age at 0. Groups are taken in key order, and the indexer
				// needs that order to be ascending.
				if (int.TryParse (kvp.Key, out age) || data.AsObject.Count == 1) {
					demographicInfo.ageGroups.Add (age);
					demographicInfo.demographics.Add (kvp.Value);
				}
			}

			return demographicInfo;
		}

		public static implicit operator JSONNode (DemographicInfo info) {
			JSONClass demoInfo = new JSONClass ();

			// A null info is written as an empty object.
			for (int i = 0; info != null && i < info.ageGroups.Count; ++i) {
				demoInfo.Add(info.ageGroups[i].ToString(), info.demographics[i]);
			}

			return demoInfo;
		}
	}

	public class User
	{
		public class Score : IEquatable<Score>
		{
			public Score (int _score, int _level, DateTime _timestamp, bool _recommended)
			{
				score = _score ;
				level = _level ;
				timestamp = _timestamp;
				recommended = _recommended;
			}

			/// <summary>
			/// Two scores count as equal when either their timestamps or their score values match,
			/// so the List.Contains checks in Add and in the JSON reader keep at most one high
			/// score for each score value.
			/// </summary>
			public bool Equals(Score other)
			{
				return this.timestamp.Equals (other.timestamp) || this.score.Equals (other.score);
			}

			public int score;
			public int level;
			public DateTime timestamp;
			public bool recommended;

			public static implicit operator JSONNode (Score score) {
				JSONClass scoreJSON = new JSONClass ();
				scoreJSON ["score"] = new JSONData (score.score);
				scoreJSON ["level"] = new JSONData (score.level);
				// Stored as whole seconds since unixEpoch, so fractions of a second are dropped.
				scoreJSON ["timestamp"] = new JSONData ((int)(score.timestamp - unixEpoch).TotalSeconds);
				scoreJSON ["recommended"] = new JSONData (score.recommended);
				return scoreJSON;
			}

			/// <summary>
			/// A missing recommended, level or timestamp reads as false, 0 or unixEpoch.
			/// </summary>
			public static implicit operator Score(JSONNode data) {
				bool recommended = false;
				if (data["recommended"] != null) {
					recommended = data ["recommended"].AsBool;
				}

				int level = 0;
				if (data["level"] != null) {
					level = data["level"].AsInt;
				}

				int score = data ["score"].AsInt;
				int lvl = level;
				DateTime time = unixEpoch;
				return new Score (score, lvl, time.AddSeconds(data["timestamp"] != null ? data["timestamp"].AsInt : 0), recommended);
			}
		}

		public User() {
			friends = new Dictionary<string, User>();
			_highScores = new List<Score>();
			_history = new List<Score>();
			// A new record starts locked when UserDataManager.instance.isUnlocked is false. The
			// JSON reader overrides this when a "locked" key is present.
			locked = !UserDataManager.instance.isUnlocked;
		}

		public Dictionary<string, User> friends { get; private set; }

		public bool locked { get; set; }

		public int xp { get; set; }

		public int playCount { get; set; }

		public int skipCount { get; set; }
		
		public int consecutiveSkips { get; set; }

		public int trainingGamesBack { get; set; }

		public int rating { get; set; }

		public int difficultyLevel { get; set; }

		/// <summary>
		/// Sorted by score, highest first, holding only positive scores and at most one entry per
		/// score value.
		/// </summary>
		private List<Score> _highScores;
		
		/// <summary>
		/// Every recorded score, kept newest first.
		/// </summary>
		private List<Score> _history;

		public int bestScore {
			get { return _highScores.Count > 0 ? _highScores [0].score : 0; }
		}

		public List<Score> highScores (int count) {
			// Returns up to count of the highest scores; asking for more than exist returns all of
			// them.
			return _highScores.GetRange(0, Mathf.Min(count, _highScores.Count));
		}

		public List<Score> recentScores() {
			// Builds a new list ordered newest first, so adding or removing entries in it leaves
			// the stored history as it is.
			return (from score in _history orderby score.timestamp descending select score).ToList();
		}

		/// <summary>
		/// A level of -1 means the current difficultyLevel, and a null timestamp means now in UTC.
		/// The score always goes into the history, but into the high scores only if it is positive
		/// and no stored high score has the same value or timestamp. With high scores of 500 and
		/// 300, adding 300 again changes only the history. Both lists are sorted again after each
		/// call.
		/// </summary>
		public void Add (int score, bool recommended = false, DateTime? timestamp = null, int level = -1) {
            Score scoreData = new Score(score, level == -1 ? difficultyLevel : level, timestamp.HasValue ? (System.DateTime)timestamp : System.DateTime.UtcNow, recommended);

			_history.Add(scoreData);

			if (!_highScores.Contains(scoreData) && score > 0)
				_highScores.Add(scoreData);

            _highScores.Sort(delegate (Score left, Score right) {
				return right.score.CompareTo (left.score);
			});

            _history.Sort(delegate (Score left, Score right) {
				return right.timestamp.CompareTo (left.timestamp);
			});
		}

        public void Clear()
        {
            _history.Clear();
            _highScores.Clear();
        }

		/// <summary>
		/// Only the counters and the history are written. High scores are rebuilt from the history
		/// on reading, and friends are not saved.
		/// </summary>
		public static implicit operator JSONNode (User gameData) {
			JSONArray jsonHistory = new JSONArray ();
			foreach (Score score in gameData._history) {
				jsonHistory.Add(score);
			}

			return new JSONClass () {
				{"rating", new JSONData (gameData.rating)},
				{"locked", new JSONData (gameData.locked)},
				{"xp", new JSONData(gameData.xp)},
				{"playCount", new JSONData(gameData.playCount)},
				{"skipCount", new JSONData(gameData.skipCount)},
				{"consecutiveSkips", new JSONData(gameData.consecutiveSkips)},
				{"trainingGamesBack", new JSONData(gameData.trainingGamesBack)},
				{"difficultyLevel", new JSONData (gameData.difficultyLevel)},
				{"history", jsonHistory}
			};
		}

		public static implicit operator User (JSONNode data) {
			// Data without a "history" key yields no User at all rather than an empty one.
			if (data == null || data["history"] == null)
				return null;
			
			User gameData = new User();
			JSONArray history = data["history"].AsArray;

			if (data["rating"] != null) {
				gameData.rating = data ["rating"].AsInt;
			}

			if (data["locked"] != null) {
				gameData.locked = data["locked"].AsBool;
			}

			if (data["xp"] != null) {
				gameData.xp = data["xp"].AsInt;
			}
			
			if (data["playCount"] != null) {
				gameData.playCount = data ["playCount"].AsInt;
			}
			
			if (data["skipCount"] != null) {
				gameData.skipCount = data ["skipCount"].AsInt;
			}
			
			if (data["consecutiveSkips"] != null) {
				gameData.consecutiveSkips = data ["consecutiveSkips"].AsInt;
			}
			
			if (data["trainingGamesBack"] != null) {
				gameData.trainingGamesBack = data ["trainingGamesBack"].AsInt;
			}
			
			if (data["difficultyLevel"] != null) {
				gameData.difficultyLevel = data["difficultyLevel"].AsInt;
			}

			foreach(JSONNode entry in history)
				gameData._history.Add(entry);

			// sort descending by timestamp
			gameData._history.Sort(delegate (Score left, Score right) { 
				return right.timestamp.CompareTo(left.timestamp);
			});

			// The history is already newest first at this point, so among entries that share a
			// score value, the newest is the one kept as a high score.
			foreach (Score score in gameData._history)
				if (!gameData._highScores.Contains(score) && score.score > 0)
					gameData._highScores.Add(score);

			// sort descending by high score
			gameData._highScores.Sort (delegate(Score left, Score right) {
				return right.score.CompareTo(left.score);
			});

			return gameData;
		}
	}

	public string name { get; set; }

	public string webThumbnail { get; set; }

	public string assetBundle { get; set; }
	
	public int assetBundleVersion { get; set; }
	
	public uint assetBundleCRC { get; set; }

	public int trainingPriority { get; set; }

	public bool isTrainingGame { get; set; }

	public bool isColorBlind { get; set; }

	public DomainCategory primaryDomain { get; set; }

	public DomainWeights domainWeights { get; set; }

	public DemographicInfo demographics { get; set; }

	public DemographicInfo demographicsDayOne { get; set; }
	
	public User user { get; set; }
	
	public static implicit operator JSONNode (GameData gameData) {
		JSONClass jsonData = new JSONClass ();
		jsonData.Add ("name", new JSONData (gameData.name));

		jsonData.Add ("trainingPriority", new JSONData (gameData.trainingPriority));
		jsonData.Add ("trainingGame", new JSONData (gameData.isTrainingGame));
		jsonData.Add ("colorBlind", new JSONData (gameData.isColorBlind));
		// The domain is stored as its integer value and cast back on reading.
		jsonData.Add ("primaryDomain", new JSONData ((int)gameData.primaryDomain));
		// The nested objects go through their own implicit operators, and a null demographics
		// table is written as an empty object.
		jsonData.Add ("domains", gameData.domainWeights);
		jsonData.Add ("demographics", gameData.demographics);
		jsonData.Add ("demographicsDayOne", gameData.demographicsDayOne);
		jsonData.Add ("webThumbnail", new JSONData(gameData.webThumbnail ?? string.Empty));

		jsonData.Add ("assetBundle", new JSONData(gameData.assetBundle ?? string.Empty));
		// Version and CRC are written only alongside a non-empty bundle name. The CRC goes out as
		// a float and is read back through AsInt cast to uint.
		if (!string.IsNullOrEmpty (gameData.assetBundle)) {
			jsonData.Add ("assetBundleVersion", new JSONData(gameData.assetBundleVersion));
			jsonData.Add ("assetBundleCRC", new JSONData((float)gameData.assetBundleCRC));
		}

		return jsonData;
	}
	
	public static implicit operator GameData (JSONNode data) {
		if (data == null)
			return null;
		
		GameData gameData = new GameData(data["name"]);

		if(data["webThumbnail"] != null)
			gameData.webThumbnail = data["webThumbnail"].Value;

		
		if(data["assetBundle"] != null)
			gameData.assetBundle = data["assetBundle"].Value;
		
		if(data["assetBundleVersion"] != null)
			gameData.assetBundleVersion = data["assetBundleVersion"].AsInt;
		
		if(data["assetBundleCRC"] != null)
			gameData.assetBundleCRC = (uint) data["assetBundleCRC"].AsInt;

		if (data ["trainingPriority"] != null)
			gameData.trainingPriority = data ["trainingPriority"].AsInt;

		if (data ["trainingGame"] != null)
			gameData.isTrainingGame = data ["trainingGame"].AsBool;

		if (data ["colorBlind"] != null)
			gameData.isColorBlind = data ["colorBlind"].AsBool;

		if (data ["primaryDomain"] != null)
			gameData.primaryDomain = (DomainCategory)data["primaryDomain"].AsInt;

		// The domains and both demographics tables are converted without a presence check, and the
		// User record is not read here.
		gameData.domainWeights = data["domains"];

		gameData.demographics = data["demographics"];

		gameData.demographicsDayOne = data["demographicsDayOne"];

		return gameData;
	}
}
