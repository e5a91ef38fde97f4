using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Obmeza;

// Puts text into the window the user was in, through the clipboard and Ctrl+V, and reads the
// selection there through Ctrl+C.
static class Inserter
{
    public sealed class Target
    {
        public IntPtr Window;
        public string Process = "", TitleHint = "", AppHint = "";
    }

    public static Target Capture()
    {
        var t = new Target { Window = Native.GetForegroundWindow() };
        var title = new StringBuilder(256);
        Native.GetWindowText(t.Window, title, title.Capacity);
        t.TitleHint = title.ToString();
        Native.GetWindowThreadProcessId(t.Window, out uint pid);
        try { t.Process = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; } catch { }
        // The chat app reads the clipboard late, so callers don't clear it there.
        t.AppHint = (t.Process + " " + t.TitleHint).IndexOf("whatsapp", StringComparison.OrdinalIgnoreCase) >= 0
            ? "com.whatsapp" : t.Process;
        return t;
    }

    static Native.INPUT[] Chord(int key) =>
        new[] { Native.Key(0x11, false), Native.Key(key, false), Native.Key(key, true), Native.Key(0x11, true) };

    public static void Paste(Target target, string text, bool clearClipboard)
    {
        Clipboard.SetText(text);
        // A read makes the clipboard ours before the keys go: Mono's X11 clipboard sends the
        // ownership lazily, and a fast target would paste the old text.
        Clipboard.ContainsText();
        if (target.Window != IntPtr.Zero) Native.SetForegroundWindow(target.Window);
        Native.Send(Chord(0x56));
        if (!clearClipboard) return;
        // The target reads the clipboard after the keys arrive, and this UI thread has to stay free
        // to hand it over, so the clear waits on a timer.
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (s, e) => { timer.Dispose(); Clipboard.Clear(); };
        timer.Start();
    }

    public static string CopySelection()
    {
        // Ctrl+C while the Magic Key's Win or Alt is still held would reach the target as another
        // shortcut. Waits at most 2 seconds, handling messages meanwhile: the keyboard hook runs on
        // this thread's queue, and the key releases and the copy wait on it.
        var held = Stopwatch.StartNew();
        while ((Native.IsDown(0x5B) || Native.IsDown(0x5C) || Native.IsDown(0x12)) && held.ElapsedMilliseconds < 2000)
        { Application.DoEvents(); Thread.Sleep(20); }
        // Emptied first, so a copy of nothing reads as "" (and read, for Mono, as in Paste).
        Clipboard.Clear();
        Clipboard.ContainsText();
        Native.Send(Chord(0x43));
        for (int i = 0; i < 20 && !Clipboard.ContainsText(); i++) { Application.DoEvents(); Thread.Sleep(50); }
        return Clipboard.GetText();
    }
}
