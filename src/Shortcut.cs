using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obmeza;

// The talk shortcut: a list of tokens, "Ctrl", "Shift", "Alt", "RightAlt", "Win" or "K" + vk.
static class Shortcut
{
    static readonly string[] Modifiers = { "Ctrl", "Shift", "Alt", "RightAlt", "Win" };
    public static readonly List<string> CtrlWin = new() { "Ctrl", "Win" };
    public static readonly List<string> RightAlt = new() { "RightAlt" };
    public static List<string> Current => Settings.Current.TalkShortcut ?? CtrlWin;

    // Left and right Ctrl, Shift and Win count as one key; Right Alt (AltGr) is its own.
    public static string Token(int vk) => vk switch
    {
        0x10 or 0xA0 or 0xA1 => "Shift",
        0x11 or 0xA2 or 0xA3 => "Ctrl",
        0x12 or 0xA4 => "Alt",
        0xA5 => "RightAlt",
        0x5B or 0x5C => "Win",
        _ => "K" + vk
    };

    public static bool IsModifier(string token) => Modifiers.Contains(token);

    public static void Set(List<string> combo)
    {
        Settings.Current.TalkShortcut = combo.ToList();
        Settings.Save();
    }

    public static bool Same(List<string> a, List<string> b) => new HashSet<string>(a).SetEquals(b);

    // Modifiers first in their usual order, e.g. [Win, K32, Ctrl] gives "Ctrl + Win + Space".
    public static string Describe(List<string> combo) => string.Join(" + ", combo
        .OrderBy(t => IsModifier(t) ? System.Array.IndexOf(Modifiers, t) : Modifiers.Length)
        .Select(t => t == "RightAlt" ? "Right Alt" : IsModifier(t) ? t : KeyName(int.Parse(t.Substring(1)))));

    // Keys.D1 reads as "1"; other keys keep their Keys name, e.g. 32 is "Space".
    static string KeyName(int vk)
    {
        var name = ((Keys)vk).ToString();
        return name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]) ? name.Substring(1) : name;
    }
}
