// Stand-in for the Unity engine (UnityEngine.Application, RuntimePlatform, NetworkReachability):
// headless, written from the scripts' calls. Loading a level is recorded here and carried out by
// ProcessPendingLevel at the end of the frame, which hands the name to the host's sceneLoader.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        static string _persistentDataPath, created;
        static string pendingLevel;
        static readonly List<string> levels = new List<string>();

        // Set by the host (player or tests): builds the named scene after the old one is unloaded.
        public static Action<string> sceneLoader;
        public static string lastOpenedURL;
        public static bool quitRequested;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isWebPlayer => false;

        public static string loadedLevelName { get; private set; } = string.Empty;
        // Index of the level in the order levels were first loaded.
        public static int loadedLevel { get; private set; }

        // A folder of the user's home, or $PERSISTENT_DATA_PATH; tests move it with SetPersistentDataPath.
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                    _persistentDataPath = !string.IsNullOrEmpty(env) ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "braintraining");
                }
                if (created != _persistentDataPath) { Directory.CreateDirectory(_persistentDataPath); created = _persistentDataPath; }
                return _persistentDataPath;
            }
        }

        public static void SetPersistentDataPath(string path) => _persistentDataPath = path;

        public static string temporaryCachePath
        {
            get { string path = Path.Combine(persistentDataPath, "cache"); Directory.CreateDirectory(path); return path; }
        }

        // The folder holding Resources.root, as Unity's Assets folder holds Resources.
        public static string dataPath => Path.GetDirectoryName(Resources.root);
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static void LoadLevel(string name) => pendingLevel = name;

        public static void LoadLevel(int index) => LoadLevel(index == loadedLevel ? loadedLevelName : levels[index]);

        // Called by the frame loop at the end of each frame.
        public static void ProcessPendingLevel()
        {
            if (pendingLevel == null) return;
            string name = pendingLevel;
            pendingLevel = null;
            Engine.UnloadScene();
            if (!levels.Contains(name)) levels.Add(name);
            loadedLevelName = name;
            loadedLevel = levels.IndexOf(name);
            sceneLoader?.Invoke(name);
        }

        public static void OpenURL(string url)
        {
            lastOpenedURL = url;
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void ExternalEval(string script) => Debug.Log("Application.ExternalEval: " + script);

        // Only recorded: the host decides whether to stop.
        public static void Quit()
        {
            quitRequested = true;
            Debug.Log("Application.Quit");
        }
    }
}
