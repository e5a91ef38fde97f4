/*
 * Talks to a backend over HTTP. It signs the user in through a browser-based PKCE flow, keeps the
 * access token fresh, and sends audio, text, dictionary, feedback and account requests. Every call
 * is built by Request, which adds the api key, a bearer token and, for function paths, a region
 * header. SignInAsync and TokenAsync both store their results through SaveSession into Session,
 * and most other calls get their token from TokenAsync first, so they throw a sign_in
 * CloudException when nobody is signed in. LatestVersionAsync can change Region, which affects
 * later function calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obmeza
{
    /// <summary>
    /// The Obmeza cloud: sign-in, the edge function for transcription and cleanup, and the REST tables.
    /// </summary>
    internal static class Cloud
    {
        // OBMEZA_CLOUD points the program at another server, such as the cloud stand-in of a run here.
        public static readonly string Override = Environment.GetEnvironmentVariable("OBMEZA_CLOUD");
        /// <summary>
        /// Base is the prefix of every path that Request builds. When the environment variable is
        /// set, it also replaces the host used by the version check.
        /// </summary>
        public static readonly string Base = Override ?? "https://backend-project.example";
        /// <summary>
        /// Set by LatestVersionAsync when the version document carries a "region" field. Request
        /// sends it only on /functions/ paths and only when it is non-empty.
        /// </summary>
        public static string Region = "us-east-1"; // may be overridden by version.json
        private const string ApiKey = "YOUR_PUBLISHABLE_KEY";
        public static string PublicKey => ApiKey;

        /// <summary>
        /// One client is shared by every call. A request that runs past 90 seconds, including a
        /// large audio upload, is cancelled by HttpClient and is not mapped to a CloudException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>
        /// Code is a short tag that callers can switch on (sign_in, quota, too_long, server, auth,
        /// timeout), and Message is the text meant for the user.
        /// </summary>
        public class CloudException : Exception
        {
            public readonly string Code;
            public CloudException(string code, string message) : base(message) { Code = code; }
        }

        /// <summary>
        /// InfoAsync fills only the two usage numbers and leaves the strings null. TranscribeAsync
        /// fills all five fields.
        /// </summary>
        public class Result
        {
            public string Text, Raw, Group;
            public int UsedSeconds, LimitSeconds;
        }

        /// <summary>
        /// With no token, the api key doubles as the bearer, which is the anonymous form used
        /// during sign-in and by feedback sent without a session.
        /// </summary>
        private static HttpRequestMessage Request(HttpMethod method, string path, string token = null)
        {
            var r = new HttpRequestMessage(method, Base + path);
            // For example, "/functions/v1/transcribe" gets the x-region header, while
            // "/rest/v1/feedback" does not.
            if (path.StartsWith("/functions/") && !string.IsNullOrEmpty(Region))
                r.Headers.Add("x-region", Region);
            r.Headers.Add("apikey", ApiKey);
            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? ApiKey);
            return r;
        }

        // Google sign-in via the system browser. PKCE: back comes a short-lived code, which is then
        // traded for tokens together with the verifier. No client secret is involved.
        private static string B64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static async Task SignInAsync(CancellationToken cancel)
        {
            // 32 random bytes become a 43-character verifier once the base64 padding is trimmed.
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            var verifier = B64Url(random);
            string challenge;
            // The challenge is the base64url SHA-256 of the verifier's ASCII bytes. Only the
            // challenge goes into the URL, and the verifier stays in memory until the token
            // exchange.
            using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            // Random loopback port: no hardcoded port to collide with.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port. The listener is started before the browser
            // opens, so the redirect always finds something listening.
            listener.Start();
            try
            {
                var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                // The redirect address must match both this listener and the "/callback" prefix
                // that the loop checks below.
                var redirect = $"http://127.0.0.1:{port}/callback";
                var url = $"{Base}/auth/v1/authorize?provider=google" +
                          $"&redirect_to={Uri.EscapeDataString(redirect)}" +
                          $"&code_challenge={challenge}&code_challenge_method=s256";
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

                string code = null, error = null;
                // One three-minute deadline covers every connection, and each pass waits only for
                // whatever time remains.
                var deadline = DateTime.UtcNow.AddMinutes(3);
                while (code == null && error == null)
                {
                    var acceptTask = listener.AcceptTcpClientAsync();
                    // The remaining time is clamped to zero once it goes negative, because
                    // Task.Delay rejects negative spans. Cancelling the token also completes this
                    // wait, so a cancel surfaces as the timeout CloudException below.
                    var wait = Task.Delay(deadline - DateTime.UtcNow < TimeSpan.Zero
                        ? TimeSpan.Zero : deadline - DateTime.UtcNow, cancel);
                    if (await Task.WhenAny(acceptTask, wait) != acceptTask)
                        throw new CloudException("timeout", "Sign-in took too long. Please try again.");
                    // The accept has already completed here, so Result returns at once. Both using
                    // blocks close the socket at the end of each pass.
                    using (var client = acceptTask.Result)
                    using (var stream = client.GetStream())
                    {
                        var buf = new byte[8192];
                        // A single read of up to 8192 bytes is taken, and only its request line is
                        // used.
                        // A browser may open a spare connection that never sends. It is dropped after
                        // a few seconds, so the callback behind it in the backlog is still read.
                        var reading = stream.ReadAsync(buf, 0, buf.Length);
                        // On a silent connection, continue disposes it and goes back to accepting,
                        // while the overall deadline keeps running.
                        if (await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(5), cancel)) != reading) continue;
                        var read = reading.Result;
                        var request = Encoding.ASCII.GetString(buf, 0, read);
                        // A request line such as "GET /callback?code=abc HTTP/1.1" splits into
                        // three parts, and the second part is the path with its query.
                        var firstLine = request.Split('\n')[0].Split(' ');
                        // A request line with no target falls back to "/", which then gets a 404.
                        var pathAndQuery = firstLine.Length > 1 ? firstLine[1] : "/";

                        // The browser may also ask for /favicon.ico and the like. Answer those and
                        // keep listening for the callback.
                        if (!pathAndQuery.StartsWith("/callback"))
                        {
                            await Respond(stream, 404, "Not found");
                            continue;
                        }

                        // Everything after the first '?' is the query. With no '?', the empty
                        // string yields no pairs.
                        var query = pathAndQuery.Contains("?")
                            ? pathAndQuery.Substring(pathAndQuery.IndexOf('?') + 1) : "";
                        foreach (var pair in query.Split('&'))
                        {
                            // Splitting with a limit of 2 keeps any '=' inside the value, so
                            // "code=ab=c" gives "ab=c".
                            var kv = pair.Split(new[] { '=' }, 2);
                            if (kv.Length != 2) continue;
                            // Form-style queries encode a space as '+', so '+' is turned back into
                            // a space before unescaping. A literal plus arrives as %2B and
                            // survives.
                            var value = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                            if (kv[0] == "code") code = value;
                            // error_description always overwrites, while error fills in only when
                            // nothing is set yet, so the description wins in either order.
                            if (kv[0] == "error_description" || (kv[0] == "error" && error == null)) error = value;
                        }
                        // A callback with neither a code nor an error still ends the loop, and
                        // this message is shown to the user.
                        if (code == null && error == null) error = "No sign-in code was returned.";
                        // The tab gets a page either way. The error text is HTML-encoded before it
                        // goes into the markup.
                        await Respond(stream, 200, code != null
                            ? "<h2>Signed in to Obmeza</h2><p>You can close this tab and go back to what you were doing.</p>"
                            : "<h2>Sign-in didn't finish</h2><p>" + System.Net.WebUtility.HtmlEncode(error) + "</p>");
                    }
                }
                // The loop exits only once code or error is set, so reaching here without a code
                // means the browser reported a failure.
                if (code == null) throw new CloudException("auth", error);

                // The server can check the verifier against the challenge sent in the authorize
                // URL. That proves this process started the flow.
                var body = new JObject { ["auth_code"] = code, ["code_verifier"] = verifier };
                // No user token exists yet, so this call goes out with the api key as its bearer.
                var req = Request(HttpMethod.Post, "/auth/v1/token?grant_type=pkce");
                req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                var res = await Http.SendAsync(req, cancel);
                var json = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                    throw new CloudException("auth", $"Couldn't sign in ({(int)res.StatusCode}).");
                // The session is written only after a successful exchange, and SaveSession works
                // out the expiry and email.
                SaveSession(JObject.Parse(json));
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// Writes a minimal HTTP/1.1 response by hand. Connection: close tells the browser not to
        /// reuse the socket, which the caller's using block closes.
        /// </summary>
        private static async Task Respond(System.Net.Sockets.NetworkStream stream, int status, string html)
        {
            var body = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Obmeza</title>" +
                       "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#140C36;color:#fff;" +
                       "display:flex;align-items:center;justify-content:center;height:100vh;margin:0;text-align:center}" +
                       "p{color:#D9D2F5}</style></head><body><div>" + html + "</div></body></html>";
            var bytes = Encoding.UTF8.GetBytes(body);
            // Content-Length is the UTF-8 byte count of the body, not its character count, so the
            // browser reads exactly the page.
            var head = $"HTTP/1.1 {status} OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            var headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private static void SaveSession(JObject json)
        {
            // A missing expires_in counts as an hour. The stored expiry is 60 seconds early, so
            // 3600 becomes 3540 seconds from now and TokenAsync refreshes a minute before the
            // server would reject the token.
            var expiresIn = json.Value<int?>("expires_in") ?? 3600;
            Session.Save(new Session
            {
                Access = json.Value<string>("access_token"),
                Refresh = json.Value<string>("refresh_token"),
                ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn - 60),
                Email = json["user"]?.Value<string>("email") ?? Session.Current?.Email,
            });
        }

        /// <summary>
        /// A single slot, so only one TokenAsync runs its check-and-refresh at a time.
        /// </summary>
        private static readonly SemaphoreSlim TokenLock = new SemaphoreSlim(1, 1);

        /// <summary>Current access token, refreshing shortly before expiry. Throws if not signed in.</summary>
        public static async Task<string> TokenAsync()
        {
            // Refresh tokens rotate: two refreshes in flight trade the same token and the second one
            // fails, so only one caller refreshes at a time.
            await TokenLock.WaitAsync();
            try
            {
                // The session is read inside the lock. A caller that waited behind a refresh sees
                // the new session and returns its token without refreshing again.
                var s = Session.Current;
                // Without a refresh token there is no way to renew, so sign-in is required.
                if (s == null || s.Refresh == null)
                    throw new CloudException("sign_in", "Please sign in to Obmeza.");
                if (s.Access != null && DateTime.UtcNow < s.ExpiresUtc) return s.Access;

                var req = Request(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token");
                req.Content = new StringContent(new JObject { ["refresh_token"] = s.Refresh }.ToString(), Encoding.UTF8, "application/json");
                // No cancellation token is passed, so a refresh runs until it finishes or hits the
                // client timeout.
                var res = await Http.SendAsync(req);
                var json = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    // A 4xx status means the refresh token was rejected, so the session is dropped
                    // and the user must sign in again. A 5xx keeps the session, so a later call
                    // can retry, but both cases throw sign_in here.
                    if ((int)res.StatusCode >= 400 && (int)res.StatusCode < 500) Session.Clear();
                    throw new CloudException("sign_in", "Please sign in to Obmeza again.");
                }
                SaveSession(JObject.Parse(json));
                // Returns the token that SaveSession has just stored.
                return Session.Current.Access;
            }
            finally { TokenLock.Release(); }
        }

        public static async Task<Result> InfoAsync()
        {
            // Apart from 401, the status isn't checked here. Any other response has its body
            // parsed, and missing usage fields read as 0.
            var req = Request(HttpMethod.Post, "/functions/v1/transcribe?info=1", await TokenAsync());
            req.Content = new ByteArrayContent(Array.Empty<byte>());
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var res = await Http.SendAsync(req);
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new CloudException("sign_in", "Please sign in again.");
            var json = JObject.Parse(await res.Content.ReadAsStringAsync());
            return new Result { UsedSeconds = json.Value<int?>("used_seconds") ?? 0, LimitSeconds = json.Value<int?>("limit_seconds") ?? 0 };
        }

        /// <summary>Opens the edge connection before the first clip so it isn't a cold start.</summary>
        public static async Task WarmUpAsync()
        {
            try
            {
                // Any failure is swallowed here, including the one TokenAsync throws when nobody
                // is signed in, and the response is disposed unread.
                var req = Request(HttpMethod.Post, "/functions/v1/transcribe?ping=1", await TokenAsync());
                req.Content = new ByteArrayContent(Array.Empty<byte>());
                using (var res = await Http.SendAsync(req)) { }
            }
            catch { }
        }

        public static async Task<Result> TranscribeAsync(string audioPath, bool isWav, long durationMs, string app, string title = "")
        {
            var s = Settings.Current;
            var form = new MultipartFormDataContent();
            // An empty language setting falls back to "en-IN". The source tag tells the server
            // which audio format follows.
            form.Add(new StringContent(string.IsNullOrEmpty(s.Language) ? "en-IN" : s.Language), "language");
            form.Add(new StringContent(durationMs.ToString()), "duration_ms");
            form.Add(new StringContent(s.BestAccuracy ? "best" : "auto"), "accuracy");
            form.Add(new StringContent("1"), "cleanup");
            form.Add(new StringContent(isWav ? "windows-wav16" : "windows"), "source");
            if (!string.IsNullOrEmpty(app)) form.Add(new StringContent(app), "app");
            if (!string.IsNullOrEmpty(title))
                form.Add(new StringContent(title.Length > 200 ? title.Substring(0, 200) : title), "title");
            var vocab = Dictionary.Vocab();
            if (vocab.Length > 0) form.Add(new StringContent(vocab), "vocab");
            // The whole audio file is read into memory and sent as one part.
            var content = new ByteArrayContent(File.ReadAllBytes(audioPath));
            content.Headers.ContentType = new MediaTypeHeaderValue(isWav ? "audio/wav" : "audio/mp4");
            form.Add(content, "file", isWav ? "speech.wav" : "speech.m4a");

            // The token is fetched after the form is built. A sign_in failure here throws before
            // anything is uploaded.
            var req = Request(HttpMethod.Post, "/functions/v1/transcribe", await TokenAsync());
            req.Content = form;
            var res = await Http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            JObject json;
            // The body may not be JSON, such as an error page, so a parse failure gives an empty
            // object and the status checks still run.
            try { json = JObject.Parse(body); } catch { json = new JObject(); }
            // Known statuses map to their own codes first, so 402 becomes quota. Any other
            // failure, such as 500, falls through to the generic server error.
            switch ((int)res.StatusCode)
            {
                case 401: throw new CloudException("sign_in", "Please sign in to Obmeza again.");
                case 402: throw new CloudException("quota", "Your Obmeza minutes for this month are used up.");
                case 413: throw new CloudException("too_long", "That was too long. Try shorter bits (under 10 minutes).");
            }
            if (!res.IsSuccessStatusCode)
                throw new CloudException("server", $"Obmeza couldn't type that ({(int)res.StatusCode}). Try again.");
            // Fields missing from the reply come back as "" or 0, never null.
            return new Result
            {
                Text = json.Value<string>("text") ?? "",
                Raw = json.Value<string>("raw") ?? "",
                Group = json.Value<string>("group") ?? "",
                UsedSeconds = json.Value<int?>("used_seconds") ?? 0,
                LimitSeconds = json.Value<int?>("limit_seconds") ?? 0,
            };
        }

        /// <summary>Rewrites already-typed text through the transcription function.</summary>
        public static async Task<string> MagicAsync(string text, string kind, string instruction, string app)
        {
            // A null instruction or app is sent as an empty string. The presence of "magic" is
            // what separates this request from a transcription on the same endpoint.
            var body = new JObject { ["text"] = text, ["magic"] = kind, ["instruction"] = instruction ?? "", ["app"] = app ?? "" };
            var req = Request(HttpMethod.Post, "/functions/v1/transcribe", await TokenAsync());
            req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var res = await Http.SendAsync(req);
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new CloudException("sign_in", "Please sign in to Obmeza again.");
            if (!res.IsSuccessStatusCode)
                throw new CloudException("server", "Magic didn't work this time. Try again.");
            var json = JObject.Parse(await res.Content.ReadAsStringAsync());
            return json.Value<string>("text") ?? "";
        }

        /// <summary>
        /// Any non-success status returns null, and a success body is parsed as whatever JSON the
        /// server returned.
        /// </summary>
        public static async Task<JToken> RestGetAsync(string path)
        {
            var req = Request(HttpMethod.Get, path, await TokenAsync());
            var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return null;
            return JToken.Parse(await res.Content.ReadAsStringAsync());
        }

        // The dictionary syncs one blob per account, so a word added on any device appears on all of
        // them and survives a reinstall.
        public static async Task<string> PullDictionaryAsync()
        {
            var req = Request(HttpMethod.Get, "/rest/v1/user_dictionary?select=entries", await TokenAsync());
            var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return null;
            var rows = JArray.Parse(await res.Content.ReadAsStringAsync());
            // Returns the first row's entries as compact JSON. When there is no row, or the
            // entries are null, it returns null.
            return rows.Count > 0 && rows[0]["entries"] is JToken entries && entries.Type != JTokenType.Null
                ? entries.ToString(Formatting.None) : null;
        }

        public static async Task PushDictionaryAsync(string entriesJson)
        {
            // entriesJson must parse as a JSON array, or JArray.Parse throws before any request is
            // sent.
            var body = new JObject
            {
                ["entries"] = JArray.Parse(entriesJson),
                ["updated_at"] = DateTime.UtcNow.ToString("o"),
            };
            // The on_conflict column, together with resolution=merge-duplicates, asks the REST
            // layer to update the existing user row rather than add a second one. return=minimal
            // asks for no body back.
            var req = Request(HttpMethod.Post, "/rest/v1/user_dictionary?on_conflict=user_id", await TokenAsync());
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                throw new CloudException("server", $"Couldn't sync the dictionary ({(int)res.StatusCode}).");
        }

        // Feedback goes to the feedback table, tagged with the windows platform.
        public static async Task SendFeedbackAsync(string message, string version)
        {
            string token = null;
            // A token is tried only when a session exists. If it fails, token stays null and the
            // message goes out with the api key as its bearer.
            if (Session.SignedIn)
            {
                try { token = await TokenAsync(); }
                catch { }   // not a reason to lose a message someone spent time writing
            }
            var body = new JObject
            {
                ["message"] = message.Length > 4000 ? message.Substring(0, 4000) : message,
                ["platform"] = "windows",
                ["app_version"] = version,
                ["device"] = Environment.OSVersion.VersionString,
                ["email"] = Session.Current?.Email,
            };
            var req = Request(HttpMethod.Post, "/rest/v1/feedback", token);
            req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                throw new CloudException("server", $"Couldn't send ({(int)res.StatusCode}). Check your internet and try again.");
        }

        public static async Task DeleteAccountAsync()
        {
            // Local cleanup happens only after the server confirms the deletion. A failed call
            // leaves the session and the dictionary file in place.
            var req = Request(HttpMethod.Post, "/functions/v1/delete-account", await TokenAsync());
            req.Content = new ByteArrayContent(Array.Empty<byte>());
            var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                throw new CloudException("server", $"Couldn't delete the account ({(int)res.StatusCode}). Try again.");
            Session.Clear();
            // Failures to delete the local dictionary file are ignored, because the account is
            // already gone.
            try { File.Delete(Path.Combine(Settings.DataDir, "dictionary.json")); } catch { }
        }

        public static async Task<JObject> LatestVersionAsync()
        {
            // Cache bust, so a stale copy isn't served right after a publish.
            var res = await Http.GetAsync($"{Override ?? "https://updates.example"}/windows/version.json?t={DateTime.UtcNow.Ticks}");
            // No token is used here, and a failed request returns null without touching Region.
            if (!res.IsSuccessStatusCode) return null;
            var json = JObject.Parse(await res.Content.ReadAsStringAsync());
            // This changes Region for the rest of the process, so every later function call
            // carries the new x-region value.
            if (json["region"] != null) Region = (string)json["region"];
            return json;
        }
    }
}
