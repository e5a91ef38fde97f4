// Stands in for Obmeza's servers: auth, the transcribe and delete-account functions, the live stream, REST tables, version.json.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Runs a small web app whose handlers share one lock, gate, over in-memory state: sign-in codes
// with their PKCE challenges, issued access and refresh tokens, tables of JSON rows, and the
// seconds used against the 6000-second limit. Authorize gives a code on a redirect, and token
// swaps a code plus verifier, or a refresh token, for a new pair. Most other routes need a current
// access token. Transcribe and the WebSocket stream charge seconds and answer with a sentence that
// gives the audio length and language, not recognised words. Delete-account drops every table but
// feedback, resets the usage and clears all issued tokens.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
const string Email = "you@example.com";
const int Limit = 6000;     // 100 free minutes
var gate = new object();
var codes = new Dictionary<string, string>();     // sign-in code → PKCE challenge
var access = new HashSet<string>();
var refresh = new HashSet<string>();
var tables = new Dictionary<string, List<JObject>>();
int used = 0;

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
bool Signed(HttpRequest r) { lock (gate) return access.Contains(Bearer(r)); }
// Date-like strings stay as sent.
Task<JObject> Body(HttpRequest r) => JObject.LoadAsync(new JsonTextReader(new StreamReader(r.Body)) { DateParseHandling = DateParseHandling.None });
string Str(object o) => JsonConvert.SerializeObject(o);
IResult Json(object o, int code = 200) => Results.Text(Str(o), "application/json", null, code);
string Sentence(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..] + (".!?".Contains(s[^1]) ? "" : ".");

// No recogniser here: the transcript says how much audio arrived and in which language.
JObject Heard(double seconds, string? lang, string? app)
{
    var raw = string.Create(CultureInfo.InvariantCulture, $"heard {seconds:0.0} seconds of {lang} speech");
    lock (gate) return new JObject { ["text"] = Sentence(raw), ["raw"] = raw, ["group"] = app ?? "", ["used_seconds"] = used, ["limit_seconds"] = Limit };
}

// Seconds of audio in a WAV: the data chunk's bytes over the byte rate (the data chunk comes last).
double WavSeconds(byte[] b)
{
    for (int i = 12; i + 8 <= b.Length; i += 8 + Math.Max(0, BitConverter.ToInt32(b, i + 4)))
        if (Encoding.ASCII.GetString(b, i, 4) == "data") return (b.Length - i - 8) / (double)BitConverter.ToInt32(b, 28);
    return 0;
}

string Magic(string text, string? kind, string? instruction)
{
    var sentences = Regex.Split(text.Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0).Select(Sentence);
    var polished = string.Join(" ", sentences);
    return kind switch
    {
        "polish" => polished,
        "bullets" => string.Join("\n", sentences.Select(s => "- " + s)),
        "custom" => $"{instruction}: {polished}",
        _ => $"{kind}: {polished}",
    };
}

// A browser opens authorize and the update check fetches version.json, both without the apikey.
app.Use(async (c, next) =>
{
    var p = c.Request.Path.Value ?? "";
    if (p != "/auth/v1/authorize" && !p.StartsWith("/windows/") && string.IsNullOrEmpty(c.Request.Headers["apikey"]))
        c.Response.StatusCode = 401;
    else await next();
});
app.UseWebSockets();

app.MapGet("/auth/v1/authorize", (string redirect_to, string code_challenge) =>
{
    var code = NewToken();
    lock (gate) codes[code] = code_challenge;
    return Results.Redirect(redirect_to + "?code=" + code);
});

app.MapPost("/auth/v1/token", async (HttpRequest r, string grant_type) =>
{
    var b = await Body(r);
    lock (gate)
    {
        if (grant_type == "pkce"
            ? !codes.Remove((string?)b["auth_code"] ?? "", out var challenge)
              || B64Url(SHA256.HashData(Encoding.ASCII.GetBytes((string?)b["code_verifier"] ?? ""))) != challenge
            : !refresh.Remove((string?)b["refresh_token"] ?? ""))
            return Json(new { error = "invalid_grant" }, 400);
        var pair = (a: NewToken(), r: NewToken());
        access.Add(pair.a);
        refresh.Add(pair.r);
        return Json(new { access_token = pair.a, refresh_token = pair.r, expires_in = 3600, token_type = "bearer", user = new { email = Email } });
    }
});

