/*
 * Collects a user's gender, education and occupation through three drop-down lists and sends them
 * to the server. configurePanel wires the continue button and starts configureItems, which fetches
 * the option keys once and fills each list. Each list's item callback writes the choice straight
 * into the shared UserDataManager demographics object. Nothing is sent until submitResults posts
 * the fields that are set, updates needsDemographics, saves offline data, logs an analytics event
 * and closes the panel through the back button. The animator bools "show spinner" and "show
 * choices" switch between the loading and editing views.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Facebook.MiniJSON;
using SimpleJSON;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


public class DemographicsPanel : MonoBehaviour
{
	/// <summary>
	/// Set in Start. Start must have run before configurePanel, because configureItems uses the
	/// animator on its first step.
	/// </summary>
	private Animator _animator;
	private CanvasGroup _canvasGroup;

	public Text _titleText;
	
	public Button _continueButton;
	public Text _continueButtonText;
	public PanelButton _backButton;

	/// <summary>
	/// Indexed by the integer value of each DemographicData.Gender, so it needs one sprite per enum
	/// value.
	/// </summary>
	public Sprite[] _genderIcons;
	public DropDownList _genderDropDown;

	public DropDownList _educationDropDown;
	/// <summary>
	/// Fallback keys, used when the fetch fails or the reply has no non-empty "education" object.
	/// Each key builds the localization key "Demographics_Education_" + key and is the value posted
	/// as "education".
	/// </summary>
	private string[] _educationDefaultKeys =
		new string[] {"none", "primary", "secondary", "higher_tier_0", "higher_tier_1", "higher_tier_2", "higher_tier_3", "higher_tier_4", "other"};
	/// <summary>
	/// Null until the first configureItems call. Once this and _occupationKeys are both set, later
	/// calls reuse them and skip the fetch.
	/// </summary>
	private List<string> _educationKeys;

	public DropDownList _occupationDropDown;
	/// <summary>
	/// Fallback occupation keys, used in the same cases as the education defaults and localized as
	/// "Demographics_Occupation_" + key.
	/// </summary>
	private string[] _occupationDefaultKeys =
		new string[] {"arts", "technical", "education", "engineering", "government", "journalism", "marketing", "medical",
			"retail", "science", "student", "transportation", "retired", "unemployed", "other"};
	private List<string> _occupationKeys;

	public DropDownList _languageDropDown;
	private List<string> _languageKeys;

	public string _fetchQuestionsUrl;
	public string _submitUrl;

	// Use this for initialization
	private void Start()
	{
		_animator = GetComponent<Animator>();
		_canvasGroup = GetComponent<CanvasGroup>();
		_canvasGroup.alpha = 0;
	}
	
	/// <summary>
	/// Also runnable from the Inspector context menu. Listeners are removed first, so repeated
	/// calls don't stack several submit coroutines on one click.
	/// </summary>
	[ContextMenu("test")]
	public void configurePanel()
	{
		_continueButton.onClick.RemoveAllListeners();
		_continueButton.onClick.AddListener(() => {StartCoroutine(submitResults());});
		_continueButtonText.text = Localization.Get("Account_SaveChanges");
		
		gameObject.SetActive(true);
		StartCoroutine(configureItems());
	}

	/// <summary>
	/// Resets the animator, fetches the option keys if needed, and rebuilds all three lists with
	/// captions that show the stored choice. The choices are shown only at the end.
	/// </summary>
	private IEnumerator configureItems()
	{
		_animator.SetTrigger("reset choices");
		_animator.SetBool("show choices", false);
		
		// Reloads stored data for a named user before the demographics object is read below.
		if (!string.IsNullOrEmpty(UserDataManager.instance.userName))
		{
			UserDataManager.instance.loadOfflineData();
		}
		
		// The fetch runs if either list is still null, and both lists are then replaced together.
		if (_educationKeys == null || _occupationKeys == null)
		{
			_animator.SetBool("show spinner", true);
			WWW www = new WWW(UserDataManager.sessionURL(_fetchQuestionsUrl), UserDataManager.defaultFormData.data, UserDataManager.defaultFormHeaders);
			yield return www;
			_animator.SetBool("show spinner", false);
			
			// A network error or an empty body falls back to both default lists.
			if (!string.IsNullOrEmpty(www.error) || string.IsNullOrEmpty(www.text))
			{
				_educationKeys = new List<string>(_educationDefaultKeys);
				_occupationKeys = new List<string>(_occupationDefaultKeys);
				
			}
			else
			{
				JSONNode questionsData = JSON.Parse(www.text);
				// Each list is handled on its own. The keys of the JSON object become the options
				// in order, and their values are ignored. For example, {"education":{"a":1,"b":2}}
				// gives ["a","b"], while a missing or empty object uses the defaults.
				if (questionsData["education"] != null && questionsData["education"].AsObject != null && questionsData["education"].AsObject.Count > 0)
				{
					_educationKeys = new List<string>();
					foreach (KeyValuePair<string, JSONNode> textKeyValue in questionsData["education"].AsObject)
					{
						_educationKeys.Add(textKeyValue.Key);
					}
				}
				else
				{
					_educationKeys = new List<string>(_educationDefaultKeys);
				}
				
				if (questionsData["occupation"] != null && questionsData["occupation"].AsObject != null && questionsData["occupation"].AsObject.Count > 0)
				{
					_occupationKeys = new List<string>();
					foreach (KeyValuePair<string, JSONNode> textKeyValue in questionsData["occupation"].AsObject)
					{
						_occupationKeys.Add(textKeyValue.Key);
					}
				}
				else
				{
					_occupationKeys = new List<string>(_occupationDefaultKeys);
				}
			}
		}
		
		// The lambdas below capture this object, so a selection changes it at once.
		DemographicData demographics = UserDataManager.instance.demographics;
		
		// populate gender options
		_genderDropDown.items.Clear();
		
		// emptyFormat takes only the field label. changedFormat and defaultFormat take the label
		// plus the choice's caption: defaultFormat for the stored value and changedFormat after a
		// new selection.
		string changedFormat = Localization.Get("Demographics_DropDown_Changed");
		string defaultFormat = Localization.Get("Demographics_DropDown_Default");
		string emptyFormat = Localization.Get("Demographics_DropDown_NotEntered");

		// The caption is set to "not entered" first. The loop below overwrites it only when the
		// stored gender matches a value other than NotListed.
		if (demographics.gender == DemographicData.Gender.NotListed)
		{
			_genderDropDown._mainButton.caption = String.Format(emptyFormat, Localization.Get("Demographics_Button_gender"));
		}
		foreach (DemographicData.Gender value in Enum.GetValues(typeof(DemographicData.Gender)))
		{
			string caption = Localization.Get("Demographics_Gender_" + value);
			// The item ID is the boxed enum value. The callback casts it back through int, and the
			// icon is chosen by the same integer.
			_genderDropDown.items.Add(new DropDownListItem(caption, value, _genderIcons[(int)value], false, () => {
				demographics.gender = (DemographicData.Gender)((int)_genderDropDown.selectedItem.ID);
				string selectedCaption = Localization.Get("Demographics_Gender_" + _genderDropDown.selectedItem.ID);
				if (demographics.gender == DemographicData.Gender.NotListed)
				{
					_genderDropDown._mainButton.caption = String.Format(emptyFormat, Localization.Get("Demographics_Button_gender"));
				}
				else
				{
					_genderDropDown._mainButton.caption = String.Format(changedFormat, Localization.Get("Demographics_Button_gender"), selectedCaption);
				}
				_genderDropDown._mainButton.icon = _genderDropDown.selectedItem.Image;
			}));
			if (demographics.gender == value && demographics.gender != DemographicData.Gender.NotListed)
			{
				_genderDropDown._mainButton.caption = String.Format(defaultFormat, Localization.Get("Demographics_Button_gender"), caption);
			}
		}
		_genderDropDown.rebuildPanel();
		
		_educationDropDown.items.Clear();
		// The caption starts as "not entered" only when no education is stored. If the stored key
		// is not among the options, the caption keeps its previous text.
		if (string.IsNullOrEmpty(demographics.education))
		{
			_educationDropDown._mainButton.caption = String.Format(emptyFormat, Localization.Get("Demographics_Button_education"));
		}
		foreach (string key in _educationKeys)
		{
			
			string caption = Localization.Get("Demographics_Education_" + key);
			// The ID is the key string itself, so demographics.education always holds a key from
			// _educationKeys after a selection.
			_educationDropDown.items.Add(new DropDownListItem(caption, key, null, false, () => {
				demographics.education = _educationDropDown.selectedItem.ID as string;
				string selectedCaption = Localization.Get("Demographics_Education_" + _educationDropDown.selectedItem.ID);
				_educationDropDown._mainButton.caption = String.Format(changedFormat, Localization.Get("Demographics_Button_education"), selectedCaption);
			}));
			if (demographics.education == key)
			{
				_educationDropDown._mainButton.caption = String.Format(defaultFormat, Localization.Get("Demographics_Button_education"), caption);
			}
		}
		
		_educationDropDown.rebuildPanel();
		
		_occupationDropDown.items.Clear();
		// Occupation follows the same pattern as education: an empty caption, a default caption
		// for the stored key, and a changed caption on selection.
		if (string.IsNullOrEmpty(demographics.occupation))
		{
			_occupationDropDown._mainButton.caption = String.Format(emptyFormat, Localization.Get("Demographics_Button_occupation"));
		}
		foreach (string key in _occupationKeys)
		{
			
			string caption = Localization.Get("Demographics_Occupation_" + key);
			string changed = String.Format(changedFormat, Localization.Get("Demographics_Button_occupation"), caption);
			_occupationDropDown.items.Add(new DropDownListItem(caption, key, null, false, () => {
				demographics.occupation = _occupationDropDown.selectedItem.ID as string;
				string selectedCaption = Localization.Get("Demographics_Occupation_" + _occupationDropDown.selectedItem.ID);
				_occupationDropDown._mainButton.caption = String.Format(changedFormat, Localization.Get("Demographics_Button_occupation"), selectedCaption);
			}));
			if (demographics.occupation == key)
			{
				_occupationDropDown._mainButton.caption = String.Format(defaultFormat, Localization.Get("Demographics_Button_occupation"), caption);
			}
		}
		
		_occupationDropDown.rebuildPanel();

		// Shown only after all three lists have been rebuilt.
		_animator.SetBool("show choices", true);
	}

	/// <summary>
	/// Hides the choices behind the spinner, posts the demographics, records the outcome and then
	/// leaves the panel.
	/// </summary>
	private IEnumerator submitResults()
	{
		_animator.SetBool("show spinner", true);
		_animator.SetBool("show choices", false);
		
		// Only fields the user has set are added. Gender is sent as "m" or "f" for Male or Female,
		// and any other value is left out.
		WWWForm form = UserDataManager.defaultFormData;
		
		DemographicData demographics = UserDataManager.instance.demographics;
		
		if (demographics.gender == DemographicData.Gender.Male || demographics.gender == DemographicData.Gender.Female)
		{
			form.AddField("gender", demographics.gender == DemographicData.Gender.Male ? "m" : "f");
		}
		if (!string.IsNullOrEmpty(demographics.education))
		{
			form.AddField("education", demographics.education);
		}
		if (!string.IsNullOrEmpty(demographics.occupation))
		{
			form.AddField("occupation", demographics.occupation);
		}
		
		WWW submit = new WWW(UserDataManager.sessionURL(_submitUrl), form.data, UserDataManager.defaultFormHeaders);
		yield return submit;
		if (!string.IsNullOrEmpty(submit.error))
		{
		}
		else
		{
			// needsDemographics becomes false only when the reply parses and has "success" equal
			// to 1. After a network error or an empty body the flag is left unchanged.
			if (!string.IsNullOrEmpty(submit.text))
			{
				JSONNode result = JSON.Parse(submit.text);
				UserDataManager.instance.needsDemographics = result == null
					|| result["success"] == null
					|| !(result["success"].AsInt == 1);
			}
		}
		
		// Saved whatever the submission outcome was.
		UserDataManager.instance.saveOfflineData();
		
		// The raw values go to analytics. Gender is sent as the enum name, and education or
		// occupation may be null if they were never chosen.
		Dictionary<string, string> dict = new Dictionary<string, string> {
			{"gender",demographics.gender.ToString()},
			{"education",demographics.education},
			{"occupation",demographics.occupation}
		};

		// With loginTypeString "Guest" and accountTypeString "Basic", the event name is "Account
		// Guest_Basic Demographics".
		Analytics.LogEventWithParameters("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Demographics", dict);

		_animator.SetBool("show spinner", false);
		
		// Leaves the panel by the same path as a press on the back button.
		_backButton.SendMessage("OnClick");
	}
}
