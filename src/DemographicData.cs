/*
 * Holds one person's demographic profile and converts it to and from JSON through implicit
 * operators. Reading maps the gender string to the enum, turns birth_date seconds since
 * GameData.unixEpoch into a DateTime, and copies the three text fields. Writing reverses this and
 * leaves out text fields that are empty. Age is worked out on each read from the birthday and the
 * current UTC date.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using SimpleJSON;

public class DemographicData
{
	/// <summary>
	/// A new profile starts as NotListed with a birthday at the epoch, which is the same result a
	/// JSON object without gender or birth_date gives.
	/// </summary>
	public DemographicData () {
		gender = Gender.NotListed;
		birthday = GameData.unixEpoch;
	}

	public enum Gender {
		NotListed = 0,
		Male,
		Female
	}

	/// <summary>
	/// Static, so every instance shares these two lists.
	/// </summary>
	private static List<string> _occupations = new List<string>();
	public static List<string> Occupations {
		get { return _occupations; }
	}

	private static List<string> _educationLevels = new List<string>();
	public static List<string> EducationLevels {
		get { return _educationLevels; }
	}

	public Gender gender {
		get;
		set;
	}
	
	public DateTime birthday {
		get;
		set;
	}

	public string education {
		get;
		set;
	}

	public string occupation {
		get;
		set;
	}

	public string firstLanguage {
		get;
		set;
	}

	public int yearsOld {
		get {
			// Subtracts one when this year's birthday has not come yet. For a birthday on day 15
			// of month 6, checked on day 10 of month 6 twenty-four years later, the result is 24 -
			// 1 = 23.
			int age = DateTime.UtcNow.Year - birthday.Year;
			if(DateTime.UtcNow.Month < birthday.Month || (DateTime.UtcNow.Month == birthday.Month && DateTime.UtcNow.Day < birthday.Day))
				--age;
			return age;
		}
	}

	public static implicit operator DemographicData(JSONNode data) {
		// Gender accepts "m" or "f" as well as the enum names. Anything else, including a missing
		// key, becomes NotListed, so the enum name that the writer below emits reads back
		// unchanged.
		DemographicData d = new DemographicData ();

		//check if data is null and check for gender enum value as a string
	    d.gender = (DemographicData.Gender)((data["gender"] == null || data["gender"].Value == DemographicData.Gender.NotListed.ToString()) ? 0 : data["gender"].Value == "m" || data["gender"].Value == DemographicData.Gender.Male.ToString() ? 1 : data["gender"].Value == "f" || data["gender"].Value == DemographicData.Gender.Female.ToString() ? 2 : 0);
	    d.birthday = GameData.unixEpoch.AddSeconds(data["birth_date"] != null ? data["birth_date"].AsInt : 0);
	    d.education = (string)data ["education"];
		d.occupation = (string)data ["occupation"];
		d.firstLanguage = (string)data ["first_language"];

		return d;
	}

	public static implicit operator JSONNode(DemographicData demographics) {
		JSONClass d = new JSONClass ();

		// A null profile is written as an empty JSON object.
		if(demographics == null)
			return d;

		d.Add ("gender", new JSONData(demographics.gender.ToString()));
		d.Add ("birth_date", new JSONData((int)(demographics.birthday - GameData.unixEpoch).TotalSeconds));
		if (!string.IsNullOrEmpty (demographics.education)) {
			d.Add("education", new JSONData(demographics.education));
		}
		if (!string.IsNullOrEmpty (demographics.occupation)) {
			d.Add("occupation", new JSONData (demographics.occupation));
		}

		if (!string.IsNullOrEmpty (demographics.firstLanguage)) {
			d.Add("first_language", new JSONData (demographics.firstLanguage));
		}

		return d;
	}
}
