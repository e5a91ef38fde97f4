using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Obmeza;

// The user's choices, in DataDir/settings.json. Fields missing from the file keep these defaults.
sealed class Settings
{
    public bool WelcomeShown;
    public string Language = "en-IN";
    public bool BestAccuracy;
    public bool LearnCorrections = true;
    public bool Sounds = true;
    public DateTime LastUpdateCheck;
    public bool StartWithWindows;
    public bool MagicShortcuts = true;
    public bool TypedSnippets = true;
    public List<string>? TalkShortcut;     // null: the default shortcut

    public static readonly string DataDir = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obmeza")).FullName;
    static string FilePath => Path.Combine(DataDir, "settings.json");

    public static readonly Settings Current = File.Exists(FilePath)
        ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
        : new Settings();

    public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
}
