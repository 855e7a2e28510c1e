// Stand-in for the Unity engine (UnityEngine.Resources, TextAsset, AssetBundle, Caching): headless,
// written from the scripts' calls. Text assets are files under Resources.root, prefabs are built from
// <path>.prefab.json there (Wiring); anything else (art, sound, other prefabs) is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] TextExtensions = { ".xml", ".txt", ".csv", ".json", ".bytes" };
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string _root = Path.Combine(AppContext.BaseDirectory, "Resources");

        // Folder standing in for the project's Resources folders; setting it forgets loaded assets.
        public static string root
        {
            get => _root;
            set { _root = value.TrimEnd('/', '\\'); cache.Clear(); }
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (cache.TryGetValue(key, out var cached) && cached != null) return cached;
            Object asset = LoadText(path);
            // A missing text asset gets a placeholder here, or a prefab built by Wiring. Unity's
            // Resources.Load gives null when nothing is found at the path.
            if (asset == null || !type.IsInstanceOfType(asset)) asset = Placeholder(path, type);
            if (asset != null) cache[key] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        // Everything in the folder at path (and its subfolders), or every asset named path.
        public static Object[] LoadAll(string path, Type type)
        {
            string full = Path.Combine(root, path);
            var files = new List<string>();
            if (Directory.Exists(full))
                files.AddRange(Directory.GetFiles(full, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal));
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(path);
            if (name.Length > 0 && Directory.Exists(dir))
                files.AddRange(Directory.GetFiles(dir, name + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == name).OrderBy(f => f, StringComparer.Ordinal));
            var result = new List<Object>();
            foreach (string file in files)
            {
                if (!TextExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                var asset = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
                if (type.IsInstanceOfType(asset)) result.Add(asset);
            }
            return result.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var key in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList())
                cache.Remove(key);
        }

        static TextAsset LoadText(string path)
        {
            foreach (string ext in TextExtensions)
            {
                string file = Path.Combine(root, path + ext);
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }
            return null;
        }

        static Object Placeholder(string path, Type type)
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            Object asset = null;
            if (type == typeof(GameObject) || type == typeof(Object)) asset = Wiring.LoadPrefab(path) ?? GameObject.CreatePrefab(name);
            else if (type.IsAssignableFrom(typeof(Texture2D))) asset = new Texture2D(Texture2D.PlaceholderSize, Texture2D.PlaceholderSize);
            else if (type == typeof(Sprite)) asset = new Sprite();
            else if (type == typeof(AudioClip)) asset = new AudioClip();
            else if (type == typeof(Material)) asset = new Material();
            if (asset != null && type != typeof(GameObject) && type != typeof(Object)) asset.name = name;
            return asset;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        string _text;

        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { _text = text ?? string.Empty; _bytes = Encoding.UTF8.GetBytes(_text); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        // The file's text as UTF-8, without a byte order mark.
        public string text => _text ??= new UTF8Encoding(false).GetString(_bytes).TrimStart('\uFEFF');
        public byte[] bytes => _bytes;

        public override string ToString() => text;
    }

    // Bundles downloaded by the scripts cannot be decoded headless, so none is ever handed out.
    public class AssetBundle : Object
    {
        public Object mainAsset => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class Caching
    {
        public static bool ready => true;
        /// <summary>
        /// Always false in this stub, so no bundle ever counts as cached; Unity answers from its
        /// real cache.
        /// </summary>
        public static bool IsVersionCached(string url, int version) => false;
    }
}
