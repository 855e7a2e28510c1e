// Stand-in for the Unity engine (UnityEngine.SystemInfo, Screen, Handheld, AndroidJavaObject…):
// headless, written from the scripts' calls. The device is a desktop with a 1024x768 screen and
// no Java runtime: Java calls return their type's default.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class SystemInfo
    {
        static string _id;

        // Stable per machine: a hash of the machine id (or host name).
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (_id == null)
                {
                    string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                    _id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
                }
                return _id;
            }
        }

        public static string deviceModel => "Headless PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1024;
        public static int height { get; set; } = 768;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class Handheld
    {
        public static int vibrateCount;
        public static bool activityIndicatorShown;

        public static void Vibrate() => vibrateCount++;
        public static void StartActivityIndicator() => activityIndicatorShown = true;
        public static void StopActivityIndicator() => activityIndicatorShown = false;
    }

    public delegate void AndroidJavaRunnable();

    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) { }

        public void Call(string methodName, params object[] args) { }
        public T Call<T>(string methodName, params object[] args) => default;
        public T GetStatic<T>(string fieldName) => default;
        public IntPtr GetRawClass() => IntPtr.Zero;
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    public class AndroidJavaProxy
    {
        public AndroidJavaProxy(string javaInterface) { }
    }
}
