// Stand-in for the Unity engine (UnityEngine.WWW, WWWForm): headless, written from the scripts' calls.
// It makes REAL HTTP requests (HttpClient, 10 s timeout), synchronously in the constructor, but, as
// in Unity, reports done no earlier than the next frame; "file:" URLs are read from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public WWW(string url) : this(url, null, null) { }

        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }

        // A null postData makes a GET, anything else a POST.
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) ReadFile(url);
                else Send(url, postData, headers);
            }
            catch (Exception e)
            {
                error = e is TaskCanceledException ? "Request timed out" : e.InnerException?.Message ?? e.Message;
            }
            doneFrame = Time.frameCount + 1;
        }

        readonly int doneFrame;

        public string error { get; private set; }
        public bool isDone => Time.frameCount >= doneFrame;
        /// <summary>
        /// Jumps from 0 to 1 with no steps between, unlike Unity, which reports partial progress
        /// during a download.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public byte[] bytes { get; private set; } = new byte[0];
        public int bytesDownloaded => bytes.Length;
        public string text { get; private set; } = string.Empty;
        // Keys upper-cased, as Unity gives them; "STATUS" holds the status line.
        public Dictionary<string, string> responseHeaders { get; } = new Dictionary<string, string>();
        /// <summary>
        /// A blank placeholder every time, whatever the body holds; Unity decodes the downloaded
        /// image.
        /// </summary>
        public Texture2D texture => new Texture2D(Texture2D.PlaceholderSize, Texture2D.PlaceholderSize);
        // Bundles cannot be decoded headless.
        public AssetBundle assetBundle => null;

        public override bool keepWaiting => !isDone;

        public void Dispose() { }

        // The download is real; the bundle it holds cannot be opened, so the result is an error.
        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc = 0)
        {
            var www = new WWW(url);
            if (www.error == null) www.error = "The asset bundle at " + url + " cannot be loaded headless";
            return www;
        }

        void Send(string url, byte[] postData, Dictionary<string, string> headers)
        {
            using var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null)
            {
                request.Content = new ByteArrayContent(postData);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.Content == null) continue;
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = client.Send(request);
            using (var body = new MemoryStream())
            {
                response.Content.ReadAsStream().CopyTo(body);
                SetBody(body.ToArray(), response.Content.Headers.ContentType?.CharSet);
            }
            responseHeaders["STATUS"] = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
            foreach (var header in response.Headers.Concat(response.Content.Headers))
                responseHeaders[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
            if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
        }

        void ReadFile(string url)
        {
            string path = url.Substring("file:".Length);
            if (path.StartsWith("//")) path = path.Substring(2);
            if (!File.Exists(path)) { error = "Couldn't open file " + path; return; }
            SetBody(File.ReadAllBytes(path), null);
        }

        void SetBody(byte[] data, string charset)
        {
            bytes = data;
            Encoding encoding = Encoding.UTF8;
            try { if (!string.IsNullOrEmpty(charset)) encoding = Encoding.GetEncoding(charset.Trim('"')); } catch (ArgumentException) { }
            text = encoding.GetString(data).TrimStart('\uFEFF');
        }
    }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        // The fields form-urlencoded.
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));

        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
    }
}
