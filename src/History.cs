using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Obmeza;

// What was typed, newest first, in DataDir/history.json: the last 500 for the main window.
static class History
{
    public sealed class Entry
    {
        public DateTime At;
        public string Text = "", Raw = "", App = "", Group = "", Kind = "";
        public int Words;
        public double Seconds;
    }

    const int Keep = 500;
    static readonly object gate = new();
    static List<Entry>? list;
    static string FilePath => Path.Combine(Settings.DataDir, "history.json");

    static List<Entry> Current() => list ??= File.Exists(FilePath)
        ? JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new() : new();

    public static List<Entry> All() { lock (gate) return Current().ToList(); }

    public static void Add(Entry entry)
    {
        lock (gate)
        {
            var l = Current();
            l.Insert(0, entry);
            if (l.Count > Keep) l.RemoveRange(Keep, l.Count - Keep);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(l));
        }
    }

    // Words as Learner counts them.
    public static int CountWords(string text) => Learner.Tokens(text).Count;
}
