/*
 * Stores one domain's p and q scores, level, xp, answer list and default weight, and converts them
 * to and from JSON. Reading treats each missing key as zero or as an empty list. Writing always
 * emits every key, with the answers stored under "scores".
 */
using UnityEngine;
using SimpleJSON;

public class DomainData
{
	public DomainData () {
		answers = new System.Collections.Generic.List<int>();
	}

	public float pScore {
		get;
		set;
	}
	
	public float qScore {
		get;
		set;
	}

	public int level {
		get;
		set;
	}

	public int xp {
		get;
		set;
	}

	public System.Collections.Generic.List<int> answers {
		get;
		set;
	}

	public float defaultWeight {
		get;
		set;
	}

	public static implicit operator DomainData (JSONNode data) {
		DomainData domainData = new DomainData();

		domainData.pScore = data ["p"] != null ? data["p"].AsFloat : 0;
		domainData.qScore = data ["q"] != null ? data["q"].AsFloat : 0;
		domainData.level = data ["level"] != null ? data ["level"].AsInt : 0;
		domainData.xp = data ["xp"] != null ? data ["xp"].AsInt : 0;
		// Replaces the list made by the constructor, so the answers come only from the "scores"
		// array, in array order.
		domainData.answers = new System.Collections.Generic.List<int>();
		if(data["scores"] != null)
			foreach(JSONNode entry in data["scores"].AsArray)
				domainData.answers.Add(entry.AsInt);
		domainData.defaultWeight = data["default_weight"] != null ? data["default_weight"].AsFloat : 0;

		return domainData;
	}

	public static implicit operator JSONNode (DomainData domainData) {
		JSONClass data = new JSONClass ();

		data.Add ("p", new JSONData (domainData.pScore));
		data.Add ("q", new JSONData (domainData.qScore));
		data.Add ("level", new JSONData (domainData.level));
		data.Add ("xp", new JSONData (domainData.xp));
		data.Add ("default_weight", new JSONData (domainData.defaultWeight));

		// An empty answer list still writes an empty "scores" array.
		JSONArray scoreData = new JSONArray();
		foreach (int score in domainData.answers)
			scoreData.Add(new JSONData(score));
		data.Add ("scores", scoreData);

		return data;
	}
}