app.MapPost("/functions/v1/transcribe", async (HttpRequest r) =>
{
    if (!Signed(r)) return Results.StatusCode(401);
    if (r.Query.ContainsKey("info")) lock (gate) return Json(new { used_seconds = used, limit_seconds = Limit });
    if (r.Query.ContainsKey("ping")) return Results.Ok();
    if (!r.HasFormContentType)
    {
        var m = await Body(r);
        return Json(new { text = Magic((string?)m["text"] ?? "", (string?)m["magic"], (string?)m["instruction"]) });
    }
    var f = await r.ReadFormAsync();
    var ms = long.Parse(f["duration_ms"].ToString());
    if (ms > 600000) return Results.StatusCode(413);
    // The client's declared duration is charged.
    lock (gate)
        if (used >= Limit) return Results.StatusCode(402);
        else used += (int)Math.Ceiling(ms / 1000.0);
    using var audio = new MemoryStream();
    if (f.Files["file"] is { } file) await file.CopyToAsync(audio);
    return Json(Heard(WavSeconds(audio.ToArray()), f["language"], f["app"]));
});

// Live stream: 16 kHz mono 16-bit PCM in binary messages, then {"type":"stop"} or {"type":"cancel"}.
app.Map("/functions/v1/stream", async (HttpContext c) =>
{
    if (!Signed(c.Request)) { c.Response.StatusCode = 401; return; }
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    Task Say(JObject o) => ws.SendAsync(Encoding.UTF8.GetBytes(Str(o)), WebSocketMessageType.Text, true, default);
    try
    {
        bool spent;
        lock (gate) spent = used >= Limit;
        if (spent) await Say(new JObject { ["type"] = "error", ["message"] = "Your minutes for this month are used up." });
        long bytes = 0;
        var buf = new byte[65536];
        var text = "";
        while (!spent)
        {
            var m = await ws.ReceiveAsync(buf, default);
            if (m.MessageType == WebSocketMessageType.Close) break;
            if (m.MessageType == WebSocketMessageType.Binary) { bytes += m.Count; continue; }
            text += Encoding.UTF8.GetString(buf, 0, m.Count);
            if (!m.EndOfMessage) continue;
            var type = (string?)JObject.Parse(text)["type"];
            text = "";
            if (type == "stop")
            {
                lock (gate) used += (int)Math.Ceiling(bytes / 32000.0);
                var done = Heard(bytes / 32000.0, c.Request.Query["lang"], c.Request.Query["app"]);
                done["type"] = "done";
                await Say(done);
            }
            if (type is "stop" or "cancel") break;
        }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }
    catch (WebSocketException) { }     // the client aborts once it has its answer
});

app.MapGet("/rest/v1/{table}", (HttpRequest r, string table, string select) =>
{
    if (!Signed(r)) return Results.StatusCode(401);
    lock (gate)
        return Json(tables.GetValueOrDefault(table, []).Select(row => new JObject { [select] = row[select] }));
});

// One row per account, merged on upsert; feedback rows are inserted and printed for the team.
app.MapPost("/rest/v1/{table}", async (HttpRequest r, string table) =>
{
    var row = await Body(r);
    var feedback = table == "feedback";
    if (!Signed(r) && !(feedback && Bearer(r) == r.Headers["apikey"])) return Results.StatusCode(401);
    lock (gate)
    {
        if (!tables.TryGetValue(table, out var rows)) tables[table] = rows = new();
        if (feedback || rows.Count == 0) rows.Add(row);
        else foreach (var (k, v) in row) rows[0][k] = v;
    }
    if (feedback) Console.WriteLine("feedback: " + Str(row));
    return Results.StatusCode(201);
});

app.MapPost("/functions/v1/delete-account", (HttpRequest r) =>
{
    if (!Signed(r)) return Results.StatusCode(401);
    lock (gate)
    {
        foreach (var t in tables.Keys.Where(t => t != "feedback").ToList()) tables.Remove(t);
        used = 0;
        access.Clear();
        refresh.Clear();
    }
    return Results.Ok();
});

app.MapGet("/windows/version.json", (HttpRequest r) =>
    Json(new { version = app.Configuration["latest"] ?? "1.0.0", url = $"{r.Scheme}://{r.Host}/download" }));

app.Run();
