// Host's part (not a stand-in): starts the engine stand-in, loads a scene — scenes are not written, so
// the SceneLoader below builds each from a short table of the scripts it holds plus the scene's
// settings file src/Resources/scenes/<scene>.json (see UnityEngine.Wiring) — runs frames on the
// simulated clock and reads typed commands from standard input, one a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

public static class SceneLoader
{
    public const string FirstScene = "startup";

    // Scene → root objects (name → components). The menu's popup and demographics panel come from
    // PanelLoader's prefabs; the game UI of GameFramework.Awake (results, menu bar, countdown, info)
    // from prefab files in Resources.
    static readonly Dictionary<string, string[][]> Table = new Dictionary<string, string[][]>
    {
        ["startup"] = new[] {
            new[] { "WebListenerScript", "WebListenerScript" },
        },
        ["loginScreen"] = new[] {
            new[] { "UI Root", "UIRoot", "SceneTransition" },
            new[] { "Camera", "UICamera" },
            new[] { "LoginManager", "LoginManager" },
            new[] { "CreateAccountManager", "CreateAccountManager", "TweenAlpha" },
            new[] { "WelcomePage", "WelcomePage", "TweenAlpha", "UIWidget" },
            new[] { "Questionnaire", "Questionnaire" },
            new[] { "QuestionnairePopup", "QuestionnairePopup", "TweenAlpha", "TweenScale" },
            new[] { "DemographicsPanel", "DemographicsPanel", "Animator", "CanvasGroup" },
            new[] { "PopupDialog", "PopupDialog", "TweenAlpha" },
            new[] { "CalculatePanel", "CalculatePanel", "TweenAlpha", "UIWidget" },
        },
        ["mainMenu"] = new[] {
            new[] { "UI Root", "UIRoot", "SceneTransition" },
            new[] { "Camera", "UICamera" },
            new[] { "PanelManager", "PanelManager" },
            new[] { "MenuUserDataTracker", "MenuUserDataTracker" },
            new[] { "MenuSaveData", "MenuSaveData" },
            new[] { "PanelLoader", "PanelLoader" },
            new[] { "GamesPanel", "GamesPanel", "Panel", "UIWidget" },
            new[] { "GameLaunchPanel", "GameLaunchPanel", "Panel", "UIWidget" },
            new[] { "DailyTraining", "DailyTraining", "Panel", "UIWidget" },
            new[] { "PerformancePanel", "PerformancePanel", "Panel", "UIWidget" },
            new[] { "FriendsPanel", "FriendsPanel", "Panel", "UIWidget" },
            new[] { "ChallengePanel", "ChallengePanel", "Panel", "UIWidget" },
            new[] { "SubscriptionPage", "SubscriptionPage", "UIWidget" },   // holds its panels (_contentPanel), so it stays active
            new[] { "AccountPanel", "AccountPanel", "Panel", "UIWidget", "OpenScene" },
            new[] { "TrainingReminderPanel", "TrainingReminderPanel", "Panel", "UIWidget" },
            new[] { "AboutPanel", "AboutPanel", "Panel", "UIWidget" },
            new[] { "NotificationScheduler", "NotificationScheduler" },
            new[] { "FacebookAvatarCache", "FacebookAvatarCache" },
        },
    };

    // Every game scene: the UI GameFramework looks up (the score popup template sits under UI Root,
    // from game.json) plus the game's class (the scene name with its first letter raised), placed
    // last so its Awake finds the others active.
    static readonly string[][] GameScene = {
        new[] { "UI Root", "UIRoot", "SceneTransition" },
        new[] { "Camera", "UICamera" },
        new[] { "PromptBar", "PromptBar" },
    };

    public static void Load(string scene)
    {
        string[][] table;
        string[] settings = { scene };
        if (!Table.TryGetValue(scene, out table))
        {
            var game = GameClass(scene);
            if (game == null) { Debug.LogError("No scene " + scene); return; }
            table = GameScene.Concat(new[] { new[] { game.Name, game.Name, "AudioSource" } }).ToArray();
            // A game's own settings file adds to (and per key replaces) the shared game.json.
            settings = new[] { "game", scene };
        }
        var roots = new List<KeyValuePair<string, Type[]>>();
        foreach (var row in table)
            roots.Add(new KeyValuePair<string, Type[]>(row[0], row.Skip(1).Select(n => Wiring.FindType(n) ?? Missing(n)).Where(t => t != null).ToArray()));
        Wiring.BuildScene(roots, Wiring.LoadSettings(settings));
    }

    static Type Missing(string name) { Debug.LogError("Scene table: no type " + name); return null; }

