// Host's part (used by stubs/Player's scene loader and by Resources for prefab files), not a Unity API:
// builds the objects a scene or a prefab held, since scenes are not written. The scripts' types come
// from a table (scenes) or a plain file (prefabs), values from a plain settings file, and every
// serialized reference still null gets a blank placeholder, as Unity's serialization would leave it
// non-null: a child object named after the field holding that component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Wiring
    {
        public static int MaxDepth = 3;
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Base URL of the server stand-in; port from env var GAME_SERVER_PORT (default 8085).
        public static string ServerUrl
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("GAME_SERVER_PORT");
                return "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "8085" : port) + "/";
            }
        }

        // ---- Settings: { "RootNameOrScriptType" | "Root/child/path": { "field": value, … }, … }
        // The settings of several files, later files' keys replacing earlier ones.
        public static JsonElement LoadSettings(params string[] scenes)
        {
            var entries = new List<KeyValuePair<string, string>>();
            foreach (string scene in scenes)
            {
                JsonElement e = ReadJson(Path.Combine(Resources.root, "scenes", scene + ".json"));
                if (e.ValueKind != JsonValueKind.Object) continue;
                var own = e.EnumerateObject().ToList();
                entries.RemoveAll(x => own.Any(p => p.Name == x.Key));
                entries.AddRange(own.Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetRawText())));
            }
            string json = "{" + string.Join(",", entries.Select(x => JsonSerializer.Serialize(x.Key) + ":" + x.Value)) + "}";
            using var doc = JsonDocument.Parse(json, Options);
            return doc.RootElement.Clone();
        }

        static readonly JsonDocumentOptions Options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        static JsonElement ReadJson(string file)
        {
            if (!File.Exists(file)) return default;
            using var doc = JsonDocument.Parse(File.ReadAllText(file), Options);
            return doc.RootElement.Clone();
        }

        // A script type by its class name (first match among the loaded assemblies).
        public static Type FindType(string name)
        {
            foreach (var full in new[] { name, "UnityEngine." + name, "UnityEngine.UI." + name })
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(full, false);
                    if (t != null) return t;
                }
            return null;
        }

        // ---- Scenes: creates the roots (name → scripts) inactive, fills and sets them, then activates
        // them, so every Awake sees its fields filled.
        public static List<GameObject> BuildScene(IList<KeyValuePair<string, Type[]>> roots, JsonElement settings)
        {
            var ctx = new Context { inScene = true };
            foreach (var r in roots)
            {
                var go = new GameObject(r.Key);
                go.SetActive(false);
                foreach (var t in r.Value)
                    if (t != null && go.GetComponent(t) == null) go.AddComponent(t);
                ctx.roots.Add(go);
            }
            Wire(ctx, settings);
            foreach (var go in ctx.roots) go.SetActive(true);
            return ctx.roots;
        }

        // ---- Prefabs: Resources/<path>.prefab.json = { "scripts": ["Type", …], "Type": { field: value } }.
        // Null when there is no such file.
        public static GameObject LoadPrefab(string resourcesPath)
        {
            string file = Path.Combine(Resources.root, resourcesPath + ".prefab.json");
            if (!File.Exists(file)) return null;
            var json = ReadJson(file);
            var go = GameObject.CreatePrefab(resourcesPath.Substring(resourcesPath.LastIndexOf('/') + 1));
            if (json.TryGetProperty("scripts", out var scripts))
                foreach (var s in scripts.EnumerateArray())
                {
                    var t = FindType(s.GetString());
                    if (t == null) Debug.LogError("Prefab " + resourcesPath + ": no script " + s.GetString());
                    else if (go.GetComponent(t) == null) Quiet(go.AddComponent(t));
                }
            var ctx = new Context { inScene = false };
            ctx.roots.Add(go);
            Wire(ctx, json);
            return go;
        }

        // Fills the null serialized fields of every script on root and below (no scene table).
        public static void Fill(GameObject root)
        {
            var ctx = new Context { inScene = root.m_InScene };
            ctx.roots.Add(root);
            Wire(ctx, default);
        }

        class Context
        {
            public bool inScene;
            public List<GameObject> roots = new List<GameObject>();
            public List<Component> table = new List<Component>();
            public Queue<KeyValuePair<object, int>> todo = new Queue<KeyValuePair<object, int>>();
            public HashSet<GameObject> placeholders = new HashSet<GameObject>();
        }

        // A key may hold ranges "{1..6}": the entry is repeated for each number, which also replaces
        // the same range text inside the entry's string values (e.g. a page's own questions).
        static IEnumerable<KeyValuePair<string, JsonElement>> Entries(JsonElement settings)
        {
            foreach (var entry in settings.EnumerateObject())
            {
                var m = System.Text.RegularExpressions.Regex.Match(entry.Name, @"\{(\d+)\.\.(\d+)\}");
                if (!m.Success) { yield return new KeyValuePair<string, JsonElement>(entry.Name, entry.Value); continue; }
                string raw = entry.Value.GetRawText();
                var one = new Dictionary<string, JsonElement>();
                for (int i = int.Parse(m.Groups[1].Value); i <= int.Parse(m.Groups[2].Value); i++)
                    one[entry.Name.Replace(m.Value, i.ToString())] = JsonDocument.Parse(raw.Replace(m.Value, i.ToString())).RootElement.Clone();
                foreach (var e in Entries(JsonSerializer.SerializeToElement(one))) yield return e;
            }
        }

        static void Wire(Context ctx, JsonElement settings)
        {
            // "components": extra components the code shows on an object (a path key makes the object).
            if (settings.ValueKind == JsonValueKind.Object)
                foreach (var entry in Entries(settings))
                    if (entry.Value.ValueKind == JsonValueKind.Object && entry.Value.TryGetProperty("components", out var comps))
                    {
                        var go = entry.Key.Contains("/") ? EnsurePath(ctx, entry.Key) : ctx.roots.FirstOrDefault(r => r.name == entry.Key);
                        if (go == null) { Debug.LogWarning("Settings: nothing named " + entry.Key); continue; }
                        var listed = new Dictionary<Type, int>();
                        foreach (var c in comps.EnumerateArray())
                        {
                            var t = FindType(c.GetString());
                            if (t == null) { Debug.LogWarning("Settings: no type " + c.GetString()); continue; }
                            // a type listed n times: n components of it (a scene may hold several)
                            listed[t] = listed.TryGetValue(t, out var n) ? n + 1 : 1;
                            if (go.GetComponents(t).Count(x => x.GetType() == t) < listed[t]) Quiet(go.AddComponent(t));
                        }
                    }
            foreach (var root in ctx.roots)
                foreach (var c in root.GetComponentsInChildren<Component>(true))
                    if (!(c is Transform)) { ctx.table.Add(c); ctx.todo.Enqueue(new KeyValuePair<object, int>(c, 0)); }
            while (ctx.todo.Count > 0)
            {
                var item = ctx.todo.Dequeue();
                FillObject(ctx, item.Key, (item.Key as Component)?.gameObject, item.Value);
            }
            if (settings.ValueKind == JsonValueKind.Object) Apply(ctx, settings);
        }

        // ---- Filling
        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        // The project's own serialized fields of obj (stand-in types keep their own state).
        static IEnumerable<FieldInfo> OwnFields(Type type)
        {
            var stubs = typeof(Wiring).Assembly;
            for (var t = type; t != null && t.Assembly != stubs && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Inst | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        static void FillObject(Context ctx, object obj, GameObject owner, int depth)
        {
            foreach (var f in OwnFields(obj.GetType()))
            {
                object value = f.GetValue(obj);
                if (value != null && !(value is Object uo && !uo)) continue;
                object made = Blank(ctx, owner, f.Name, f.FieldType, depth);
                if (made != null) f.SetValue(obj, made);
            }
        }

        static object Blank(Context ctx, GameObject owner, string name, Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t))
            {
                // Unlike Unity, whose serialization leaves an unassigned object reference null, a
                // field of a UnityEngine.Object type gets a value here: the single matching
                // project component in the table, a matching component on the owner or one of its
                // parents, a new placeholder child, or a blank asset. Nothing is made once depth
                // reaches MaxDepth or when there is no owning GameObject.
                if (depth >= MaxDepth || owner == null) return null;
                if (t == typeof(GameObject)) return Placeholder(ctx, owner, name);
                if (t == typeof(Transform)) return Placeholder(ctx, owner, name).transform;
                if (typeof(Component).IsAssignableFrom(t))
                {
                    // one script of the project's own of that type in the table: that one
                    var found = t.Assembly == typeof(Wiring).Assembly ? null : ctx.table.Where(c => t.IsInstanceOfType(c)).ToList();
                    if (found != null && found.Count == 1) return found[0];
                    // several: the one the owner sits under (a question's page)
                    for (var up = owner.transform; found != null && found.Count > 1 && up != null; up = up.parent)
                        if (up.GetComponent(t) is Component above) return above;
                    var ct = Concrete(t);
                    if (ct == null) return null;
                    var child = Placeholder(ctx, owner, name);
                    var comp = child.GetComponent(ct) ?? child.AddComponent(ct);
                    if (comp != null && !(comp is Transform)) ctx.todo.Enqueue(new KeyValuePair<object, int>(comp, depth + 1));
                    Quiet(comp);
                    return comp;
                }
                return NewAsset(t, name);
            }
            // Like Unity, a null field of the project's own [Serializable] class gets a new
            // instance with its fields filled. Here that nesting stops at MaxDepth, 3 unless
            // changed, where Unity's serializer goes down 10 levels.
            if (t.IsClass && !t.IsAbstract && t.IsSerializable && t.Assembly != typeof(object).Assembly && depth < MaxDepth
                && t.GetConstructor(Inst, null, Type.EmptyTypes, null) != null)
            {
                var inst = Activator.CreateInstance(t, true);
                FillObject(ctx, inst, owner, depth + 1);   // placeholders of a plain object hang under its owner
                return inst;
            }
            return null;
        }

        // A tween the wiring adds waits to be played, as a scene's tweens do, instead of playing on its own.
        static void Quiet(Component c)
        {
            if (c is Behaviour b && IsTween(c.GetType())) b.enabled = false;
        }

        static bool IsTween(Type t)
        {
            for (; t != null; t = t.BaseType) if (t.Name == "UITweener") return true;
            return false;
        }

        // A child made for a field; dropped again when the settings give that field another object.
        static GameObject Placeholder(Context ctx, GameObject owner, string name)
        {
            bool had = owner.transform.Find(name) != null;
            var go = Child(ctx, owner, name);
            if (!had) ctx.placeholders.Add(go);
            return go;
        }

        static GameObject Child(Context ctx, GameObject owner, string name)
        {
            var old = owner.transform.Find(name);
            if (old != null) return old.gameObject;
            var go = ctx.inScene ? new GameObject(name) : GameObject.CreatePrefab(name);
            go.transform.SetParent(owner.transform, false);
            return go;
        }

        static readonly Dictionary<string, string> Preferred = new Dictionary<string, string> {
            { "UITweener", "TweenAlpha" }, { "UIRect", "UIWidget" }, { "UIBasicSprite", "UISprite" },
            { "Collider", "BoxCollider" }, { "Renderer", "MeshRenderer" }, { "Texture", "Texture2D" },
        };

        static Type Concrete(Type t)
        {
            if (!t.IsAbstract && !t.ContainsGenericParameters) return t;
            if (Preferred.TryGetValue(t.Name, out var p) && FindType(p) is Type pt && t.IsAssignableFrom(pt)) return pt;
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .Where(x => t.IsAssignableFrom(x) && !x.IsAbstract && !x.ContainsGenericParameters)
                .OrderBy(x => x.FullName, StringComparer.Ordinal).FirstOrDefault();
        }

        static Object NewAsset(Type t, string name)
        {
            var ct = Concrete(t);
            if (ct == null) return null;
            Object a = null;
            if (ct.GetConstructor(Inst, null, Type.EmptyTypes, null) != null) a = (Object)Activator.CreateInstance(ct, true);
            else if (ct.GetConstructor(new[] { typeof(int), typeof(int) }) != null) a = (Object)Activator.CreateInstance(ct, 4, 4);
            if (a != null) a.name = name;
            return a;
        }

        // ---- Settings
        static void Apply(Context ctx, JsonElement settings)
        {
            foreach (var entry in Entries(settings))
            {
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                var targets = new List<Component>();
                var at = entry.Key.Contains("/") ? FindPath(ctx, entry.Key) : ctx.roots.FirstOrDefault(r => r.name == entry.Key);
                if (at != null) targets.AddRange(at.GetComponents<Component>());
                else targets.AddRange(ctx.table.Where(c => c.GetType().Name == entry.Key));
                if (targets.Count == 0) { Debug.LogWarning("Settings: nothing named " + entry.Key); continue; }
                foreach (var field in entry.Value.EnumerateObject())
                {
                    if (field.Name == "components") continue;
                    // "Type": [ {fields of the 1st such component}, {… the 2nd}, … ] on a path's object
                    if (at != null && field.Value.ValueKind == JsonValueKind.Array && FindType(field.Name) is Type ct && typeof(Component).IsAssignableFrom(ct))
                    {
                        var same = at.GetComponents(ct);
                        int i = 0;
                        foreach (var item in field.Value.EnumerateArray())
                        {
                            if (i < same.Length)
                                foreach (var p in item.EnumerateObject())
                                {
                                    if (!SetMember(ctx, same[i], p.Name, p.Value)) Debug.LogWarning("Settings: no field " + entry.Key + "." + field.Name + "." + p.Name);
                                }
                            i++;
                        }
                        continue;
                    }
                    bool set = false;
                    foreach (var c in targets)
                    {
                        try { set |= SetMember(ctx, c, field.Name, field.Value); }
                        catch (Exception e) { Debug.LogWarning("Settings: " + entry.Key + "." + field.Name + ": " + e.Message); }
                    }
                    if (!set) Debug.LogWarning("Settings: no field " + entry.Key + "." + field.Name);
                }
            }
        }

        // A field of that name, else a public settable property (e.g. a tween's "enabled"); false if neither.
        static bool SetMember(Context ctx, object target, string name, JsonElement value)
        {
            var f = FindField(target.GetType(), name);
            if (f != null)
            {
                object old = f.GetValue(target), now = Convert(ctx, value, f.FieldType);
                f.SetValue(target, now);
                var oldGo = (old as Component)?.gameObject ?? old as GameObject;
                if (oldGo != null && oldGo != ((now as Component)?.gameObject ?? now as GameObject) && ctx.placeholders.Remove(oldGo)) Object.DestroyImmediate(oldGo);
                return true;
            }
            var p = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p == null || !p.CanWrite) return false;
            p.SetValue(target, Convert(ctx, value, p.PropertyType));
            return true;
        }

        static GameObject EnsurePath(Context ctx, string path)
        {
            var parts = path.Split('/');
            var go = ctx.roots.FirstOrDefault(r => r.name == parts[0]);
            for (int i = 1; go != null && i < parts.Length; i++)
                go = Child(ctx, go, parts[i]);
            return go;
        }

        static FieldInfo FindField(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Inst | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        // "Root/child/…" among the objects being built (a prefab's own path may leave out its root).
        static GameObject FindPath(Context ctx, string path)
        {
            var parts = path.Split(new[] { '/' }, 2);
            foreach (var r in ctx.roots)
            {
                if (r.name == parts[0]) return parts.Length == 1 ? r : r.transform.Find(parts[1])?.gameObject;
                var t = r.transform.Find(path);
                if (t != null) return t.gameObject;
            }
            return null;
        }

        static object Convert(Context ctx, JsonElement v, Type t)
        {
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString().Replace("{server}", ServerUrl) : v.GetRawText();
            if (t.IsEnum) return Enum.Parse(t, v.GetString(), true);
            if (t.IsPrimitive || t == typeof(decimal))
                return System.Convert.ChangeType(v.ValueKind == JsonValueKind.String ? (object)v.GetString() : v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : v.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture);
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v.EnumerateArray().Select(e => Convert(ctx, e, et)).ToList();
                var arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                if (t.IsArray) return arr;
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in arr) list.Add(x);
                return list;
            }
            if (t == typeof(TextAsset)) return Resources.Load<TextAsset>(v.GetString());
            // a texture or material by name: a blank one of that name (a bundle's art, read by its names)
            if (typeof(Texture).IsAssignableFrom(t) || typeof(Material).IsAssignableFrom(t) || typeof(AudioClip).IsAssignableFrom(t) || typeof(Sprite).IsAssignableFrom(t)) return NewAsset(t, v.GetString());
            if (typeof(Object).IsAssignableFrom(t))
            {
                // else a prefab file (Resources/<path>.prefab.json), as a scene may reference a prefab
                var go = FindPath(ctx, v.GetString()) ?? GameObject.Find(v.GetString()) ?? LoadPrefab(v.GetString());
                if (go == null) throw new ArgumentException("no object " + v.GetString());
                if (t == typeof(GameObject)) return go;
                return go.GetComponent(t);
            }
            // EventDelegate: "Object/path:method" calls method on that object's script; "…:method(Arg/path)"
            // hands it that object as its one argument (a tween's handler told which object finished).
            if (t.Name == "EventDelegate" && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                string arg = null;
                int open = s.IndexOf('(', s.LastIndexOf(':') + 1);
                if (open > 0 && s.EndsWith(")")) { arg = s.Substring(open + 1, s.Length - open - 2); s = s.Substring(0, open); }
                int colon = s.LastIndexOf(':');
                var go = FindPath(ctx, s.Substring(0, colon)) ?? GameObject.Find(s.Substring(0, colon));
                string method = s.Substring(colon + 1);
                var mb = go?.GetComponents<MonoBehaviour>().FirstOrDefault(m => m.GetType().GetMethod(method, Inst) != null);
                if (mb == null) throw new ArgumentException("no script with " + s);
                var del = (EventDelegate)Activator.CreateInstance(t, mb, method);
                if (arg != null) del.parameters[0].obj = FindPath(ctx, arg) ?? GameObject.Find(arg) ?? throw new ArgumentException("no object " + arg);
                return del;
            }
            if (v.ValueKind == JsonValueKind.Object)
            {
                object o = Activator.CreateInstance(t, true);
                foreach (var p in v.EnumerateObject())
                {
                    var f = FindField(t, p.Name);
                    if (f != null) f.SetValue(o, Convert(ctx, p.Value, f.FieldType));
                }
                return o;
            }
            throw new ArgumentException("can't convert " + v.GetRawText() + " to " + t.Name);
        }
    }
}
