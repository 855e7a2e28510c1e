// Stand-in for the Facebook SDK (FB, FBResult, namespace Facebook): a sign-in service not rebuilt
// here, written from the scripts' calls. FB.Init calls back at once and sets IsInitialized; nobody
// is ever logged in; Login, API, AppRequest, Feed and GetDeepLink call back at once with an
// FBResult whose Error says the service is not available.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void InitDelegate();

public delegate void HideUnityDelegate(bool isUnityShown);

public delegate void FacebookDelegate(FBResult result);

public class FBResult
{
    public FBResult(string text, string error = null)
    {
        Text = text;
        Error = error;
    }

    public string Text { get; private set; }
    public string Error { get; private set; }
    public Texture2D Texture { get { return null; } }
}

public static class FB
{
    const string NotAvailable = "Facebook is not available here";

    public static bool IsInitialized { get; private set; }
    public static bool IsLoggedIn { get { return false; } }
    public static string UserId { get { return string.Empty; } }
    public static string AccessToken { get { return string.Empty; } }
    public static DateTime AccessTokenExpiresAt { get { return DateTime.MinValue; } }

    public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null, string authResponse = null)
    {
        IsInitialized = true;
        onInitComplete?.Invoke();
    }

    public static void Login(string scope = "", FacebookDelegate callback = null)
    {
        Fail(callback);
    }

    public static void Logout() { }

    public static void API(string query, Facebook.HttpMethod method, FacebookDelegate callback = null, Dictionary<string, string> formData = null)
    {
        Fail(callback);
    }

    public static void AppRequest(string message, string[] suggestedTo = null, List<object> filters = null, string[] excludeIds = null,
        int? maxRecipients = null, string data = "", string title = "", FacebookDelegate callback = null)
    {
        Fail(callback);
    }

    public static void AppRequest(string message, string actionType, string objectId, List<object> filters, string[] excludeIds,
        int? maxRecipients, string data, string title, FacebookDelegate callback)
    {
        Fail(callback);
    }

    public static void Feed(string toId = "", string link = "", string linkName = "", string linkCaption = "", string linkDescription = "",
        string picture = "", string mediaSource = "", string actionName = "", string actionLink = "", string reference = "",
        Dictionary<string, string[]> properties = null, FacebookDelegate callback = null)
    {
        Fail(callback);
    }

    public static void GetDeepLink(FacebookDelegate callback)
    {
        Fail(callback);
    }

    static void Fail(FacebookDelegate callback)
    {
        callback?.Invoke(new FBResult(string.Empty, NotAvailable));
    }

    // Base of the per-platform loaders; here nothing loads a platform SDK.
    public abstract class CompiledFacebookLoader : MonoBehaviour
    {
        protected abstract Facebook.IFacebook fb { get; }
    }
}

namespace Facebook
{
    public enum HttpMethod { GET, POST, DELETE }

    public interface IFacebook { }

    public enum IfNotExist { AddNew, ReturnNull }

    // The iOS SDK component: nothing behind it here.
    public class IOSFacebook : MonoBehaviour, IFacebook { }

    public static class FBComponentFactory
    {
        public const string gameObjectName = "UnityFacebookSDKPlugin";

        static GameObject facebookGameObject;

        // The component on the SDK's own object (kept across scenes), added when asked for and missing.
        public static T GetComponent<T>(IfNotExist ifNotExist = IfNotExist.AddNew) where T : MonoBehaviour
        {
            if (facebookGameObject == null)
            {
                facebookGameObject = new GameObject(gameObjectName);
                UnityEngine.Object.DontDestroyOnLoad(facebookGameObject);
            }
            T component = facebookGameObject.GetComponent<T>();
            if (component == null && ifNotExist == IfNotExist.AddNew)
                component = facebookGameObject.AddComponent<T>();
            return component;
        }
    }
}
