// Stand-in for the game's server, not rebuilt: answers the scripts' requests from what it was sent.
// Start: dotnet run --project stubs/Server -- --port 8085 [--data FILE]   (binds http://127.0.0.1:PORT/ only)
//
// Paths it serves (scene settings: _serverURL = "http://127.0.0.1:8085/", the fields below are appended to it):
//   login.php                          LoginManager._loginURL            email sign-in (E1) and Facebook sign-in (E2)
//   create-account.php                 LoginManager._createAccountURL    (E3)
//   recover-password.php               LoginManager._recoverPasswordURL  (E4)
//   news.php?jsonp=news                MenuUserDataTracker._newsFeedURL  (E5; challenge results posted with games-post)
//   strings.php?jsonp=strings          MenuUserDataTracker._stringTableURL (E7)
//   welcome.php?jsonp=welcome          MenuUserDataTracker._welcomeUserURL (E8)
//   sign-out.php?jsonp=signout         MenuUserDataTracker._signOutURL   (E9)
//   games-post.php?jsonp=finish|start  fixed in GameSession (E6, E10)
//   userdata-post.php?jsonp=skip       fixed in DailyTraining (E11)
//   products.php?jsonp=products        SubscriptionPage._getProductsListUrl (E12)
//   purchase.php?jsonp=purchase        SubscriptionPage._purchaseProductUrl (E13)
//   questionnaire-post.php?jsonp=questionnaire  Questionnaire._questionnaireSubmitURL, LoginManager._questionnaireSubmitURL (E14)
//   demographics.php?jsonp=questions   DemographicsPanel._fetchQuestionsUrl (E15)
//   demographics-post.php?jsonp=submit DemographicsPanel._submitUrl       (E16)
//   inspector.php?jsonp=inspect        FacebookAccountLinker._inspectorURL, FriendInspector._inspectorURL (E17, E18)
// Users are found by the sessionId query parameter, else the devicetoken form field, else the deviceid field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Start must run first: it reads games.json, products.json and strings.csv from the program's
/// directory, hashes the games list and the strings, and reloads the saved State when the data file
/// exists. One background thread then takes each request in turn and handles it under a lock.
/// Handle parses the form body, finds the user, and picks a reply by path. Replies are built from
/// Account records, which hold a GameRec with its ScoreRec list for each game and the NewsRec list.
/// After any request with a body, the whole State is written back to the data file as JSON.
/// </summary>
class ScoreRec { public int Score, Level, Recommended; public long End; }

class GameRec
{
    public int Xp, Lvl, PlayCount, TG, SkipCount, ConsecutiveSkips;
    public List<ScoreRec> Scores = new List<ScoreRec>();
}

// A challenge result posted with a game result (challenge_* fields), shown in the poster's news feed.
class NewsRec { public string Game, FriendId; public int Xp; public long Created; }

class Account
{
    public string Email, Password, Name, Surname, Gender, Education, Occupation, FirstLanguage;
    public long BirthSec, Created;
    public bool HasDemographics;
    public Dictionary<string, List<int>> Answers;   // questionnaire answers per domain, null until sent
    public Dictionary<string, GameRec> Games = new Dictionary<string, GameRec>();
    public List<NewsRec> News = new List<NewsRec>();
}

class State
{
    public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
    public Dictionary<string, string> Sessions = new Dictionary<string, string>();     // sessionId -> email
    public Dictionary<string, string> DeviceTokens = new Dictionary<string, string>(); // device token -> email
    public Dictionary<string, string> Devices = new Dictionary<string, string>();      // deviceid -> last email signed in there
}

public static class ServerStandIn
{
    static readonly string[] Domains = { "memory", "attention", "awareness", "language", "problem_solving", "executive_functions" };
    static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { IncludeFields = true };
    static State state = new State();
    static string dataFile;
    static JsonArray games, products;
    static string gamesHash, stringsCsv, stringsMd5;