    static Type GameClass(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return null;
        var t = Wiring.FindType(char.ToUpperInvariant(scene[0]) + scene.Substring(1));
        return t != null && typeof(GameFramework).IsAssignableFrom(t) ? t : null;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        typeof(GameFramework).ToString();   // the scripts' assembly is loaded before types are looked up
        Application.sceneLoader = SceneLoader.Load;
        Run("load " + (args.Length > 0 ? args[0] : SceneLoader.FirstScene));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (!Run(line)) break;
        }
        Console.Out.Flush();
        return 0;
    }

    // Runs one command and at least one frame; false on quit.
    static bool Run(string line)
    {
        var parts = line.Split(new[] { ' ' }, 2);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0])
            {
                case "quit": return false;
                case "wait": Engine.Advance(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "load": Application.LoadLevel(rest); Engine.Step(); break;
                case "dump": Dump(rest); break;
                case "type":
                    {
                        var p = rest.Split(new[] { ' ' }, 2);
                        var input = Find(p[0])?.GetComponent<UIInput>();
                        if (input == null) Console.WriteLine("no UIInput at " + p[0]);
                        else input.value = p.Length > 1 ? p[1] : "";
                        break;
                    }
                case "send": Send(rest); break;
                case "drag":
                    {
                        // a touch pressed on PATH, moved by DX DY (UI units) and lifted over OVER (or where it is)
                        var p = rest.Split(' ');
                        var go = Find(p[0]);
                        if (go == null || p.Length < 3) { Console.WriteLine("drag PATH DX DY [OVER]"); break; }
                        if (!Touchable(go)) { Console.WriteLine("no touch on " + p[0]); break; }
                        var over = p.Length > 3 ? Find(p[3]) : go;
                        if (over != null && !Touchable(over)) over = null;
                        UICamera.Press(go);
                        UICamera.Drag(new Vector2(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture)), over);
                        UICamera.Release(over);
                        break;
                    }
                case "click":
                    {
                        // a tap as UICamera delivers it: the hit (lastHit) on the object, press, release
                        var go = Find(rest);
                        if (go == null) { Console.WriteLine("no object " + rest); break; }
                        if (!Touchable(go)) { Console.WriteLine("no touch on " + rest); break; }
                        var hit = UICamera.lastHit; hit.collider = go.GetComponent<Collider>(); UICamera.lastHit = hit;
                        UICamera.Press(go); UICamera.Release(go);
                        break;
                    }
                default: Console.WriteLine("commands: wait SECONDS | send PATH METHOD [ARG…] | click PATH | drag PATH DX DY [OVER] | type PATH TEXT | dump [PATH] | load SCENE | quit"); break;
            }
        }
        catch (Exception e) { Debug.LogException(e); }
        Engine.Step();
        return true;
    }

    // A touch finds an object as the ray finds its collider: an inactive object, or one whose collider
    // is off, is not hit; an object with no collider is taken as named.
    static bool Touchable(GameObject go)
    {
        var collider = go.GetComponent<Collider>();
        return go.activeInHierarchy && (collider == null || collider.enabled);
    }

    // PATH: names from a root object down, separated by '/', inactive objects included (an active
    // one first where several share the path, as dump shows it); "%20" stands for a space inside a name.
    static GameObject Find(string path)
    {
        var parts = path.Replace("%20", " ").Split('/');
        GameObject inactive = null;
        foreach (var root in Engine.RootObjects.ToList())
        {
            if (root.name != parts[0]) continue;
            var go = Walk(root.transform, parts, 1);
            if (go != null && go.activeInHierarchy) return go;
            inactive ??= go;
        }
        return inactive;
    }

    static GameObject Walk(Transform t, string[] parts, int i)
    {
        if (i == parts.Length) return t.gameObject;
        GameObject inactive = null;
        foreach (Transform child in t)
        {
            if (child.name != parts[i]) continue;
            var go = Walk(child, parts, i + 1);
            if (go != null && go.activeInHierarchy) return go;
            inactive ??= go;
        }
        return inactive;
    }

    // Calls METHOD on each script of the object that has it, as SendMessage or a wired button does;
    // the arguments are converted to the parameters' types (an object's path for objects and
    // components or a collision with it, "-" for null; a single text parameter takes the rest of the line).
    static void Send(string rest)
    {
        var p = rest.Split(new[] { ' ' }, 3);
        if (p.Length < 2) { Console.WriteLine("send PATH METHOD [ARG…]"); return; }
        var go = Find(p[0]);
        if (go == null) { Console.WriteLine("no object " + p[0]); return; }
        string argText = p.Length > 2 ? p[2] : "";
        var tokens = argText.Length == 0 ? new string[0] : argText.Split(' ');
        bool any = false;
        foreach (var mb in go.GetComponents<MonoBehaviour>())
        {
            var method = Methods(mb.GetType(), p[1]).FirstOrDefault(m => Fits(m, tokens));
            if (method == null) continue;
            any = true;
            var ps = method.GetParameters();
            var values = ps.Length == 1 && ps[0].ParameterType == typeof(string) ? new object[] { argText }
                : ps.Select((q, i) => Arg(tokens[i], q.ParameterType)).ToArray();
            object result;
            try { result = method.Invoke(mb, values); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); continue; }
            if (result is IEnumerator routine) mb.StartCoroutine(routine);
        }
        if (!any) Console.WriteLine("no script on " + p[0] + " has " + p[1] + " taking " + tokens.Length + " argument(s)");
    }

    static IEnumerable<MethodInfo> Methods(Type t, string name)
    {
        for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == name) yield return m;
    }

    static bool Fits(MethodInfo m, string[] tokens)
    {
        var ps = m.GetParameters();
        return ps.Length == tokens.Length || (ps.Length == 1 && ps[0].ParameterType == typeof(string) && tokens.Length > 0);
    }

    static object Arg(string s, Type t)
    {
        if (t == typeof(string)) return s;
        if (s == "-" || s == "null") return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t == typeof(bool)) return bool.Parse(s);
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t.IsPrimitive) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        if (typeof(UnityEngine.Object).IsAssignableFrom(t))
        {
            var go = Find(s) ?? throw new ArgumentException("no object " + s);
            return t == typeof(GameObject) ? go : (object)go.GetComponent(t) ?? throw new ArgumentException("no " + t.Name + " on " + s);
        }
        if (t == typeof(Collision))
        {
            // the collision the engine hands OnCollisionEnter/Exit when touching the object at that path
            var hit = Find(s) ?? throw new ArgumentException("no object " + s);
            return new Collision { collider = hit.GetComponent<Collider>(), rigidbody = hit.GetComponent<Rigidbody>() };
        }
        throw new ArgumentException("can't pass " + s + " as " + t.Name);
    }

    // The active objects by path, with each one's local position when not at its parent's origin, its z
    // rotation when not zero, each label's text, sprite's name, input's value, a widget's or panel's
    // alpha when below 1 (a faded-out panel or popup), a widget's colour when not white, its size when
    // not NGUI's default 100x100 (a fish's or a gate's size) and a sprite's fill when below 1 (a ball's wedges).
    static void Dump(string path)
    {
        var sb = new StringBuilder();
        if (path.Length > 0)
        {
            var go = Find(path);
            if (go == null) Console.WriteLine("no object " + path);
            else DumpInto(sb, go, path.Contains("/") ? path.Substring(0, path.LastIndexOf('/') + 1) : "");
        }
        else foreach (var root in Engine.RootObjects.ToList()) DumpInto(sb, root, "");
        Console.Write(sb.ToString());
    }

    static void DumpInto(StringBuilder sb, GameObject go, string prefix)
    {
        if (!go.activeSelf) return;
        string path = prefix + go.name;
        sb.Append(path);
        Vector3 at = go.transform.localPosition;
        if (at.x != 0f || at.y != 0f) sb.Append("  at=").Append(at.x.ToString("0.#", CultureInfo.InvariantCulture)).Append(',').Append(at.y.ToString("0.#", CultureInfo.InvariantCulture));
        float turn = go.transform.localEulerAngles.z;
        if (Mathf.Round(turn) % 360f != 0f) sb.Append("  rot=").Append(turn.ToString("0", CultureInfo.InvariantCulture));
        foreach (var c in go.GetComponents<Component>())
        {
            if (c is UIInput input) sb.Append("  input=\"").Append(input.value?.Replace("\n", "\\n")).Append('"');
            else if (c is UILabel label) sb.Append("  label=\"").Append(label.text?.Replace("\n", "\\n")).Append('"');
            else if (c is UnityEngine.UI.Text text) sb.Append("  label=\"").Append(text.text?.Replace("\n", "\\n")).Append('"');
            else if (c is UISprite sprite) sb.Append("  sprite=").Append(sprite.spriteName);
            if (c is UIRect rect && rect.alpha < 1f) sb.Append("  alpha=").Append(rect.alpha.ToString("0.##", CultureInfo.InvariantCulture));
            if (c is UIWidget w && (w.color.r < 1f || w.color.g < 1f || w.color.b < 1f)) sb.Append("  color=").Append(string.Join(",", new[] { w.color.r, w.color.g, w.color.b }.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture))));
            if (c is UIWidget sized && (sized.width != 100 || sized.height != 100)) sb.Append("  size=").Append(sized.width).Append('x').Append(sized.height);
            if (c is UIBasicSprite filled && filled.fillAmount < 1f) sb.Append("  fill=").Append(filled.fillAmount.ToString("0.##", CultureInfo.InvariantCulture));
        }
        sb.Append('\n');
        for (int i = 0; i < go.transform.childCount; i++) DumpInto(sb, go.transform.GetChild(i).gameObject, path + "/");
    }
}
