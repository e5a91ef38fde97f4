using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Obmeza;

// The user's own words, in DataDir/dictionary.json, kept in step with the account as one JSON array.
static class Dictionary
{
    public sealed class Entry
    {
        [JsonProperty("word")] public string Word = "";
        [JsonProperty("heard_as")] public List<string> HeardAs = new();
    }

    static readonly object gate = new();
    // Never changed in place: each change swaps in a new list, so Fix and Vocab on other threads read a whole one.
    static List<Entry>? list;
    static Task pushing = Task.CompletedTask;
    static string FilePath => Path.Combine(Settings.DataDir, "dictionary.json");

    static List<Entry> Current()
    {
        lock (gate)
            return list ??= File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new() : new();
    }

    public static List<Entry> All() => Current().ToList();

    // Replaces the entry named `replacing` (or one already named `word`), else adds one.
    public static void Put(string word, IEnumerable<string> heardAs, string? replacing) => Change(l =>
    {
        var e = new Entry { Word = word.Trim(), HeardAs = heardAs.Select(h => h.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
        int i = l.FindIndex(x => x.Word.Equals(replacing ?? word, StringComparison.OrdinalIgnoreCase));
        if (i < 0) l.Add(e); else l[i] = e;
    });

    public static void Remove(string word) => Change(l => l.RemoveAll(x => x.Word.Equals(word, StringComparison.OrdinalIgnoreCase)));

    static void Change(Action<List<Entry>> edit)
    {
        lock (gate)
        {
            var l = Current().ToList();
            edit(l);
            list = l;
            var json = JsonConvert.SerializeObject(l);
            File.WriteAllText(FilePath, json);
            // Pushes run one after another, so the account ends with the latest list.
            if (Session.SignedIn) pushing = pushing.ContinueWith(_ => Cloud.PushDictionaryAsync(json)).Unwrap();
        }
    }

    // Each heard-as phrase, as whole words in any case, becomes its word. One pass, longest phrase first, so a
    // fixed word is never fixed again.
    public static string Fix(string text)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in Current()) foreach (var h in e.HeardAs.Where(h => h.Length > 0)) map[h] = e.Word;
        if (map.Count == 0 || string.IsNullOrEmpty(text)) return text;
        var any = string.Join("|", map.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
        return Regex.Replace(text, @"(?<![\p{L}\p{N}])(?:" + any + @")(?![\p{L}\p{N}])", m => map[m.Value],
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static string Vocab() => string.Join(", ", Current().Select(e => e.Word));

    // The account's list wins; an account without one gets this device's words.
    public static async Task SyncFromAccountAsync()
    {
        var json = await Cloud.PullDictionaryAsync();
        if (json != null)
        {
            var remote = JsonConvert.DeserializeObject<List<Entry>>(json) ?? new();
            lock (gate) { list = remote; File.WriteAllText(FilePath, JsonConvert.SerializeObject(remote)); }
        }
        else if (Current().Count > 0)
            await Cloud.PushDictionaryAsync(JsonConvert.SerializeObject(Current()));
    }

    public static void ForgetCache() { lock (gate) list = null; }
}
