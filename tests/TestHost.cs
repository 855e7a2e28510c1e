using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using SimpleJSON;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the scripts as the player does: a fresh engine, PlayerPrefs in a folder of the test's
/// own, the server stand-in on a free port of 127.0.0.1, and scenes loaded through LoadLevel.
/// </summary>
public static class TestHost
{
    static int _serverPort;

    public static int ServerPort
    {
        get
        {
            if (_serverPort == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                _serverPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                ServerStandIn.Start(_serverPort);
                Environment.SetEnvironmentVariable("GAME_SERVER_PORT", _serverPort.ToString());
            }
            return _serverPort;
        }
    }

    public static string ServerUrl { get { return "http://127.0.0.1:" + ServerPort + "/"; } }

    /// <summary>A new engine, no objects, empty PlayerPrefs and a new UserDataManager.</summary>
    public static void Reset()
    {
        Engine.Reset();
        string dir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Application.SetPersistentDataPath(dir);
        PlayerPrefs.DeleteAll();
        typeof(UserDataManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        NewLocalization();
        Application.sceneLoader = SceneLoader.Load;
    }

    /// <summary>The app started again: a fresh engine and UserDataManager over the same PlayerPrefs, pointed at the server stand-in.</summary>
    public static void Restart()
    {
        Engine.Reset();
        typeof(UserDataManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        NewLocalization();
        UserDataManager.instance.serverURL = ServerUrl;
    }

    /// <summary>Localization as a new start of the app has it: no table loaded and no language selected, so the next use reads the saved choice from PlayerPrefs.</summary>
    static void NewLocalization()
    {
        foreach (FieldInfo f in typeof(Localization).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
            f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        typeof(Localization).GetField("mDictionary", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new System.Collections.Generic.Dictionary<string, string[]>());
        typeof(Localization).GetField("mLanguageIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
    }

    /// <summary>Loads a scene as Application.LoadLevel does and runs its first frame.</summary>
    public static void Load(string scene)
    {
        int port = ServerPort;
        Application.LoadLevel(scene);
        Engine.Step();
    }

    public static T Find<T>() where T : UnityEngine.Object
    {
        return UnityEngine.Object.FindObjectOfType<T>();
    }

    public static void Run(float seconds)
    {
        Engine.Advance(seconds);
    }

    /// <summary>A script of the scene, also on an inactive object.</summary>
    public static T FindAny<T>() where T : Component
    {
        return Engine.RootObjects.Select(r => r.GetComponentInChildren<T>(true)).FirstOrDefault(c => c != null);
    }

    /// <summary>The launch scene, run until it has handed over to the sign-in scene.</summary>
    public static void Launch()
    {
        Load("startup");
        Run(3f);
    }

    /// <summary>A new account on the server stand-in, signed in as LoginManager leaves it; returns its sessionId.</summary>
    public static string SignUp()
    {
        string email = "user" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        var root = Post("create-account.php", "email=" + email + "&password=secret1&mc_name=Ann&surname=Lee&birth_date_m=5&birth_date_d=4&birth_date_y=1985&deviceid=test");
        PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
        PlayerPrefs.SetString("deviceToken", root["device_token"].Value);
        UserDataManager.instance.userName = root["username"].Value;
        UserDataManager.instance.firstName = root["name"].Value;
        UserDataManager.instance.needsSignIn = false;
        UserDataManager.instance.needsQuestionnaire = false;
        UserDataManager.instance.serverURL = ServerUrl;
        return root["sessionId"].Value;
    }

    /// <summary>A form post to the server stand-in (path relative to it); its JSON answer.</summary>
    public static JSONNode Post(string path, string body)
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(ServerUrl + path, new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
        return JSON.Parse(reply.Content.ReadAsStringAsync().Result);
    }

    /// <summary>A game scene loaded and started with its info panel's play, then run for seconds (by then its first round shows).</summary>
    public static void StartGame(string scene, float seconds = 8f)
    {
        Load(scene);
        Run(3f);
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        Run(seconds);
    }

    /// <summary>The main menu scene loaded and run until its welcome sync is done.</summary>
    public static void OpenMenu()
    {
        Load("mainMenu");
        Run(4f);
    }

    /// <summary>The menu panel holding script T, opened through the PanelManager.</summary>
    public static T OpenPanel<T>() where T : Component
    {
        var panel = FindAny<T>();
        Find<PanelManager>().TransitionToPanel(panel.GetComponent<Panel>());
        Run(1f);
        return panel;
    }
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A game as its scene holds it (serialized fields filled, not awake) with its config loaded
    /// through its own LoadConfig; questionnaire picks the questionnaire's config.
    /// </summary>
    public static T LoadedGame<T>(bool questionnaire = false) where T : GameFramework
    {
        Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab(typeof(T).Name);
        var game = go.AddComponent<T>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    /// <summary>The game's difficulty at a level, as its own method (calculateCurrentDifficulty) works it out.</summary>
    public static D DifficultyAt<D>(GameFramework game, int level, string method = "calculateCurrentDifficulty")
    {
        game._currentLevel = level;
        Call(game, method);
        return Get<D>(game, "_currentDifficulty");
    }

    /// <summary>A game's Latin-square level files (folder/size1..sizeN) as its LatinSquaresData reads them.</summary>
    public static LatinSquaresData LatinLevels(string folder, int sizes)
    {
        var data = new GameObject("levelData").AddComponent<LatinSquaresData>();
        data._levelData = Enumerable.Range(1, sizes).Select(n => Resources.Load<TextAsset>(folder + "/size" + n)).ToArray();
        data.DoLoad();
        return data;
    }

    /// <summary>Asserts that every board from size 3 to largest, at each complexity, has open cells and holds each number once a row, column and colour.</summary>
    public static void AssertLatinBoards(LatinSquaresData data, int largest)
    {
        for (int n = 3; n <= largest; n++)
            for (int complexity = 0; complexity <= 3; complexity++)
            {
                var cells = data.randomLevel[n - 1, complexity].cells;
                Assert.Equal(n * n, cells.Length);
                Assert.Contains(cells, c => !c.filled);
                var groups = Enumerable.Range(0, n * n).GroupBy(i => i / n)
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => n + i % n))
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => 2 * n + cells[i].color));
                foreach (var g in groups)
                    Assert.Equal(Enumerable.Range(1, n), g.Select(i => (int)cells[i].number).OrderBy(x => x));
            }
    }

    /// <summary>Calls a method of the script by name (private ones too), as a wired handler or the script itself would.</summary>
    public static object Call(object target, string method, params object[] args)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(Any | BindingFlags.DeclaredOnly))
                if (m.Name == method && m.GetParameters().Length == args.Length)
                {
                    try { return m.Invoke(target, args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    /// <summary>A field of the script (private ones too).</summary>
    public static T Get<T>(object target, string field)
    {
        return (T)FieldOf(target, field).GetValue(target);
    }

    /// <summary>Sets a field of the script (private ones too).</summary>
    public static void Set(object target, string field, object value)
    {
        FieldOf(target, field).SetValue(target, value);
    }

    static FieldInfo FieldOf(object target, string field)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, Any | BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
