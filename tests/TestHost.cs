using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
        Application.sceneLoader = SceneLoader.Load;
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
}