    static int Main(string[] args)
    {
        int port = 8085;
        string data = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--data") data = args[i + 1];
        }
        Start(port, data).Join();
        return 0;
    }

    /// <summary>Loads the data files and serves on 127.0.0.1:port from a background thread (tests start it this way).</summary>
    public static System.Threading.Thread Start(int port, string data = null)
    {
        dataFile = data;
        state = new State();
        string dir = AppContext.BaseDirectory;
        byte[] gamesBytes = File.ReadAllBytes(Path.Combine(dir, "games.json"));
        games = JsonNode.Parse(gamesBytes).AsArray();
        gamesHash = Md5(gamesBytes);
        products = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "products.json"))).AsArray();
        stringsCsv = File.ReadAllText(Path.Combine(dir, "strings.csv"));
        stringsMd5 = Md5(Encoding.UTF8.GetBytes(stringsCsv));
        if (dataFile != null && File.Exists(dataFile))
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(dataFile), JsonOpts);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"server stand-in listening on http://127.0.0.1:{port}/ ({games.Count} games)");
        var thread = new System.Threading.Thread(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                try { lock (listener) Handle(ctx); }
                catch (Exception e)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> 500 {e.Message}");
                    try { Reply(ctx, 500, new JsonObject { ["error"] = "server_error" }); } catch { }
                }
            }
        }) { IsBackground = true };
        thread.Start();
        return thread;
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var form = new Dictionary<string, List<string>>();
        if (req.HasEntityBody)
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) form = ParseForm(r.ReadToEnd());
        string path = req.Url.AbsolutePath.Trim('/');
        string jsonp = req.QueryString["jsonp"];
        Account acct = FindUser(req.QueryString["sessionId"], F(form, "devicetoken"), F(form, "deviceid"));

        var (status, reply) = path switch
        {
            "login.php" => form.ContainsKey("fb_username") ? (200, FacebookLogin()) : Login(form),
            "create-account.php" => CreateAccount(form),
            "recover-password.php" => RecoverPassword(form),
            "news.php" => acct == null ? NotSignedIn() : (200, WithSession(new JsonObject { ["news_items"] = NewsItems(acct) }, req.QueryString["sessionId"])),
            "strings.php" => (200, new JsonObject { ["md5"] = stringsMd5, ["mobile"] = stringsCsv }),
            "welcome.php" => acct == null ? NotSignedIn() : (200, Welcome(acct, form, req.QueryString["sessionId"])),
            "sign-out.php" => SignOut(req.QueryString["sessionId"], F(form, "devicetoken"), F(form, "deviceid")),
            "games-post.php" when jsonp == "start" => (200, new JsonObject { ["_id"] = NewId() }),
            "games-post.php" => acct == null ? (200, new JsonObject { ["error"] = "not_signed_in" }) : (200, GamePost(acct, form)),
            "userdata-post.php" => acct == null ? (200, new JsonObject { ["error"] = "not_signed_in" }) : (200, Skip(acct, F(form, "title_internal"))),
            "products.php" => (200, new JsonObject { ["products"] = products.DeepClone() }),
            // No receipt is ever valid here: no subscription is granted.
            "purchase.php" => (200, new JsonObject { ["error"] = "MainMenu_Subscription_Error_ReceiptNotVerified" }),
            "questionnaire-post.php" => acct == null ? NotSignedIn() : (200, Questionnaire(acct, form)),
            "demographics.php" => (200, DemographicQuestions()),
            "demographics-post.php" => acct == null ? NotSignedIn() : (200, Demographics(acct, form)),
            "inspector.php" => (200, new JsonObject { ["error"] = new JsonObject { ["user_not_found"] = 1 } }),
            _ => (404, new JsonObject { ["error"] = "not_found" }),
        };
        Reply(ctx, status, reply);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} user={acct?.Email ?? "-"} -> {status}");
        if (dataFile != null && req.HasEntityBody)
            File.WriteAllText(dataFile, JsonSerializer.Serialize(state, JsonOpts));
    }

    // --- sign-in, accounts -------------------------------------------------------------------

    static (int, JsonNode) Login(Dictionary<string, List<string>> form)
    {
        string email = (F(form, "email") ?? "").Trim().ToLowerInvariant();
        if (!state.Accounts.TryGetValue(email, out var a))
            return (200, new JsonObject { ["error"] = new JsonObject { ["email"] = "No account uses this email." } });
        if (a.Password != F(form, "password"))
            return (200, new JsonObject { ["error"] = new JsonObject { ["password"] = "Wrong password." } });
        return (200, SignIn(a, F(form, "deviceid")));
    }

    // Facebook is never logged in here, so a Facebook sign-in always fails.
    static JsonNode FacebookLogin() =>
        new JsonObject { ["errors"] = new JsonObject { ["email"] = "Facebook sign-in is not available." } };

    static (int, JsonNode) CreateAccount(Dictionary<string, List<string>> form)
    {
        string email = (F(form, "email") ?? "").Trim().ToLowerInvariant();
        string password = F(form, "password") ?? "";
        string name = (F(form, "mc_name") ?? "").Trim();
        var errors = new JsonObject();
        int at = email.IndexOf('@');
        if (at < 1 || email.IndexOf('.', at) < 0 || email.Contains(' '))
            errors["email"] = "Please enter a valid email address.";
        else if (state.Accounts.ContainsKey(email))
            errors["email"] = "An account with this email already exists.";
        if (password.Length < 6)
            errors["password"] = "Passwords need at least 6 characters.";
        if (name.Length == 0)
            errors["mc_name"] = "Please enter your first name.";
        DateTime birth = default;
        if (!int.TryParse(F(form, "birth_date_y"), out int y) || !int.TryParse(F(form, "birth_date_m"), out int m)
            || !int.TryParse(F(form, "birth_date_d"), out int d) || y < 1900 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m))
            errors["birth_date"] = "Please enter your birth date.";
        else
            birth = new DateTime(y, m, d, 0, 0, 0, DateTimeKind.Utc);
        if (errors.Count > 0)
            return (200, new JsonObject { ["errors"] = errors });

        var a = new Account
        {
            Email = email, Password = password, Name = name, Surname = (F(form, "surname") ?? "").Trim(),
            BirthSec = new DateTimeOffset(birth).ToUnixTimeSeconds(), Created = Now(),
        };
        state.Accounts[email] = a;
        return (200, SignIn(a, F(form, "deviceid")));
    }

    // A fresh session id and device token on every sign-in.
    static JsonNode SignIn(Account a, string deviceId)
    {
        string session = NewId(), token = NewId();
        state.Sessions[session] = a.Email;
        state.DeviceTokens[token] = a.Email;
        if (!string.IsNullOrEmpty(deviceId)) state.Devices[deviceId] = a.Email;
        var o = AccountJson(a);
        o["sessionId"] = session;
        o["device_token"] = token;
        o["has_questionnaire"] = a.Answers != null || a.Games.Values.Any(g => g.PlayCount > 0);
        o["has_demographics"] = a.HasDemographics;
        return o;
    }

    static JsonObject AccountJson(Account a) => new JsonObject
    {
        ["username"] = a.Email, ["email"] = a.Email, ["name"] = a.Name, ["surname"] = a.Surname,
        ["subscribed_until"] = "", ["time_left_in_subscription"] = 0, ["time_left_in_preview"] = 0,
        ["created"] = new JsonObject { ["sec"] = a.Created },
    };

    static (int, JsonNode) RecoverPassword(Dictionary<string, List<string>> form)
    {
        string email = (F(form, "email") ?? "").Trim().ToLowerInvariant();
        if (!state.Accounts.ContainsKey(email))
            return (200, new JsonObject { ["error"] = new JsonObject { ["email"] = "No account uses this email." } });
        return (200, new JsonObject { ["success"] = 1 });   // nothing is mailed from here
    }

    static (int, JsonNode) SignOut(string session, string token, string deviceId)
    {
        string email = null;
        if (session != null && state.Sessions.Remove(session, out var e1)) email = e1;
        if (token != null && state.DeviceTokens.Remove(token, out var e2)) email ??= e2;
        if (deviceId != null && email != null && state.Devices.TryGetValue(deviceId, out var e3) && e3 == email)
            state.Devices.Remove(deviceId);
        return (200, new JsonObject { ["success"] = email != null ? 1 : 0 });
    }

    static Account FindUser(string session, string token, string deviceId)
    {
        string email = null;
        if (!string.IsNullOrEmpty(session)) state.Sessions.TryGetValue(session, out email);
        if (email == null && !string.IsNullOrEmpty(token)) state.DeviceTokens.TryGetValue(token, out email);
        if (email == null && !string.IsNullOrEmpty(deviceId)) state.Devices.TryGetValue(deviceId, out email);
        return email != null && state.Accounts.TryGetValue(email, out var a) ? a : null;
    }

    // The welcome reply goes silent in the scripts when `user` is missing, so an unknown session
    // answers with an HTTP error: the scripts then show their Logout/Retry dialog.
    static (int, JsonNode) NotSignedIn() => (401, new JsonObject { ["error"] = "not_signed_in" });

    // --- welcome -----------------------------------------------------------------------------

    static JsonNode Welcome(Account a, Dictionary<string, List<string>> form, string session)
    {
        var user = AccountJson(a);
        var domainXp = new JsonObject();
        foreach (var d in Domains) domainXp[d] = 0;
        foreach (var (name, g) in a.Games)
        {
            string d = PrimaryDomain(name);
            if (d != null) domainXp[d] = domainXp[d].GetValue<int>() + g.Xp;
        }
        user["domain_game_scores"] = domainXp;

        var root = WithSession(new JsonObject
        {
            ["user"] = user,
            ["mobile_recommended_games"] = new JsonArray(),
            ["game_meta_data_hash"] = gamesHash,
            // The client keeps its cached list when it already holds this version.
            ["game_meta_data"] = F(form, "meta") == gamesHash ? new JsonArray() : games.DeepClone(),
        }, session);

        var userData = new JsonArray();
        foreach (var (name, g) in a.Games)
        {
            var scores = new JsonArray();
            foreach (var s in g.Scores)
                scores.Add(new JsonObject { ["score"] = s.Score, ["level"] = s.Level, ["recommended"] = s.Recommended, ["end_time"] = new JsonObject { ["sec"] = s.End } });
            userData.Add(new JsonObject
            {
                ["internal_name"] = name,
                ["level"] = new JsonObject { ["xp"] = g.Xp, ["lvl"] = g.Lvl },
                ["scores"] = scores,
                ["stats"] = Stats(g),
                ["locked"] = 1,   // nobody subscribes here; the scripts decide which games are free
            });
        }
        root["game_user_data"] = userData;

        if (a.Answers != null)
        {
            JsonObject p = new JsonObject(), q = new JsonObject(), s2 = new JsonObject();
            foreach (var d in Domains)
            {
                var ans = a.Answers.TryGetValue(d, out var l) ? l : new List<int>();
                double mean = ans.Count > 0 ? ans.Average() : 0;
                p[d] = Math.Round(mean / 5.0, 2);   // answers are 1, 3 or 5
                q[d] = Math.Round(mean, 2);
                s2[d] = new JsonArray(ans.Select(x => (JsonNode)x).ToArray());
            }
            var qd = new JsonObject
            {
                ["pscores"] = p, ["qscores"] = q, ["s2_scores"] = s2,
                ["birth_date"] = new JsonObject { ["sec"] = a.BirthSec },
                ["demographics_done"] = a.HasDemographics,
            };
            if (a.Gender != null) qd["gender"] = a.Gender;
            if (a.Education != null) qd["education"] = a.Education;
            if (a.Occupation != null) qd["occupation"] = a.Occupation;
            if (a.FirstLanguage != null) qd["first_language"] = a.FirstLanguage;
            root["questionnaire_data"] = qd;
        }
        return root;
    }

    // The scripts store a returned sessionId, so it is only echoed when one was sent.
    static JsonObject WithSession(JsonObject o, string session)
    {
        if (!string.IsNullOrEmpty(session)) o["sessionId"] = session;
        return o;
    }

    static JsonObject Stats(GameRec g) => new JsonObject
    {
        ["play_count"] = g.PlayCount, ["T_g"] = g.TG, ["skip_count"] = g.SkipCount, ["consecutive_skips"] = g.ConsecutiveSkips,
    };

    static string PrimaryDomain(string game) =>
        games.FirstOrDefault(g => (string)g["internal_name"] == game)?["primary_domain"]?.GetValue<string>();

    // --- game results, skips -----------------------------------------------------------------

    static JsonNode GamePost(Account a, Dictionary<string, List<string>> form)
    {
        string name = F(form, "gameName");
        if (string.IsNullOrEmpty(name) || PrimaryDomain(name) == null)
            return new JsonObject { ["error"] = "unknown_game" };
        int.TryParse(F(form, "score"), out int score);
        int.TryParse(F(form, "level"), out int level);
        bool recommended = F(form, "recommended") == "1";
        var g = Game(a, name);
        g.Scores.Add(new ScoreRec { Score = score, Level = level, Recommended = recommended ? 1 : 0, End = Now() });
        g.PlayCount++;
        g.ConsecutiveSkips = 0;
        g.Xp += Math.Max(10, score / 10);
        // lvl is read back as the game's difficulty level, so it is the level the game reached.
        g.Lvl = Math.Max(0, level);
        if (!string.IsNullOrEmpty(F(form, "challenge_friend_id")))
        {
            int.TryParse(F(form, "challenge_result_xp"), out int resultXp);
            a.News.Add(new NewsRec { Game = name, FriendId = F(form, "challenge_friend_id"), Xp = resultXp, Created = Now() });
        }
        if (recommended)
        {
            foreach (var (other, og) in a.Games) if (other != name) og.TG++;
            g.TG = 0;
        }
        return new JsonObject { ["game"] = new JsonObject { ["progress"] = new JsonObject { ["xp"] = g.Xp, ["lvl"] = g.Lvl } } };
    }

    static JsonNode Skip(Account a, string name)
    {
        if (string.IsNullOrEmpty(name) || PrimaryDomain(name) == null)
            return new JsonObject { ["error"] = "unknown_game" };
        var g = Game(a, name);
        g.SkipCount++;
        g.ConsecutiveSkips++;
        var o = Stats(g);
        o["title_internal"] = name;
        return o;
    }

    // Challenge results as news items (E5): the token names a challenge result, params carry game and xp.
    static JsonArray NewsItems(Account a) => new JsonArray(a.News.Select(n => (JsonNode)new JsonObject
    {
        ["text"] = new JsonObject
        {
            ["string"] = "feed_item_challenge_result", ["default"] = "%xp% XP from a challenge in %game%",
            ["params"] = new JsonObject { ["game"] = n.Game, ["xp"] = n.Xp.ToString() }, ["friend_id"] = n.FriendId,
        },
        ["users_name"] = a.Name, ["created"] = new JsonObject { ["sec"] = n.Created },
    }).ToArray());

    static GameRec Game(Account a, string name)
    {
        if (!a.Games.TryGetValue(name, out var g)) a.Games[name] = g = new GameRec();
        return g;
    }

    // --- questionnaire, demographics ---------------------------------------------------------

    static JsonNode Questionnaire(Account a, Dictionary<string, List<string>> form)
    {
        a.Answers = new Dictionary<string, List<int>>();
        foreach (var d in Domains)
            a.Answers[d] = (form.TryGetValue(d + "_s2[]", out var vals) ? vals : new List<string>())
                .Select(v => int.TryParse(v, out int n) ? n : 0).ToList();
        return new JsonObject { ["success"] = 1 };
    }

    static JsonNode DemographicQuestions()
    {
        string[] education = { "none", "primary", "secondary", "higher_tier_0", "higher_tier_1", "higher_tier_2", "higher_tier_3", "higher_tier_4", "other" };
        string[] occupation = { "arts", "technical", "education", "engineering", "government", "journalism", "marketing", "medical",
            "retail", "science", "student", "transportation", "retired", "unemployed", "other" };
        var e = new JsonObject(); foreach (var k in education) e[k] = k;
        var o = new JsonObject(); foreach (var k in occupation) o[k] = k;
        return new JsonObject { ["education"] = e, ["occupation"] = o };
    }

    static JsonNode Demographics(Account a, Dictionary<string, List<string>> form)
    {
        a.Gender = F(form, "gender") ?? a.Gender;
        a.Education = F(form, "education") ?? a.Education;
        a.Occupation = F(form, "occupation") ?? a.Occupation;
        a.FirstLanguage = F(form, "first_language") ?? a.FirstLanguage;
        a.HasDemographics = true;
        return new JsonObject { ["success"] = 1 };
    }

    // --- plumbing ----------------------------------------------------------------------------

    static void Reply(HttpListenerContext ctx, int status, JsonNode body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    static Dictionary<string, List<string>> ParseForm(string body)
    {
        var form = new Dictionary<string, List<string>>();
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string k = Unescape(eq < 0 ? pair : pair.Substring(0, eq)), v = eq < 0 ? "" : Unescape(pair.Substring(eq + 1));
            if (!form.TryGetValue(k, out var list)) form[k] = list = new List<string>();
            list.Add(v);
        }
        return form;
    }

    static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    static string F(Dictionary<string, List<string>> form, string key) => form.TryGetValue(key, out var l) && l.Count > 0 ? l[0] : null;
    static string NewId() => Guid.NewGuid().ToString("N");
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
}
