using System;
using System.IO;
using Newtonsoft.Json;

namespace Obmeza;

// The signed-in account's tokens, in DataDir/session.json, read once at start.
sealed class Session
{
    public string? Access, Refresh, Email;
    public DateTime ExpiresUtc;

    static string FilePath => Path.Combine(Settings.DataDir, "session.json");
    static Session? current = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Session>(File.ReadAllText(FilePath)) : null;

    public static Session? Current => current;
    // The refresh token is what keeps an account signed in; an access token alone expires.
    public static bool SignedIn => current?.Refresh != null;

    public static void Save(Session session)
    {
        current = session;
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(session, Formatting.Indented));
    }

    public static void Clear()
    {
        current = null;
        File.Delete(FilePath);
    }
}
