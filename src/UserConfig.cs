/*
 * Holds per-user settings loaded from the cloud: one-word typed snippets and the list of
 * text-rewriting magic items, with an optional auto item. LoadAsync does nothing unless signed in.
 * Each result is built in a local collection and then swapped into its volatile field in one
 * assignment, so readers see the old or the new collection, never a half-filled one. MagicAt and
 * AutoItem only read the current Magic list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obmeza;

static class UserConfig
{
  // Typed snippets: a one-word spoken trigger mapped to the text typed for it.
  public static volatile Dictionary<string, string> TypedSnippets = new Dictionary<string, string>();

  public class MagicItem { public string Kind, Name, Instruction; }

  public static readonly List<MagicItem> Presets = new List<MagicItem> {
    new MagicItem { Kind = "polish", Name = "Polish" },
    new MagicItem { Kind = "email", Name = "Pro email" },
    new MagicItem { Kind = "english", Name = "To English" },
    new MagicItem { Kind = "prompt", Name = "Prompt maker" },
    new MagicItem { Kind = "bullets", Name = "Bullet points" }
  };
  // Presets first, then up to four custom items from the cloud settings.
  public static volatile List<MagicItem> Magic = Presets.ToList();
  // Auto mode: run this one on every dictation. Empty means off (default).
  public static volatile string AutoMagic = "";

  /// <summary>
  /// Numbering is 1-based in list order: with the five presets, 1 is Polish, 5 is Bullet points and
  /// 6 is the first loaded custom item; 0 or a number past the end gives null.
  /// </summary>
  public static MagicItem MagicAt(int number)
  {
    if (number < 1 || number > Magic.Count) return null;
    return Magic[number - 1];
  }

  public static async Task LoadAsync()
  {
    if (!Session.SignedIn) return;
    try
    {
      var snippetRows = await Cloud.RestGetAsync("/rest/v1/user_snippets?select=entries");
      var typed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (snippetRows is JArray snippetArr && snippetArr.Count > 0 && snippetArr[0]["entries"] is JArray entriesArr)
        foreach (var e in entriesArr)
        {
          var kind = (string)e["kind"] ?? "say";
          var trigger = ((string)e["trigger"] ?? "").Trim().ToLowerInvariant();
          var text = (string)e["text"] ?? "";
          // A missing kind counts as "say", which fails this check. Triggers are lowercased and
          // the dictionary ignores case, so a later entry with the same trigger replaces an
          // earlier one.
          if ((kind == "type" || kind == "both") && trigger.Length > 0 && !trigger.Contains(" ") && text.Length > 0)
            typed[trigger] = text;
        }
      TypedSnippets = typed;
      var row = await Cloud.RestGetAsync("/rest/v1/user_settings?select=settings");
      var list = Presets.ToList();
      string auto = "";
      if (row is JArray arr && arr.Count > 0)
      {
        var magic = arr[0]["settings"]?["magic"] as JObject;
        if (magic != null)
        {
          // Take(4) runs before the name and instruction check, so an invalid entry among the
          // first four leaves fewer than four custom items.
          if (magic["custom"] is JArray custom)
            foreach (var x in custom.Take(4))
            {
              var name = ((string)x["name"] ?? "").Trim();
              var inst = ((string)x["instruction"] ?? "").Trim();
              if (name.Length > 0 && inst.Length > 0)
                list.Add(new MagicItem { Kind = "custom", Name = name, Instruction = inst });
            }
          if ((bool?)magic["auto"]?["on"] == true)
            auto = (string)magic["auto"]?["kind"] ?? "";
        }
      }
      Magic = list;
      AutoMagic = auto;
    }
    catch { }
  }

  public static MagicItem AutoItem()
  {
    if (string.IsNullOrEmpty(AutoMagic)) return null;
    // Presets match by Kind and custom items by Name. Because presets come first in the list, a
    // preset wins over a custom item named like its kind.
    return Magic.FirstOrDefault(x => x.Kind == AutoMagic || (x.Kind == "custom" && x.Name == AutoMagic));
  }
}
