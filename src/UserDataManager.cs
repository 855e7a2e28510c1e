/*
 * Keeps the signed-in user's state in one lazily created singleton, and most of it is read and
 * written straight through PlayerPrefs under keys prefixed with the current userName, so changing
 * userName switches each of those properties to another user's stored values. The in-memory lists
 * (today's games, schedules, histories, store products, queued uploads) and the game and domain
 * accessors are filled by loadOfflineData and written back by saveOfflineData, which must run
 * while the intended userName is set. Nested accessors map game ids and domain categories to
 * GameData and DomainData, and convert to and from SimpleJSON nodes. The brain factor methods
 * compare recent scores with demographic norms through an erfc approximation, and static helpers
 * build request fields, headers and URLs and turn xp and timestamps into levels and localized
 * text.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic; // for dictionaries.
using System; //for base64 tools
using System.Net;
using System.Text;
using System.Linq;
using System.Collections;
using SimpleJSON;

#region Fb Require
using Facebook;
#endregion

/// <summary>
/// Reached only through the static instance property, because the constructor is private;
/// everything it holds is shared process-wide.
/// </summary>
class UserDataManager
{
    #region Subclasses
    /// <summary>
    /// Tracks in memory which game ids have already had their info panel shown; nothing here is
    /// persisted, and OnLogOut empties it through Reset.
    /// </summary>
    internal class InfoPanelAcccessor
    {
        public InfoPanelAcccessor(){Reset();}
        /// <summary>
        /// Replaced rather than cleared by Reset, so a caller still holding the old dictionary
        /// would not see the reset.
        /// </summary>
        private Dictionary<string, bool> _panelShown;

        public void Reset(){_panelShown = new Dictionary<string,bool>();}

        /// <summary>
        /// Unknown games read as false without being added; the setter adds or overwrites the
        /// entry.
        /// </summary>
        public bool this[string game]{
            get{
                if(_panelShown.ContainsKey(game))
                    return _panelShown[game];
                return false;
            }
            set{_panelShown[game] = value;}
        }
    }

    /// <summary>
    /// Lazily creates a DomainData per category, so any category that is read once is also written
    /// out the next time the accessor is converted to JSON.
    /// </summary>
    internal class DomainDataAccessor
    {
        public DomainDataAccessor(){}
        private Dictionary<DomainCategory, DomainData> _data = new Dictionary<DomainCategory, DomainData>();

        /// <summary>
        /// DomainCategory.None is the one category that is never created; it returns null, and
        /// callers must not dereference it.
        /// </summary>
        public DomainData this[DomainCategory category]
        {
            get{
                if(!_data.ContainsKey(category))
                {
                    if(category != DomainCategory.None)
                        _data[category] = new DomainData();
                    else
                        return null;
                }
                return _data[category];
            }
        }
        public void Clear(){_data.Clear();}
        /// <summary>
        /// Reads only the six keys known to domainStringMap and ignores any other key in the node.
        /// A null node yields a null accessor, not an empty one. domainStringMap is set by the
        /// UserDataManager constructor, so instance must have been touched before this conversion
        /// runs.
        /// </summary>
        public static implicit operator DomainDataAccessor(JSONNode data)
        {
            if(data == null)
                return null;
            DomainDataAccessor accessor = new DomainDataAccessor();
            foreach(DomainCategory category in UserDataManager.domainStringMap.categories)
            {
                if(data[UserDataManager.domainStringMap[category]] != null)
                    accessor._data[category] = data[UserDataManager.domainStringMap[category]].AsObject;
            }
            return accessor;
        }
        /// <summary>
        /// Writes only categories that already have an entry, keyed by their JSON names, so
        /// untouched categories are absent from saved data rather than saved as defaults.
        /// </summary>
        public static implicit operator JSONNode(DomainDataAccessor accessor)
        {
            JSONClass jsonData = new JSONClass();
            foreach(DomainCategory category in UserDataManager.domainStringMap.categories)
            {
                if(accessor._data.ContainsKey(category))
                    jsonData.Add(UserDataManager.domainStringMap[category], accessor._data[category]);
            }
            return jsonData;
        }
    }

    /// <summary>
    /// Keeps game metadata, which is shared by all users, apart from per-user progress, and joins
    /// them only when a game is looked up, so one GameData object can be reused when the user
    /// changes.
    /// </summary>
    internal class GameDataAccessor
    {
        public GameDataAccessor(){}
        /// <summary>
        /// Per-user progress keyed by game id; Count reports this dictionary, while Keys reports
        /// the metadata dictionary, so the two can differ.
        /// </summary>
        private Dictionary<string, GameData.User> _userData = new Dictionary<string,GameData.User>();
        private Dictionary<string, GameData> _metaData = new Dictionary<string,GameData>();

        /// <summary>
        /// Has side effects: a missing id gets fresh metadata and fresh user data, and both are
        /// stored. Looking up an id that is not in the catalogue therefore adds it to Keys and to
        /// Count.
        /// </summary>
        public GameData this[string game]{
            get{
                if(!_metaData.ContainsKey(game))
                    _metaData[game] = new GameData(game);
                if(!_userData.ContainsKey(game))
                    _userData[game] = new GameData.User();
                // Re-attaches the user object on every lookup so that after Clear replaces the
                // user entries the metadata points at the current user's record.
                _metaData[game].user = _userData[game];
                return _metaData[game];
            }
        }

        /// <summary>
        /// Drops only the shared metadata and the prioritized count; user progress and
        /// totalPlayCount stay.
        /// </summary>
        public void ClearMetaData(){_metaData.Clear(); prioritizedGamesCount = 0;}
        /// <summary>
        /// Drops only user progress and the play total, leaving metadata and prioritizedGamesCount
        /// in place, as loadOfflineData needs before reloading a user.
        /// </summary>
        public void Clear()
        {
            _userData.Clear();
            totalPlayCount = 0;
        }
        /// <summary>
        /// Stored globally, not per user, and defaults to a fixed string of zeros when absent;
        /// loadOfflineData sets it to "0" when the stored id list is empty.
        /// </summary>
        public string hashCode
        {
            get{return PlayerPrefs.GetString("_gameMetaData._hashCode", "0000000000000000000000000000000"); }
            set{PlayerPrefs.SetString("_gameMetaData._hashCode", value); }
        }
        public int Count{get{return _userData.Count;}}
        public ICollection<string> Keys{get{return _metaData.Keys;}}
        /// <summary>
        /// Only counted up while loading from JSON; nothing in this class updates it when a game is
        /// played later.
        /// </summary>
        public int totalPlayCount{get; set;}
        public int prioritizedGamesCount{get; set;}

        /// <summary>
        /// Each game with user data other than lastGame is counted one further back, and lastGame
        /// drops to zero. Example: games A, B, C with counts 0, 2, 5 after playing B become 1, 0,
        /// 6.
        /// </summary>
        public void updateGamesBack(string lastGame)
        {
            foreach(string game in _userData.Keys)
            {
                if(lastGame != game)
                    _userData[game].trainingGamesBack++;
            }
            // lastGame must already have a user entry, for example from a gameData lookup, or this
            // dictionary index throws.
            _userData[lastGame].trainingGamesBack = 0;
        }

        /// <summary>
        /// Expects a JSON array of game ids; any other node yields an empty accessor. Each id is
        /// loaded only if its shared metadata exists under "_gameMetaData." plus the id, and ids
        /// without it are skipped entirely, including their user data.
        /// </summary>
        public static implicit operator GameDataAccessor(JSONNode data)
        {
            GameDataAccessor accessor = new GameDataAccessor();
            if(data.AsArray != null && data.AsObject == null)
            {
                foreach(JSONNode item in data.AsArray)
                {                        
                    // GameData converts implicitly from the parsed node, which is why JSON.Parse
                    // can be passed straight to Add.
                    if(PlayerPrefs.HasKey("_gameMetaData." + item.Value))
                    {
                        if(!accessor._metaData.ContainsKey(item.Value))
                            accessor._metaData.Add(item.Value, JSON.Parse(PlayerPrefs.GetString("_gameMetaData." + item.Value)));
                        // The id from the list overrides whatever name the stored metadata
                        // carried.
                        accessor._metaData[item.Value].name = item.Value;
                        if(accessor._metaData[item.Value].trainingPriority > 0)
                            accessor.prioritizedGamesCount++;
                        // User data is read under the current userName, so userName must already
                        // be set when this conversion runs.
                        if(PlayerPrefs.HasKey(UserDataManager.instance.userName + ".gameData." + item.Value))
                        {
							accessor._userData.Add(item.Value, JSON.Parse(PlayerPrefs.GetString(UserDataManager.instance.userName + ".gameData." + item.Value)));
                            accessor.totalPlayCount += accessor._userData[item.Value].playCount;
                        }
                    }
                }
            }
            return accessor;
        }
    }

    /// <summary>
    /// Groups game ids by their primary domain the first time any category is requested and keeps
    /// that grouping afterwards. It is rebuilt only while it is empty, so games added to gameData
    /// later are not picked up once the grouping exists.
    /// </summary>
    internal class GamesInDomainLookup
    {
        public GamesInDomainLookup(){}
        private Dictionary<DomainCategory, List<string>> _gamesInDomain = new Dictionary<DomainCategory,List<string>>();

        public List<string> this[DomainCategory category]
        {
            get{
                if(_gamesInDomain.Count == 0)
                {
                    _gamesInDomain = new Dictionary<DomainCategory, List<string>>();
                    // Reading gameData[game] goes through the indexer, which also creates an empty
                    // user entry for every catalogued game that has none.
                    foreach(string game in UserDataManager.instance.gameData.Keys)
                    {
                        DomainCategory primaryDomain = UserDataManager.instance.gameData[game].primaryDomain;
                        if(!_gamesInDomain.ContainsKey(primaryDomain))
                            _gamesInDomain[primaryDomain] = new List<string>();
                        _gamesInDomain[primaryDomain].Add(game);
                    }
                }
                // Categories with no games give null, which calculateDailyBrainFactor treats as
                // the no-data marker -1.
                return _gamesInDomain.ContainsKey(category) ? _gamesInDomain[category] : null;
            }
        }
    }

    /// <summary>
    /// Two-way map between the six domain categories and the string keys used in JSON, plus the
    /// list of those categories that the accessors iterate over.
    /// </summary>
    internal class DomainCategoryToStringMapper
    {
        public DomainCategoryToStringMapper()
        {
            _categories = new List<DomainCategory>();

            _domainToJsonMap = new Dictionary<DomainCategory, string>();
            _domainToJsonMap[DomainCategory.Memory]				= "memory";
            _domainToJsonMap[DomainCategory.Attention]			= "attention";
            _domainToJsonMap[DomainCategory.VisualSpatial]		= "awareness";
            _domainToJsonMap[DomainCategory.Language]				= "language";
            _domainToJsonMap[DomainCategory.ProblemSolving]		= "problem_solving";
            _domainToJsonMap[DomainCategory.ExecutiveFunctions]	= "executive_functions";
            _jsonToDomainMap = new Dictionary<string, DomainCategory>();
            foreach(KeyValuePair<DomainCategory, string> pair in _domainToJsonMap)
            {
                _categories.Add(pair.Key);
                _jsonToDomainMap[pair.Value] = pair.Key;
            }
        }
        private Dictionary<DomainCategory, string> _domainToJsonMap;
        private Dictionary<string, DomainCategory> _jsonToDomainMap;
        private List<DomainCategory> _categories;

        /// <summary>
        /// Unknown strings map to DomainCategory.None, and unknown categories map to null.
        /// </summary>
        public DomainCategory this[string json]{get{return _jsonToDomainMap.ContainsKey(json) ? _jsonToDomainMap[json] : DomainCategory.None;}}
        public string this[DomainCategory category]{get{return _domainToJsonMap.ContainsKey(category) ? _domainToJsonMap[category] : null;}}
        public List<DomainCategory> categories{get{return _categories;}}
    }
    #endregion
    #region Static Variables
    private const int kNumABCohorts = 16;
    private const int kMaxDailyMultiplier = 5;
    /// <summary>
    /// Created on first access to instance and never replaced.
    /// </summary>
    static UserDataManager _instance;
    /// <summary>
    /// The Android probe sits in an empty catch so that any exception, on a platform without those
    /// Java classes or otherwise, just leaves isAmazonBuild false and construction goes on.
    /// </summary>
    private UserDataManager()
    {
        try
        {
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject pm = currentActivity.Call<AndroidJavaObject>("getPackageManager");
            AndroidJavaClass amazonClass = new AndroidJavaClass("com.amazon.android.Kiwi");
            string myPackageName = currentActivity.Call<string>("getPackageName");
            string installer = pm.Call<string>("getInstallerPackageName", myPackageName);
            // The flag is true only when the named Java class resolves to a non-zero raw class
            // handle.
            isAmazonBuild = amazonClass.GetRawClass() != System.IntPtr.Zero;
        }
        catch(Exception)
        {
        }
        offlineDataToSubmit     = new List<UnsynchronizedData>();
        // domainStringMap is static but is assigned here, so it stays null until instance has been
        // created once; the DomainDataAccessor conversions depend on it.
        domainStringMap         = new DomainCategoryToStringMapper();
        todaysGames             = new List<string>();
        todaysSkippedGames      = new List<string>();
        todaysCompletedGames    = new List<string>();
        firstTrainingDayGames   = new List<string>();
        recommendedGames		= new List<string>();
        tomorrowsGames          = new List<string>();
        todaysFreeGames         = new List<string>();
        domainData              = new DomainDataAccessor();
        gameData                = new GameDataAccessor();
        trainingScheduleCompletedHistory    = new List<DateTime>();
        trainingNotifications				= new List<DateTime>();
		trainingScheduleStartedHistory 		= new List<DateTime>();
		trainingSchedule                    = new List<List<string>>();
        storeProducts                       = new List<StoreProduct>();
        // This setter writes PlayerPrefs immediately, so creating the instance also marks the
        // questionnaire for reset.
        resetOnQuestionnaire     = true;
        retakingQuestionnaire    = false;
        wasPreview = false;

		firstLoginToday = true;
        hasCompletedTraining        = false;
        // Reads the stored preference and passes it back through the setter, which applies it to
        // AudioListener.volume and moves the legacy mute key over to the allowSounds key for the
        // current userName.
        allowSounds = allowSounds;
    }
    
    #endregion
    
    #region Statics Variables Properties
	static public float kQuestionnaireGameTime = 35.0f; // time to onwards arrow for questionnaire games

	/// <summary>
	/// Lazily creates the singleton; every accessor in this class that refers to instance goes
	/// through this property.
	/// </summary>
	static public UserDataManager instance
    {
        get{
            if(_instance == null)
                _instance = new UserDataManager();
            return _instance;
        }
    }

    /// <summary>
    /// Builds a new form on every call. The Facebook id and token are added only when non-empty.
    /// The platform is "iOS" on iPhone, then "amazon" when isAmazonBuild is set, then "android" on
    /// Android or in the editor, otherwise "unknown".
    /// </summary>
    static public WWWForm defaultFormData
    {
        get{
            WWWForm retval = new WWWForm();
            if(!string.IsNullOrEmpty(instance.facebookDeviceId))
                retval.AddField("deviceFbId", instance.facebookDeviceId);
            if(!string.IsNullOrEmpty(instance.facebookToken))
                retval.AddField("deviceFbToken", instance.facebookToken);
            retval.AddField("deviceid", SystemInfo.deviceUniqueIdentifier);
			retval.AddField("devicetoken", PlayerPrefs.GetString("deviceToken", string.Empty));
            retval.AddField("platform", Application.platform == RuntimePlatform.IPhonePlayer ? "iOS" : isAmazonBuild ? "amazon" : (Application.platform == RuntimePlatform.Android || Application.isEditor) ? "android" : "unknown");
            retval.AddField("build_version", instance.versionCode);
            return retval;
        }
    }
    /// <summary>
    /// Concatenates without adding a separator, then adds sessionId as an extra query parameter, so
    /// serverURL plus suffix should already include a query part. A missing stored session id gives
    /// an empty value.
    /// </summary>
    static public string sessionURL(string suffix)
    {
        return instance.serverURL + suffix + "&sessionId=" + PlayerPrefs.GetString("sessionId", string.Empty);
    }
    /// <summary>
    /// Returns a new dictionary each time with a Basic Authorization header built from fixed
    /// credentials and a form-encoded Content-Type, so callers may change it freely.
    /// </summary>
    static public Dictionary<string, string> defaultFormHeaders
    {
        get{
            Dictionary<string, string> formHeaders = new Dictionary<string, string>();
            formHeaders["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("API_USER:API_PASSWORD"));
            if(!formHeaders.ContainsKey("Content-Type"))
                formHeaders["Content-Type"] = "application/x-www-form-urlencoded";
            return formHeaders;
        }
    }
    /// <summary>
    /// Returns the same headers as defaultFormHeaders with nothing added.
    /// </summary>
    static public Dictionary<string, string> defaultFormHeadersWithCookies
    {
        get{
            Dictionary<string, string> formHeaders = defaultFormHeaders;
            return formHeaders;
        }
    }
    #endregion
    #region Static Non-Variables Properties
    #region User Properties
    /// <summary>
    /// Global key: this is the prefix for almost every other per-user key, so setting it changes
    /// what all those properties read.
    /// </summary>
    public string userName{get{return PlayerPrefs.GetString("account username", string.Empty);} set{PlayerPrefs.SetString("account username", value);}}
    public string versionCode{get{return PlayerPrefs.GetString("_versionCode", "0");}set{PlayerPrefs.SetString("_versionCode", value);}}
	public string stringTableHash {
		get{return PlayerPrefs.GetString("_strings._hashCode", "0000000000000000000000000000000"); }
		set{PlayerPrefs.SetString("_strings._hashCode", value); }
	}
    /// <summary>
    /// Stored under userName plus the key, so with an empty userName it reads and writes a shared
    /// unprefixed slot.
    /// </summary>
    public string email{get{return PlayerPrefs.GetString(userName + ".account email", string.Empty);} set{PlayerPrefs.SetString(userName + ".account email", value);}}
    public string firstName{get{return PlayerPrefs.GetString(userName + ".account firstname", string.Empty);} set{PlayerPrefs.SetString(userName + ".account firstname", value);}}
    public string lastName{get{return PlayerPrefs.GetString(userName + ".account surname", string.Empty);} set{PlayerPrefs.SetString(userName + ".account surname", value);}}
    /// <summary>
    /// Names longer than 15 characters are cut to 12 plus "...", keeping the result at 15
    /// characters; for example a 20-character name shows its first 12 characters followed by the
    /// dots.
    /// </summary>
    public string displayFirstName{
        get{
            string name = PlayerPrefs.GetString(userName + ".account firstname", string.Empty);
            return name.Length > 15 ? name.Substring(0,12) + "..." : name;
        }
    }
    public DemographicData demographics { get; private set; }
    public string displayLastName{
        get{
            string name = PlayerPrefs.GetString(userName + ".account surname", string.Empty);
            return name.Length > 15 ? name.Substring(0,12) + "..." : name;
        }
    }
    public string serverURL {get; set;}

    static public bool isAmazonBuild{get; private set;}


    /// <summary>
    /// On the first training day it needs three plays in total across all games, counted from
    /// loaded data; on every other day it reports true.
    /// </summary>
    public bool fitnessTestComplete {
        get{
            if(firstTrainingDay)
            {
                return gameData.totalPlayCount >= 3;
            }
            return true;
        }
    }

    /// <summary>
    /// Only the first store product decides locking, and subscribers are never locked.
    /// </summary>
    public bool gamesLocked {
        get {
            return storeProducts.Count > 0 && !isSubscriber && storeProducts[0].locked;
        }
    }

    public bool hasLockedUpsell {
        get {
            return storeProducts.Count > 0 && storeProducts[0].panel.Contains("locked");
        }
    }

    /// <summary>
    /// Both branches need a non-subscriber with at least three plays who has dismissed the upsell
    /// before; when products exist the first one's panel name must also contain "locked".
    /// </summary>
    public bool showLockedUpsell {
        get {
            if(storeProducts.Count > 0)
            {
                return !isSubscriber && gameData.totalPlayCount >= 3 && upsellDismissedBefore &&
                    storeProducts[0].panel.Contains("locked");
            }
            else
            {
                return !isSubscriber && gameData.totalPlayCount >= 3 && upsellDismissedBefore;
            }
        }
    }

    /// <summary>
    /// Falls back to "Subscription Panel" when there are no products or the first panel name is
    /// empty.
    /// </summary>
    public string upsellPanel {
        get {
            return storeProducts.Count > 0 && storeProducts[0].panel != string.Empty ?
                storeProducts[0].panel : "Subscription Panel";
        }
    }

    /// <summary>
    /// Both conditions must hold, so a day whose games are still queued is not reset even after
    /// trainingDayNext has passed.
    /// </summary>
    public bool resetDailyTraining {
        get{
            // reset if the trainingDayNext date has passed and is not today
            return (instance.trainingDayNext < DateTime.UtcNow.ToLocalTime()) &&
                (instance.todaysGames.Count == 0);
        }
    }

    /// <summary>
    /// Defaults to true for a user with no stored value.
    /// </summary>
    public bool firstTrainingDay {
        get{return PlayerPrefs.GetInt(userName + ".training day first", 1) == 1;}
        set{PlayerPrefs.SetInt(userName + ".training day first", value ? 1 : 0);}
    }

    /// <summary>
    /// Stored as whole seconds from GameData.unixEpoch in an int, so sub-second parts are dropped,
    /// the range is limited to about 68 years either side of the epoch, and a missing key reads as
    /// the epoch itself.
    /// </summary>
    public DateTime trainingDayNext {
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".training day next", 0));}
        set{PlayerPrefs.SetInt(userName + ".training day next", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }


	public DateTime trainingDayStarted {
		get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".training day started", 0));}
		// The setter also appends to trainingScheduleStartedHistory, which is persisted only when
		// saveOfflineData runs.
		set{PlayerPrefs.SetInt(userName + ".training day started", (int)(value - GameData.unixEpoch).TotalSeconds); trainingScheduleStartedHistory.Add(value);}
	}

	public DateTime trainingDayLastCompleted {
		get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".training day last completed", 0));}
		// Writes first and then reads the value back (truncated to seconds) to derive the next
		// day. Example: completing at 21:30 local time on day D sets trainingDayNext to 00:00
		// local on day D+1.
		set{
			PlayerPrefs.SetInt(userName + ".training day last completed", (int)(value - GameData.unixEpoch).TotalSeconds);
			// training days roll over at 12am local time
			instance.trainingDayNext = instance.trainingDayLastCompleted.ToLocalTime().Date.AddDays(1);
		}
	}
	public bool viewingResults {
		get {return PlayerPrefs.GetInt(userName + ".viewing results", 0) == 1;}
		set {PlayerPrefs.SetInt(userName + ".viewing results", value ? 1 : 0);}
	}

	/// <summary>
	/// Comes from the in-memory list only, so it stays true until loadOfflineData or other code
	/// fills todaysGames.
	/// </summary>
	public bool trainingDayComplete {
		get {return instance.todaysGames.Count == 0;}
	}

	public DateTime trainingDayOneCompleted {
		get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".training day one completed", 0));}
		set{PlayerPrefs.SetInt(userName + ".training day one completed", (int)(value - GameData.unixEpoch).TotalSeconds);}
	}

    public List<List<string>> trainingSchedule{get; set;} 
    /// <summary>
    /// Stores value modulo 7, so setting 7 stores 0 and 8 stores 1; a negative value keeps its sign
    /// under C# remainder, so -1 stays -1.
    /// </summary>
    public int trainingScheduleIndex{
        get {return PlayerPrefs.GetInt(userName + ".training day", 0);}
        set {PlayerPrefs.SetInt(userName + ".training day", value % 7);}
    }

    public List<DateTime> trainingScheduleCompletedHistory {get; set;}
    public List<DateTime> trainingNotifications {get; set;}
	public List<DateTime> trainingScheduleStartedHistory {get; set;}
    public List<string> firstTrainingDayGames {get; private set;}
    public List<string> todaysFreeGames {get; private set;}
    public List<string> todaysGames {get; private set;}
    public List<string> tomorrowsGames {get; private set;}
    public List<string> todaysSkippedGames {get; private set;}
    public List<string> todaysCompletedGames {get; private set;}
	public List<string> recommendedGames {get; private set;}
    /// <summary>
    /// With a schedule index of 0, 2, 4 or 6 the day has 5 games, and with 1, 3 or 5 it has 6.
    /// </summary>
    public int todaysGamesMax {
        get{
			// on first day, just send them out for 3 games.
            if(firstTrainingDay)
                return 3;
			// even index = lighter day //odd = heavier
            return instance.trainingScheduleIndex % 2 == 0 ? 5 : 6;
        }
    }
	public bool calendarAnimationCompletedToday{get{return PlayerPrefs.GetInt(userName + ".calendarAnimationCompletedToday", 0) == 1;} set{PlayerPrefs.SetInt(userName + ".calendarAnimationCompletedToday", value ? 1 : 0);}}
    /// <summary>
    /// Encoded in reverse: setting true stores -1 and setting false stores today's day number, so
    /// it reads true again only when the day changes, and only while the user is unlocked.
    /// </summary>
    public bool showDailyQuestionnaire{get{return PlayerPrefs.GetInt(userName + ".last daily-questionnaire day", -1) != today && isUnlocked;} set{PlayerPrefs.SetInt(userName + ".last daily-questionnaire day", value ? -1 : today);}}


    public DateTime lastSyncTime{
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".lastSyncTime", 0));}
        set{PlayerPrefs.SetInt(userName + ".lastSyncTime", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }

    /// <summary>
    /// Counts whole days between GameData.unixEpoch and GameData.midnight; this day number is what
    /// the last-played and daily-questionnaire keys store.
    /// </summary>
    public int today{get {return (int)(GameData.midnight - GameData.unixEpoch).TotalDays;}}
    private int trainingToday{get{return DateTime.Today.DayOfYear;}}
    /// <summary>
    /// The getter is today minus the stored day, so a user with no stored day gets the full day
    /// count and a large gap.
    /// </summary>
    public int daysSinceLastPlayed{
        get{return today - PlayerPrefs.GetInt(userName + ".day last played", 0);}
        set{
            // The multiplier is adjusted from the gap as it stands before the new value is
            // written. A gap of 1 adds one, capped at 5; a larger gap subtracts the gap, floored
            // at 1; a gap of 0 leaves it unchanged. Example: multiplier 4 after 3 days away
            // becomes max(1, 4-3) = 1.
            if(daysSinceLastPlayed == 1)
                dailyBonusMultiplier = Math.Min(dailyBonusMultiplier + 1, kMaxDailyMultiplier);
            else if(daysSinceLastPlayed > 1)
                dailyBonusMultiplier = Math.Max(1, dailyBonusMultiplier - daysSinceLastPlayed);
            // Storing today minus value makes the getter return value afterwards; setting 0
            // records today as the last played day.
            PlayerPrefs.SetInt(userName + ".day last played", today - value);
        }
    }
    public int dailyBonusMultiplier{get{return PlayerPrefs.GetInt(userName + ".daily multiplier", 1);} set{PlayerPrefs.SetInt(userName + ".daily multiplier", value);}}

    /// <summary>
    /// Checked in order: unlocked users may play everything; a locked first product together with
    /// an earlier upsell dismissal locks everything; otherwise only today's free games are open.
    /// </summary>
    public bool GameIsUnlocked(string game)
    {
        if(isUnlocked)
            return true;
        if(upsellDismissedBefore && storeProducts.Count > 0 && storeProducts[0].locked)
            return false;
        return todaysFreeGames.Contains(game);
    }

    /// <summary>
    /// Counted from the current time, not from lastSyncTime, and formatted as a local
    /// month/day/year date.
    /// </summary>
    public string subscriptionEndDate {
        get {return DateTime.UtcNow.AddSeconds(timeLeftInSubscription).ToLocalTime().ToString("MM/dd/yyyy");}
    }

    /// <summary>
    /// One second is taken off so that an exact number of days reports one less plus a partial day.
    /// Example: 86400 seconds left gives 86399 seconds, so Days is 0.
    /// </summary>
    public int previewDaysLeft {
        get {return (DateTime.UtcNow.AddSeconds(timeLeftInPreview-1) - DateTime.UtcNow).Days;}
    }

    /// <summary>
    /// Returns only the minutes part of the remaining span, from 0 to 59, not the total minutes;
    /// with 86400 seconds left it reports 59.
    /// </summary>
    public int previewMinutesLeft {
        get {return (DateTime.UtcNow.AddSeconds(timeLeftInPreview-1) - DateTime.UtcNow).Minutes;}
    }

    public DateTime memberSince {
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".memberSince", 0));}
        set{PlayerPrefs.SetInt(userName + ".memberSince", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }

    public DateTime subscriberSince {
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".subscriberSince", 0));}
        set{PlayerPrefs.SetInt(userName + ".subscriberSince", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }

    #region GA Account / Game Type Strings
	public string loginTypeString{get {
			string retval = "Unlogged";
			if(needsSignIn)
				retval = facebookToken != null ? "FB" : "Email";
			return retval;
		}}
    /// <summary>
    /// isPreview already excludes subscribers, so "Preview" replaces only "Trial"; a subscriber
    /// always reads "Sub".
    /// </summary>
    public string accountTypeString{get{
        string retval = isSubscriber ? "Sub" : "Trial";
        if(isPreview)
            retval = "Preview";
        return retval;
    }}
    /// <summary>
    /// Training wins over questionnaire, which wins over a current challenge, and the account type
    /// is appended, giving for example "Questionnaire_Trial".
    /// </summary>
    public string gameTypeString {get{
        string retval = "Practice_";
        if(inTraining)
            retval = "Training_";
        else if(inQuestionnaire) 
            retval = "Questionnaire_";
        else if(currentChallenge != null)
            retval = "Challenge_";
        retval += accountTypeString;
        return retval;
    }}

    #endregion
    
    /// <summary>
    /// Reflects only whether serverURL has been set in memory during this session; it is not
    /// persisted.
    /// </summary>
    public bool isSignedIn{get{return !string.IsNullOrEmpty(serverURL);}}
    public bool needsSignIn{get{return PlayerPrefs.GetInt("needs sign in", 1) > 0;} set{PlayerPrefs.SetInt("needs sign in", value ? 1 : 0);}}
    public bool resetOnQuestionnaire{get{return PlayerPrefs.GetInt("questionnaire.needsReset", 1) > 0;} set{PlayerPrefs.SetInt("questionnaire.needsReset", value ? 1 : 0);}}

    public int timeLeftInSubscription{get{return PlayerPrefs.GetInt(userName + ".timeLeftInSubscription", 0);} set{PlayerPrefs.SetInt(userName + ".timeLeftInSubscription", value);}}
    /// <summary>
    /// The remaining seconds are counted from lastSyncTime, so with 3600 seconds stored this turns
    /// true one hour after the last sync. A full unlock never elapses.
    /// </summary>
    public bool subscriptionHasElapsed{get {return isSubscriber && !hasFullUnlock && DateTime.UtcNow > lastSyncTime.AddSeconds(timeLeftInSubscription);}}
    public int timeLeftInPreview{get {return PlayerPrefs.GetInt(userName + ".timeLeftInPreview", 0);} set{PlayerPrefs.SetInt(userName + ".timeLeftInPreview", value);}}
    public bool previewHasElapsed{get {return isPreview && DateTime.UtcNow > lastSyncTime.AddSeconds(timeLeftInPreview);}}
    public bool rateAppDialogShown{
        get{return PlayerPrefs.GetInt(userName + ".rateAppDismissed", 0) != 0;}
        set{PlayerPrefs.SetInt(userName + ".rateAppDismissed", value ? 1 : 0);}
    }
    public bool brainFactorDialogShown {
        get{return PlayerPrefs.GetInt(userName + ".brainFactorUpdateDismissed", 1) != 0;}
        set{PlayerPrefs.SetInt(userName + ".brainFactorUpdateDismissed", value ? 1 : 0);}
    }
    public int lastGameRatingDay{get{return PlayerPrefs.GetInt(userName + ".lastRatingDay", 0);} set{PlayerPrefs.SetInt(userName + ".lastRatingDay", value);}}
    public bool hasFullUnlock{get{return PlayerPrefs.GetInt(userName + ".full unlock", 0) > 0;} set{PlayerPrefs.SetInt(userName + ".full unlock", value ? 1 : 0);}}
    public bool upsellDismissedBefore{get{return PlayerPrefs.GetInt(userName + ".upsellDismissedBefore", 0) > 0;} set{PlayerPrefs.SetInt(userName + ".upsellDismissedBefore", value ? 1 : 0);}}
    /// <summary>
    /// timeLeftInSubscription is not counted down here, so this stays true until the stored value
    /// is updated; only subscriptionHasElapsed compares it against the clock.
    /// </summary>
    public bool isSubscriber{get{return timeLeftInSubscription > 0 || hasFullUnlock;}}
    /// <summary>
    /// Needs the user to be in the preview bucket, to have preview time left and not to be a
    /// subscriber.
    /// </summary>
    public bool isPreview{get{return usePreview && timeLeftInPreview > 0 && !isSubscriber;}}
    public int nextPreviewNagDay{get{return PlayerPrefs.GetInt(userName + ".nextPreviewNagDay", 3);} set{PlayerPrefs.SetInt(userName + ".nextPreviewNagDay", value);}}
    public bool isUnlocked{get{return isSubscriber || isPreview;}}
    public bool wasSubscriber{get; set;}
    public bool wasPreview {get; set;}
    public bool allowSounds{
        // When the new key is missing, the legacy mute flag decides the default: mute 1 gives 0
        // and so false, and mute 0 or absent gives true.
        get{return PlayerPrefs.GetInt(userName + ".allowSounds", 1 - PlayerPrefs.GetInt(userName + ".muteSounds", 0)) == 1;}
        set{
            AudioListener.volume = value ? 1 : 0;
            PlayerPrefs.SetInt(userName + ".allowSounds", value ? 1 : 0);
            PlayerPrefs.DeleteKey(userName + ".muteSounds");
        }
    }
    public bool allowTrainingNotifications{get{return PlayerPrefs.GetInt(userName + ".allowTrainingNotifications", 1) == 1;} set{PlayerPrefs.SetInt(userName + ".allowTrainingNotifications", value ? 1 : 0);}}
    public bool allowVibration{get{return PlayerPrefs.GetInt(userName + ".allowVibration", 0) == 1;} set{PlayerPrefs.SetInt(userName + ".allowVibration", value ? 1 : 0);}}
    public bool isColorBlind{get{return PlayerPrefs.GetInt(userName + ".allowColorBlindGames", 0) == 1;} set{PlayerPrefs.SetInt(userName + ".allowColorBlindGames", value ? 1 : 0);}}
	public bool isFluentInEnglish{get{return PlayerPrefs.GetInt(userName + ".allowLanguageEnglish", 1) == 1;} set{PlayerPrefs.SetInt(userName + ".allowLanguageEnglish", value ? 1 : 0);}}

    public string facebookToken{get;set;}
    public string facebookDeviceId{
        get{return PlayerPrefs.GetString(userName + ".facebookUserId", null);}
        set{PlayerPrefs.SetString(userName + ".facebookUserId", value);}
    }
    public ChallengeData currentChallenge{get;set;}
    public DateTime lastViewedChallengeResultDate{
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".lastChallengeResultsDate", 0));}
        set{PlayerPrefs.SetInt(userName + ".lastChallengeResultsDate", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }
    public DateTime lastViewedChallengeIncomingDate{
        get{return GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".lastChallengeIncomingDate", 0));}
        set{PlayerPrefs.SetInt(userName + ".lastChallengeIncomingDate", (int)(value - GameData.unixEpoch).TotalSeconds);}
    }
    /// <summary>
    /// Held only in memory; ResetFacebook clears it on logout.
    /// </summary>
    Texture2D _myImage;
    public Texture2D myImage{
        get {return _myImage;}
        set{
            _myImage = value;
        }
    }
    #endregion
    #endregion
    public bool disablePauseDuringQuestionnaireGames{get{return true;}}
    /// <summary>
    /// Created with the manager and reset on logout rather than replaced.
    /// </summary>
    InfoPanelAcccessor _gameInfoPanelShown = new InfoPanelAcccessor();
    public InfoPanelAcccessor gameInfoPanelShown{get{return _gameInfoPanelShown;}}
    public List<StoreProduct> storeProducts{get; private set;}
    bool _inTransaction;
    public bool inTransaction{get{return _inTransaction;} set{_inTransaction = value;}}
    #region Game / Domain data
    public DomainDataAccessor domainData{get; private set;}
    public GameDataAccessor gameData{get; private set;}

    /// <summary>
    /// Domains without any games return -1 and are left out of the average; domains whose factor is
    /// zero or below still count but add 0. With no counted domains the result is 0.
    /// </summary>
    public float calculateOverallBrainFactor(int daysBack = 0, string friend = null)
    {
        int count = 0;
        float sum = 0f;
        foreach(DomainCategory category in domainStringMap.categories)
        {
            float brainfactor = calculateDailyBrainFactor(category, daysBack, friend);
            if(brainfactor != -1f)
            {
                count++;
                sum += brainfactor > 0 ? brainfactor : 0;
            }
        }
        return count == 0? 0 : sum / count;
    }
    /// <summary>
    /// Averages the best per-game factors of a domain. Games with no usable factor contribute the
    /// domain's default weight. Example: four games give a weight of 0.25, so at most ceil(1/0.25)
    /// = 4 best values are averaged.
    /// </summary>
    public float calculateDailyBrainFactor(DomainCategory category, int daysBack = 0, string friend = null)
    {
        if(gamesInDomain[category] == null)
            return -1f;
        // The weight is computed once and stored on the domain data, so a later change in the
        // number of games keeps the old weight; with a stored 0.25 and three games, max becomes
        // min(3, 4) = 3.
        if(domainData[category].defaultWeight == 0)
            domainData[category].defaultWeight = 1f / gamesInDomain[category].Count;
        List<float> normalScores = new List<float>();
        foreach(string game in gamesInDomain[category])
        {
            string _friend = friend;
            float gameBrainFactor = calculateDailyBrainFactor(game, daysBack, false, _friend);
            normalScores.Add(gameBrainFactor > 0 ? gameBrainFactor : domainData[category].defaultWeight);
        }
        int max = Mathf.Min(normalScores.Count, Mathf.CeilToInt(1f / domainData[category].defaultWeight));
        float sumOfBestScores = 0f;
        // Sorted ascending and then reversed, so the loop sums the highest scores first.
        normalScores.Sort();
        normalScores.Reverse();
        for(int i=0; i<max; i++)
        {
            sumOfBestScores += normalScores[i];
        }
        return sumOfBestScores / max;
    }
    public float calculateDailyBrainFactor(string gameName, int daysBack = 0, bool useDayOne = false, string friend = null)
    {
        return calculateDailyBrainFactor(gameData[gameName], daysBack, useDayOne, friend);
    }
    
    /// <summary>
    /// Returns 0 for missing game or user data, for a friend id not in the user's friends, for no
    /// scores before the cutoff, and for an age with no demographic entry.
    /// </summary>
    float calculateDailyBrainFactor(GameData gameData, int daysBack = 0, bool useDayOne = false, string friend = null)
    {
        if(gameData == null)
            return 0;
        if(gameData.user == null)
            return 0;
        if(!string.IsNullOrEmpty(friend) && !gameData.user.friends.ContainsKey(friend))
            return 0;

        // The cutoff is the local midnight at the end of the day daysBack days ago, converted to
        // UTC; with daysBack 0 every score up to the end of today counts.
        DateTime today = DateTime.Now.Date.AddDays(1 - daysBack).ToUniversalTime();
        List<int> recentScores = new List<int>();
        if(!string.IsNullOrEmpty(friend))
        {
            foreach(GameData.User.Score score in gameData.user.friends[friend].recentScores())
            {
                if(score.timestamp < today)
                    recentScores.Add(score.score);
            }
        }
        else
        {
            foreach(GameData.User.Score score in gameData.user.recentScores())
            {
                if(score.timestamp < today)
                    recentScores.Add(score.score);
            }
        }
        if(recentScores == null || recentScores.Count == 0)
            return 0;

        // demographics must already be loaded, as loadOfflineData does; the lookup is by the
        // user's age in years, using day-one norms when useDayOne is set.
        GameData.DemographicInfo.Demographic expectedScore = useDayOne ? gameData.demographicsDayOne[demographics.yearsOld] : gameData.demographics[demographics.yearsOld];

        if(expectedScore == null)
            return 0;

        float sum = 0;
        for(int i=0; i<recentScores.Count; i++)
        {
            sum += recentScores[i];
        }

        sum /= recentScores.Count;

        // Pads the list to ten entries with the rounded mean so that short histories still fill
        // the windows. Example: scores 100 and 200 give mean 150 and the list 100, 200, then eight
        // entries of 150.
        for(int i=recentScores.Count; i<10; i++)
            recentScores.Add(Mathf.RoundToInt(sum));

        // Takes the highest average over five-entry windows starting at positions 0 through 4. For
        // the example above the windows average 150, 160, 160, 160 and 150, so maxAverage is 160.
        float maxAverage = 0;
        for(int startIndex = 0; startIndex < 5; startIndex++)
        {
            sum = 0;
            for(int subIndex = 0; subIndex < 5; subIndex++)
            {
                sum += recentScores[subIndex + startIndex];
            }
            sum /= 5f;
            if(sum > maxAverage)
                maxAverage = sum;
        }
        // With z = (maxAverage - mean) / deviation this is erfc(-z / sqrt 2), which runs from 0 to
        // 2 and equals 1 when the best window matches the expected mean.
        return Erfc((expectedScore.mean - maxAverage)/(expectedScore.deviation * Mathf.Sqrt(2)));

    }

    /// <summary>
    /// Returns 1 minus sign times erf(|x|) from a polynomial approximation, so the result lies
    /// between 0 and 2. At x = 0, Mathf.Sign gives 1 and the polynomial terms add up to about 1, so
    /// y is about 0 and the result is about 1.
    /// </summary>
    float Erfc(float x)
    {
        // constants
        float a1 =  0.254829592f;
        float a2 = -0.284496736f;
        float a3 =  1.421413741f;
        float a4 = -1.453152027f;
        float a5 =  1.061405429f;
        float p  =  0.3275911f;

        // Save the sign of x
        float sign = Mathf.Sign(x);
        x = Mathf.Abs(x);

        // A&S formula 7.1.26
        float t = 1.0f/(1.0f + p*x);
        float y = 1.0f - (((((a5*t + a4)*t) + a3)*t + a2)*t + a1)*t*Mathf.Exp(-x*x);

        return 1.0f - (sign*y);
    }

    /// <summary>
    /// Shared lookup built from gameData on first use; see GamesInDomainLookup for when it is
    /// rebuilt.
    /// </summary>
    GamesInDomainLookup _gamesInDomain = new GamesInDomainLookup();
    public GamesInDomainLookup gamesInDomain{get{return _gamesInDomain;}}
	static public DomainCategoryToStringMapper domainStringMap{get; private set;}

    // container for offline data
    public List<UnsynchronizedData> offlineDataToSubmit{get; private set;}
    
    #endregion
    /// <summary>
    /// -1 means no login screen is queued; the value is held only in memory.
    /// </summary>
    int _nextLoginScreen = -1;
    public int nextLoginScreen{get{return _nextLoginScreen;} set{_nextLoginScreen = value;}}
    public bool needsDemographics { get { return PlayerPrefs.GetInt(userName + ".needsDemographics", 1) == 1; } set { PlayerPrefs.SetInt(userName + ".needsDemographics", value ? 1 : 0); } }
	/// <summary>
	/// Encoded in reverse: a stored 0, which is also the default, means the questionnaire is still
	/// needed, and setting true stores 0.
	/// </summary>
	public bool needsQuestionnaire{get{return PlayerPrefs.GetInt(userName + ".needsQuestionnaire", 0) == 0;}set {PlayerPrefs.SetInt(userName + ".needsQuestionnaire", value ? 0 : 1);}}
	public bool completedQuestionnaire{get;set;}
	public bool retakingQuestionnaire{get;set;}
    /// <summary>
    /// Global rather than per user, and -1 means no questionnaire is running; inQuestionnaire tests
    /// for 0 or above.
    /// </summary>
    public int nextQuestionnaire{get{return PlayerPrefs.GetInt("questionnaire.current", -1);}set{PlayerPrefs.SetInt("questionnaire.current", value);}}
	public bool inQuestionnaire{get{return nextQuestionnaire >= 0;}}
	public bool useQuestionnaireGames{get{return PlayerPrefs.GetInt("questionnaire.useGames", 1) == 1;}set{PlayerPrefs.SetInt("questionnaire.useGames", value ? 1 : 0);}}

    public bool shownPreviewPopup{get { return PlayerPrefs.GetInt(userName + "shown_preview_popup", 0) == 1;} set { PlayerPrefs.SetInt(userName + "shown_preview_popup", value ? 1 : 0); }}
	public bool allowPerformanceForTrial{get{return true;}}
	public bool fillTrainingOrderWithLockedGames{get{
			return !firstTrainingDay;}}
    /// <summary>
    /// The cast to uint makes negative hash codes non-negative before taking the remainder, so 12
    /// of 16 buckets get preview; a hash of -1 becomes 4294967295, which gives bucket 15 and so no
    /// preview.
    /// </summary>
    public bool usePreview {get{
        if(isAmazonBuild)
            return false;
        else
            return (uint)userName.GetHashCode() % 16 < 12;
    }}
	/// <summary>
	/// True only when both the stored birthday's day and month match today's UTC date; with no
	/// demographics it is false.
	/// </summary>
	public bool fakeBirthdate {get{
		if(demographics == null || demographics.birthday.Day != DateTime.UtcNow.Day)
			return false;
		if(demographics.birthday.Month != DateTime.UtcNow.Month)
			return false;
		return true;}}
	public string testGroupName{get{
			string retval = "Locked_Trial_Group";
			if(usePreview)
				retval = "Open_Trial_Group";
			return retval;}}

	public bool inTraining{get;set;}
    public bool hasCompletedTraining{get; set;}
    public bool firstLoginToday{get;set;}
    /// <summary>
    /// Returns null once the day's queue is empty.
    /// </summary>
    public string nextTrainingGame{
        get{return todaysGames.Count > 0 ? todaysGames[0] : null;}
    }  
	/// <summary>
	/// Interleaves locked paid games between today's free ones, and only for users who are not
	/// unlocked and past the first training day. Example with max 5 and free A, B, C: after the
	/// inserts the list is A, P0, B, P1, C.
	/// </summary>
	public void FillInFreeTrainingDay(List<string> paidGames)
	{
		if(!isUnlocked && fillTrainingOrderWithLockedGames)
		{
			// For case 5, todaysGames needs at least two entries and paidGames two; for case 6
			// todaysGames needs three and paidGames three, or List.Insert or the index throws. The
			// 6 case ends with an insert at the current end of the list.
			switch(todaysGamesMax)
			{
			case 5:
				todaysGames.Insert(1, paidGames[0]);
				todaysGames.Insert(3, paidGames[1]);
				break;
			case 6:
				todaysGames.Insert(1, paidGames[0]);
				todaysGames.Insert(3, paidGames[1]);
                todaysGames.Insert(5, paidGames[2]);
				break;
			default:
				break;
			}
		}
	}
	
	/// <summary>
	/// Clears only the global questionnaire keys and saves at once; per-user data is untouched.
	/// </summary>
	public void Reset()
	{
		PlayerPrefs.DeleteKey("questionnaire.current");
		PlayerPrefs.DeleteKey("questionnaire.needsReset");
		PlayerPrefs.DeleteKey("questionnaire.answers");
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Calculates the level reached for a given xp from the pyramidal sum
	/// </summary>
	/// <returns>The level for the given xp.</returns>
	/// <param name="xp">Current xp.</param>
	public static int xpToLevel(int xp)
	{
		// Level L starts at 1000 times L(L-1)/2 xp. Example: 999 xp gives level 1, 1000 gives 2,
		// 2999 gives 2 and 3000 gives 3. Zero or negative xp gives 0.
		if(xp == 0)
			return 0;
		int level = 0;
		int currentXpIndex = 0;
		while((currentXpIndex * 1000) < (xp+1))
		{
			level++;
			currentXpIndex += level;
		}
		return level;
	}

	/// <summary>
	/// Sums 1000 times each level down to 1, which is 1000 times L(L+1)/2; for level 2 this is
	/// 3000, the xp at which xpToLevel first reports level 3. Levels of 0 or below give 0.
	/// </summary>
	public static int maxXpForLevel(int level)
	{
		int maxXp = 0;
		for(; level > 0; level--)
			maxXp += (level*1000);
		return maxXp;
	}
	
	/// <summary>
	/// The order matters: offline data is saved while userName still holds the departing user, so
	/// every per-user key lands under that prefix, and only then is userName cleared. storeProducts
	/// is emptied first, so that save also deletes the user's stored products.
	/// </summary>
	public void OnLogOut()
	{
        facebookDeviceId = null;
        facebookToken = null;
        needsSignIn = true;
        resetOnQuestionnaire=true;
        ResetFacebook();
		ResetQuestionnaire();
        wasPreview = false;
        PlayerPrefs.DeleteKey("account_login_password");
        storeProducts.Clear();
        gameInfoPanelShown.Reset();
        // Skipped for an empty userName so that nothing is written under unprefixed keys.
        if(!string.IsNullOrEmpty(userName))
            saveOfflineData();
        
        // From here on every per-user property reads the empty-prefix keys until a new userName is
        // set.
        userName = string.Empty;
	 	
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Calls Logout on the Facebook SDK only when it reports a logged-in session, and clears the
    /// cached picture, id and token either way.
    /// </summary>
    void ResetFacebook()
    {
        myImage = null;
		if(FB.IsLoggedIn)
			FB.Logout();
        instance.facebookDeviceId = null;
        instance.facebookToken = null;
    }
	
	void ResetQuestionnaire()
	{
		resetOnQuestionnaire = true;
		retakingQuestionnaire = false;
	}


	#region Offline Data
    /// <summary>
    /// Does nothing when no answers are stored or they fail to parse; otherwise it replaces
    /// domainData as a whole through the implicit JSON conversion.
    /// </summary>
    public void loadQuestionnaireAnswers()
    {
        if(!PlayerPrefs.HasKey("questionnaire.answers"))
            return;
        JSONNode data = JSON.Parse(PlayerPrefs.GetString("questionnaire.answers"));
        if(data == null)
            return;
        domainData = data;
    }
    /// <summary>
    /// Written under a global key, not a per-user one, and saved to disk at once.
    /// </summary>
    public void saveQuestionnaireAnswers()
    {
        PlayerPrefs.SetString("questionnaire.answers", ((JSONNode)domainData).ToString());
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Rebuilds all in-memory user state from PlayerPrefs for the current userName, which must be
    /// set first. Lists whose key is missing stay empty, except storeProducts, which keeps its
    /// current contents, and trainingNotifications, which gets a default week. Nothing is saved to
    /// disk here.
    /// </summary>
    public void loadOfflineData()
    {
        gameData.Clear();
        if(!PlayerPrefs.HasKey("_gameMetaData._hashCode"))
        {
            // store local dump in id map.
            gameData = JSON.Parse(PlayerPrefs.GetString("_gameMetaData._gameIds", "[]"));
        }
        else
        {
            // Both branches rebuild gameData from the stored id list; only when a hash code is
            // already stored and the list yields no games are lastSyncTime and the hash code
            // reset.
            gameData = JSON.Parse(PlayerPrefs.GetString("_gameMetaData._gameIds", "[]"));
            if(gameData.Count == 0)
            {
                lastSyncTime = GameData.unixEpoch;
                gameData.hashCode = "0";
            }
        }

        // Deletes an older key for this user; the key has no dot after the name.
        PlayerPrefs.DeleteKey(userName + "domainQScores");
        domainData = JSON.Parse(PlayerPrefs.GetString(userName + ".domainData", "{}"));
        
        trainingSchedule.Clear();
        // A stored schedule is loaded only for users who are not unlocked; unlocked users start
        // with an empty schedule.
        if(!isUnlocked && PlayerPrefs.HasKey(userName + ".trainingSchedule"))
        {
            JSONNode schedule = JSON.Parse(PlayerPrefs.GetString(userName + ".trainingSchedule"));
			foreach(JSONArray daySchedule in schedule as JSONArray)
			{
				List<string> day = new List<string>();
				foreach(JSONData games in daySchedule)
				{
					day.Add(games);
				}
				trainingSchedule.Add(day);
            }
        }
        
        trainingScheduleCompletedHistory.Clear();
        if(PlayerPrefs.HasKey(userName + ".trainingScheduleCompletedHistory"))
        {
            JSONNode trainingScheduleHistoryData = JSON.Parse(PlayerPrefs.GetString(userName + ".trainingScheduleCompletedHistory"));
            foreach(JSONNode history in trainingScheduleHistoryData as JSONArray)
            {
                DateTime date;
                // Entries may be date strings, as saveOfflineData writes them, or numbers of
                // seconds from the epoch; a string that fails to parse is read as seconds and
                // turned into a local date.
                if(!DateTime.TryParse(history.Value, out date))
                {
                    date = GameData.unixEpoch.AddSeconds(history.AsInt).ToLocalTime().Date;
                }
                trainingScheduleCompletedHistory.Add(date);
            }
        }
        
        trainingNotifications.Clear();
        if(PlayerPrefs.HasKey(userName + ".trainingNotifications"))
        {
            JSONNode trainingNotificationsData = JSON.Parse(PlayerPrefs.GetString(userName + ".trainingNotifications"));
            foreach(JSONNode notification in trainingNotificationsData as JSONArray)
            {
                trainingNotifications.Add(GameData.unixEpoch.AddSeconds(notification.AsInt));
            }
        }
        else
        {
            // Without stored notifications it creates seven, one per local midnight from the
            // Sunday of the current week through Saturday, and stores them as seconds from the
            // epoch.
            JSONArray notification = new JSONArray();
            DateTime dotw = DateTime.Today;
            dotw = dotw.Date;
            DateTime sunday = dotw.AddDays(-(int)dotw.DayOfWeek);

            for(int day=0; day<7; day++)
            {
                DateTime date = sunday.AddDays(day);
                notification.Add(new JSONData((new DateTime(date.Year, date.Month, date.Day, 0,0,0) - GameData.unixEpoch).TotalSeconds));
                trainingNotifications.Add(date);
            }
            PlayerPrefs.SetString(userName + ".trainingNotifications", notification.ToString());
        }

		trainingScheduleStartedHistory.Clear();
		if(PlayerPrefs.HasKey(userName + ".trainingScheduleStartedHistory"))
		{
			JSONNode trainingScheduleHistoryData = JSON.Parse(PlayerPrefs.GetString(userName + ".trainingScheduleStartedHistory"));
			foreach(JSONNode history in trainingScheduleHistoryData as JSONArray)
			{
				trainingScheduleStartedHistory.Add(GameData.unixEpoch.AddSeconds(history.AsInt));
			}
		}
        
        todaysFreeGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".todaysFreeGames"))
        {
            JSONNode _todaysFreeGames = JSON.Parse(PlayerPrefs.GetString(userName + ".todaysFreeGames"));
            foreach(JSONData game in _todaysFreeGames as JSONArray)
            {
                todaysFreeGames.Add(game);
            }
        }

        todaysGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".todaysGames"))
        {
            JSONNode _todaysGames = JSON.Parse(PlayerPrefs.GetString(userName + ".todaysGames"));
            foreach(JSONData game in _todaysGames as JSONArray)
            {
                    todaysGames.Add(game);
            }
        }

        tomorrowsGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".tomorrowsGames"))
        {
            JSONNode _tomorrowsGames = JSON.Parse(PlayerPrefs.GetString(userName + ".tomorrowsGames"));
            foreach(JSONData game in _tomorrowsGames as JSONArray)
                tomorrowsGames.Add(game);
        }

        todaysSkippedGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".todaysSkippedGames"))
        {
            JSONNode _todaysSkippedGames = JSON.Parse(PlayerPrefs.GetString(userName + ".todaysSkippedGames"));
            foreach(JSONData game in _todaysSkippedGames as JSONArray)
                todaysSkippedGames.Add(game);
        }
        // Entries are added only once each, so repeated ids in storage collapse to one.
        todaysCompletedGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".todaysCompletedGames"))
        {
            JSONNode _todaysCompletedGames = JSON.Parse(PlayerPrefs.GetString(userName + ".todaysCompletedGames"));
            foreach(JSONData game in _todaysCompletedGames as JSONArray)
            {
                if(!todaysCompletedGames.Contains(game.Value))
                    todaysCompletedGames.Add(game.Value);
            }
        }

        firstTrainingDayGames.Clear();
        if(PlayerPrefs.HasKey(userName + ".firstTrainingDayGames"))
        {
            JSONNode _firstTrainingDayGames = JSON.Parse(PlayerPrefs.GetString(userName + ".firstTrainingDayGames"));
            foreach(JSONData game in _firstTrainingDayGames as JSONArray)
            {
                firstTrainingDayGames.Add(game);
            }
        }

        // Stored as a JSON object keyed by URL whose values are arrays of base64 strings; each
        // string is decoded back to bytes and queued under its URL.
        offlineDataToSubmit.Clear();
        if(PlayerPrefs.HasKey(userName + ".dataToSubmit"))
        {
            JSONNode _offlineDataToSubmit = JSON.Parse(PlayerPrefs.GetString(userName + ".dataToSubmit"));
            foreach(KeyValuePair<string, JSONNode> kvp in _offlineDataToSubmit.AsObject)
            {
                foreach(JSONData datum in kvp.Value.AsArray)
                {
                    offlineDataToSubmit.Add(new UnsynchronizedData(kvp.Key, Convert.FromBase64String(datum)));
                }
            }
        }
        // Products are cleared and reloaded only when the key exists; without it, whatever the
        // list already holds stays.
        if(PlayerPrefs.HasKey(userName + ".storeProducts"))
        {
            storeProducts.Clear();
            JSONNode sp = JSON.Parse(PlayerPrefs.GetString(userName + ".storeProducts"));
            foreach(JSONNode product in sp.AsArray)
            {
                storeProducts.Add(product);
            }
        }
        // Without a stored demographics object it moves the older birthdate and gender keys into a
        // new one, deletes those keys and stores the new object so this runs only once per user.
        if(PlayerPrefs.HasKey(userName + ".demographics"))
        {
            demographics = JSON.Parse(PlayerPrefs.GetString(userName + ".demographics"));
        }
        else
        {
            demographics = new DemographicData();
            if(PlayerPrefs.HasKey(userName + ".account birthdate"))
            {
                demographics.birthday = GameData.unixEpoch.AddSeconds(PlayerPrefs.GetInt(userName + ".account birthdate", 0));
                PlayerPrefs.DeleteKey(userName + ".account birthdate");
            }
            if(PlayerPrefs.HasKey (userName + ".account gender"))
            {
                int gender = PlayerPrefs.GetInt(userName + ".account gender", 0);
                // Stored gender 1 maps to Male, 2 to Female, and any other value to NotListed.
                if( gender == 1)
                    demographics.gender = DemographicData.Gender.Male;
                else if(gender == 2)
                    demographics.gender = DemographicData.Gender.Female;
                else 
                    demographics.gender = DemographicData.Gender.NotListed;
                PlayerPrefs.DeleteKey(userName + ".account gender");
            }
            PlayerPrefs.SetString(userName + ".demographics", ((JSONNode)demographics).ToString());
        }
    }
    /// <summary>
    /// Saves only the user's progress for one game, under the userName-prefixed key, and returns
    /// for empty ids or ids without metadata; it does not call PlayerPrefs.Save.
    /// </summary>
    public void saveGameData(string gameId)
    {
        if(String.IsNullOrEmpty(gameId) || !gameData.Keys.Contains(gameId))
            return;
        
        // The user node comes from the GameData user object by implicit conversion; the indexer
        // creates an empty one if there was none.
        JSONNode gameMetaData = gameData[gameId].user;
        
        PlayerPrefs.SetString(userName + ".gameData." + gameId, gameMetaData.ToString());
    }

    /// <summary>
    /// Saves the shared metadata under a global key, with the same guard as saveGameData and
    /// likewise without PlayerPrefs.Save.
    /// </summary>
    public void saveGameMetaData(string gameId)
    {
        if(String.IsNullOrEmpty(gameId) || !gameData.Keys.Contains(gameId))
            return;

        JSONNode gameMetaData = gameData[gameId];

        PlayerPrefs.SetString("_gameMetaData." + gameId, gameMetaData.ToString());
    }
    /// <summary>
    /// Mirrors loadOfflineData: each empty list deletes its key so that a later load leaves it
    /// empty, and the others are written as JSON. It only sets PlayerPrefs values, so callers such
    /// as OnLogOut call PlayerPrefs.Save afterwards.
    /// </summary>
    public void saveOfflineData()
    {
        PlayerPrefs.SetString(userName + ".demographics", ((JSONNode)demographics).ToString());
        PlayerPrefs.SetString(userName + ".domainData", ((JSONNode)domainData).ToString());
        
        // An empty schedule is not written and its key is not deleted, so an earlier stored
        // schedule stays in PlayerPrefs.
        if(trainingSchedule.Count > 0)
        {
            // The local array hides the property of the same name, which is why the loop reads
            // this.trainingSchedule.
            JSONArray trainingSchedule = new JSONArray();
            foreach(List<string> daySchedule in this.trainingSchedule)
            {
                JSONArray day = new JSONArray();
                foreach(string games in daySchedule)
                {
                    day.Add(games);
                }
                trainingSchedule.Add(day);
            }
            PlayerPrefs.SetString(userName + ".trainingSchedule", trainingSchedule.ToString());
        }
        
        if(todaysFreeGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".todaysFreeGames");
        else
        {
            JSONArray _todaysFreeGames = new JSONArray();
            foreach(string game in todaysFreeGames)
            {
                _todaysFreeGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".todaysFreeGames", _todaysFreeGames.ToString());
        }
        
        if(todaysGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".todaysGames");
        else
        {
            JSONArray _todaysGames = new JSONArray();
            foreach(string game in todaysGames)
            {
                _todaysGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".todaysGames", _todaysGames.ToString());
        }
        
        if(tomorrowsGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".tomorrowsGames");
        else
        {
            JSONArray _tomorrowsGames = new JSONArray();
            foreach(string game in tomorrowsGames)
            {
                _tomorrowsGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".tomorrowsGames", _tomorrowsGames.ToString());
        }
        
        if(todaysSkippedGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".todaysSkippedGames");
        else
        {
            JSONArray _todaysSkippedGames = new JSONArray();
            foreach(string game in todaysSkippedGames)
            {
                _todaysSkippedGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".todaysSkippedGames", _todaysSkippedGames.ToString());
        }
        
        if(todaysCompletedGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".todaysCompletedGames");
        else
        {
            JSONArray _todaysCompletedGames = new JSONArray();
            foreach(string game in todaysCompletedGames)
            {
                _todaysCompletedGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".todaysCompletedGames", _todaysCompletedGames.ToString());
        }

        if(firstTrainingDayGames.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".firstTrainingDayGames");
        else
        {
            JSONArray _firstTrainingDayGames = new JSONArray();
            foreach(string game in firstTrainingDayGames)
            {
                _firstTrainingDayGames.Add(new JSONData(game));
            }
            PlayerPrefs.SetString(userName + ".firstTrainingDayGames", _firstTrainingDayGames.ToString());
        }

        if(trainingScheduleCompletedHistory.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".trainingScheduleCompletedHistory");
        else
        {
            JSONArray history = new JSONArray();
            foreach(DateTime date in trainingScheduleCompletedHistory)
            {
                // Written with DateTime.ToString, which follows the current culture;
                // loadOfflineData parses it back with DateTime.TryParse and falls back to seconds
                // if that fails.
                history.Add(new JSONData(date.ToString()));
            }
            PlayerPrefs.SetString(userName + ".trainingScheduleCompletedHistory", history.ToString());
        }

        // Always written, even when empty, so an empty list is saved as an empty array rather than
        // regenerated as the default week on the next load.
        JSONArray notification = new JSONArray();
        foreach(DateTime date in trainingNotifications)
        {
            notification.Add(new JSONData((date - GameData.unixEpoch).TotalSeconds));
        }
        PlayerPrefs.SetString(userName + ".trainingNotifications", notification.ToString());

		if(trainingScheduleStartedHistory.Count == 0)
			PlayerPrefs.DeleteKey(userName + ".trainingScheduleStartedHistory");
		else
		{
			JSONArray history = new JSONArray();
			foreach(DateTime date in trainingScheduleStartedHistory)
			{
				history.Add(new JSONData((date - GameData.unixEpoch).TotalSeconds));
			}
			PlayerPrefs.SetString(userName + ".trainingScheduleStartedHistory", history.ToString());
		}
        
        if(offlineDataToSubmit.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".dataToSubmit");
        else
        {
            JSONClass dataClass = new JSONClass();
            foreach(UnsynchronizedData datum in offlineDataToSubmit)
            {
                // Groups the queued payloads by URL, keeping their order within each URL, and
                // encodes each byte array as base64.
                if(dataClass[datum.url] == null)
                    dataClass[datum.url] = new JSONArray();
                dataClass[datum.url].AsArray.Add(new JSONData(Convert.ToBase64String(datum.data)));
            }
            
            PlayerPrefs.SetString(userName + ".dataToSubmit", dataClass.ToString());
        }

        if(storeProducts.Count == 0)
            PlayerPrefs.DeleteKey(userName + ".storeProducts");
        else
        {
            JSONArray sp = new JSONArray();
            foreach(StoreProduct product in storeProducts)
            {
                sp.Add(product);
            }
            PlayerPrefs.SetString(userName + ".storeProducts", sp.ToString());
        }
        // Writes the global list of catalogue ids from the metadata keys, which the next
        // loadOfflineData reads to rebuild gameData.
        JSONArray gameMetaData = new JSONArray();
        foreach(string game in instance.gameData.Keys){
            gameMetaData.Add(new JSONData(game));
        }
        PlayerPrefs.SetString("_gameMetaData._gameIds", gameMetaData.ToString());
    }

    
    /// <summary>
    /// Queued only in memory; the entry survives a restart only once saveOfflineData has run.
    /// </summary>
    public void addDataToResubmit(string url, byte[] data)
    {
        offlineDataToSubmit.Add(new UnsynchronizedData(url, data));
    }
    #endregion
    /// <summary>
    /// Pairs a request URL with its raw payload bytes; the array passed in is stored as given.
    /// </summary>
    public class UnsynchronizedData
    {
        public UnsynchronizedData(string _url, byte[] _data){url = _url; data = _data;}
        public string url{get; private set;}
        public byte[] data{get; private set;}
    }

	/// <summary>
	/// date is compared with DateTime.UtcNow, so it should be a UTC time; future dates give a
	/// negative span and read as just now.
	/// </summary>
	static public string relativeTime(DateTime date)
	{
		TimeSpan timeSince = DateTime.UtcNow.Subtract(date);
		// The buckets are checked from the smallest span up. Example: 90 minutes gives the
		// one-hour text, 45 days the last-month text, and 100 days the months text with
		// Math.Round(100 / 30) = 3.
		if(timeSince.TotalMinutes < 1)
			return Localization.Get("LastOnline_JustNow");
		else if(timeSince.TotalMinutes < 2)
			return Localization.Get("LastOnline_OneMinuteAgo");
		else if(timeSince.TotalMinutes < 60)
			return string.Format(Localization.Get("LastOnline_N_MinutesAgo"), timeSince.Minutes);
		else if(timeSince.TotalMinutes < 120)
			return Localization.Get("LastOnline_OneHourAgo");
		else if(timeSince.TotalHours < 24)
			return string.Format(Localization.Get("LastOnline_N_HoursAgo"), timeSince.Hours);
		else if(timeSince.TotalDays < 2)
			return Localization.Get("LastOnline_Yesterday");
		else if(timeSince.TotalDays < 7)
			return string.Format(Localization.Get("LastOnline_N_DaysAgo"), timeSince.Days);
		else if(timeSince.TotalDays < 14)
			return Localization.Get("LastOnline_LastWeek");
		else if(timeSince.TotalDays < 21)
			return Localization.Get("LastOnline_TwoWeeksAgo");
		else if(timeSince.TotalDays < 28)
			return Localization.Get("LastOnline_ThreeWeeksAgo");
		else if(timeSince.TotalDays < 60)
			return Localization.Get("LastOnline_LastMonth");
		else if(timeSince.TotalDays < 365)
			return string.Format(Localization.Get("LastOnline_N_MonthsAgo"), Math.Round(timeSince.TotalDays / 30));
		else if(timeSince.TotalDays < 730)
			return Localization.Get("LastOnline_LastYear");
		// Spans of 730 days or more get the years text. Example: 800 days rounds 800 / 365 to 2.
		return string.Format(Localization.Get("LastOnline_N_YearsAgo"), Math.Round(timeSince.TotalDays / 365));
	}
}
