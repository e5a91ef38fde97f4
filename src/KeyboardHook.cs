/*
 * Installs a low-level keyboard hook when constructed and sends every key event through Callback.
 * Callback tracks which keys are held and marshals the events it raises onto the constructing
 * thread's context through Post. In capture mode it swallows everything and records a new key
 * combination. Otherwise it handles Escape while recording, Win+Alt+digit keys, typed-snippet
 * expansion and holding the configured shortcut. When a key-down is swallowed, its key-up is
 * swallowed too, through swallowUps. Dispose removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obmeza;

// Low-level keyboard hook. We observe every key event but swallow ONLY the
// keys we recognise as ours, so the target app's own hotkeys are never blocked.
sealed class KeyboardHook : IDisposable
{
    public event Action? HoldStart, HoldEnd, HandsFree, OtherKeyDuringHold, Escape;
    public event Action<int>? MagicKey;
    /// <summary>
    /// Set from outside the hook thread. It enables Escape handling and disables typed-snippet
    /// tracking.
    /// </summary>
    public volatile bool Recording;

    private nint hook = 0;
    /// <summary>
    /// The delegate is held in a field so it stays referenced while native code calls it.
    /// </summary>
    private readonly Native.LowLevelKeyboardProc proc;
    private readonly SynchronizationContext ui;
    /// <summary>
    /// Tokens believed to be held. An up event can be missed, so PruneStale re-checks them against
    /// the physical key state.
    /// </summary>
    private readonly HashSet<string> down = new();
    private readonly HashSet<string> swallowUps = new();
    private bool active;
    /// <summary>
    /// Arm one injected key pair for the next release of Win or Alt, once a chord involving that
    /// modifier has been handled.
    /// </summary>
    private bool dummyOnWinUp, dummyOnAltUp, capturing;
    private readonly HashSet<string> captureSet = new(), captureHeld = new();
    public event Action<List<string>>? Captured;
    public event Action<List<string>>? CaptureProgress;
    public event Action<int, string>? Expand;

    public KeyboardHook()
    {
        // With no current context, Post falls back to a default context, which queues handlers to
        // the thread pool.
        ui = SynchronizationContext.Current ?? new SynchronizationContext();
        proc = Callback;
        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule!;
        // Installed is false if this call returned zero.
        hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc,
            Native.GetModuleHandle(curModule.ModuleName), 0);
    }

    public bool Installed => hook != 0;

    public void StartCapture()
    {
        captureSet.Clear();
        captureHeld.Clear();
        capturing = true;
    }

    public void StopCapture() => capturing = false;

    void Post(Action? a)
    {
        if (a != null) ui.Post(_ => a(), null);
    }

    static void SendDummy()
    {
        Native.Send(new Native.INPUT[] { Native.Key(0xE8, false), Native.Key(0xE8, true) });
    }

    nint Callback(int nCode, IntPtr wParam, nint lParam)
    {
        // A negative code must be passed on without being processed.
        if (nCode < 0) return Native.CallNextHookEx(hook, nCode, wParam, lParam);

        var kb = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
        // Don't process our own injected keys as new input (prevents feedback).
        if ((kb.flags & Native.LLKHF_INJECTED) != 0 && kb.dwExtraInfo == Native.ObmezaTag)
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);

        int vk = (int)kb.vkCode;
        // AltGr arrives as a phantom LControl (scancode 0x21D) followed by
        // RMenu. Pass it through untracked; real Left Ctrl (0x1D) stays
        // visible to hotkey tracking.
        if (vk == Native.VK_LCONTROL && kb.scanCode == 541)
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);
        int msg = wParam.ToInt32();
        bool isDown = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
        bool isUp = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
        string t = Shortcut.Token(vk);

        // Example: pressing Ctrl then K reports [Ctrl] and then [Ctrl, K]. Releasing both reports
        // Captured [Ctrl, K] and ends capture. The sets are copied with ToList before posting so
        // later events cannot change what the handler sees.
        if (capturing)
        {
            if (isDown)
            {
                captureHeld.Add(t); captureSet.Add(t);
                var prog = captureSet.ToList();
                Post(() => CaptureProgress?.Invoke(prog));
            }
            else if (isUp)
            {
                captureHeld.Remove(t);
                if (captureHeld.Count == 0 && captureSet.Count > 0)
                {
                    capturing = false;
                    var combo = captureSet.ToList();
                    Post(() => Captured?.Invoke(combo));
                }
            }
            return (IntPtr)1; // swallow while capturing
        }

        var sc = Shortcut.Current;

        if (isDown)
        {
            // Pruning runs first, so a stale entry left by a missed up event is not mistaken for
            // an auto-repeat.
            PruneStale(t);
            // Auto-repeat sends further downs with no ups between them.
            bool repeat = down.Contains(t);
            down.Add(t);

            if (vk == Native.VK_ESCAPE && Recording)
            {
                Post(Escape); return (IntPtr)1;
            }

            // Example: Win+Alt+3 gives vk 0x33, so n = 3. It fires only if slot 3 is configured
            // and neither Ctrl nor Shift is held. Both modifiers are armed for a dummy key pair,
            // and the digit's up is swallowed.
            if (!active && vk >= 0x31 && vk <= 0x39 && Settings.Current.MagicShortcuts
                && down.Contains("Win") && down.Contains("Alt")
                && !down.Contains("Ctrl") && !down.Contains("Shift")
                && UserConfig.MagicAt(vk - 0x30) != null)
            {
                dummyOnWinUp = true;
                dummyOnAltUp = true;
                swallowUps.Add(t);
                int n = vk - 0x30;
                Post(() => MagicKey?.Invoke(n));
                return (IntPtr)1;
            }

            // Typed snippets only while composing normally. Never while recording
            // and never while a held-key chord is active.
            if (!active && !Recording && TrackTyping(vk))
                return (IntPtr)1;

            if (!active && !repeat && sc.Contains(t))
            {
                // Requires the held set to equal the shortcut exactly. For a shortcut of Ctrl+Win,
                // holding Shift as well prevents the start.
                bool allHeld = sc.All(down.Contains) && down.All(sc.Contains);
                if (allHeld)
                {
                    active = true;
                    if (sc.Contains("Win")) dummyOnWinUp = true;
                    if (sc.Contains("Alt") || sc.Contains("RightAlt")) dummyOnAltUp = true;
                    Post(HoldStart);
                }
            }
            else if (active && !sc.Contains(t))
            {
                // Space locks into hands-free; any other key means the user
                // is using the shortcut for its own purpose (e.g. shortcut+M).
                if (vk == Native.VK_SPACE) { Post(HandsFree); swallowUps.Add(t); return (IntPtr)1; }
                // The key still passes through to the target app.
                Post(OtherKeyDuringHold);
            }

            // Swallow the shortcut's non-modifier keys while the whole
            // shortcut is held.
            if (sc.Contains(t) && !Shortcut.IsModifier(t) && sc.All(down.Contains))
            {
                swallowUps.Add(t);
                return (IntPtr)1;
            }
        }
        else if (isUp)
        {
            down.Remove(t);
            // Releasing any one key of the shortcut ends the hold.
            if (active && sc.Contains(t))
            {
                active = false;
                Post(HoldEnd);
            }
            if (t == "Win" && dummyOnWinUp) { dummyOnWinUp = false; SendDummy(); }
            if ((t == "Alt" || t == "RightAlt") && dummyOnAltUp) { dummyOnAltUp = false; SendDummy(); }
            // Only key-ups whose downs were swallowed are removed and blocked here.
            if (swallowUps.Remove(t)) return (IntPtr)1;
        }

        return Native.CallNextHookEx(hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Holds at most the last 60 reconstructed characters, tied to the foreground window in
    /// typedWindow.
    /// </summary>
    readonly System.Text.StringBuilder typed = new();
    nint typedWindow = 0;

    // Reconstruct typed text from raw key events. Ctrl/Alt/Win chords, keys
    // we can't map and a foreground switch reset the buffer. Returns true if
    // space completed a typed snippet (swallow it).
    bool TrackTyping(int vk)
    {
        var map = UserConfig.TypedSnippets;
        if (!Settings.Current.TypedSnippets || map.Count == 0) { typed.Clear(); return false; }

        var fg = Native.GetForegroundWindow();
        // Switching to another window discards the buffer.
        if (fg != typedWindow) { typed.Clear(); typedWindow = fg; }
        if (down.Contains("Ctrl") || down.Contains("Alt") || down.Contains("Win"))
        {
            // Ctrl+C,Ctrl+V,Alt+Tab: the buffer no longer tells the story.
            if (!Shortcut.IsModifier(Shortcut.Token(vk))) typed.Clear();
            return false;
        }

        bool shift = Native.IsDown(0x10);
        char ch;
        // Example: buffer "see brb" with key "brb". The text ends with the key, and text[3] is a
        // space, so Expand(3, replacement) is posted and the space is swallowed. "xbrb" does not
        // match. The first matching entry in map order wins.
        if (vk == Native.VK_SPACE) // Space: expand if the buffer ends with a key.
        {
            var text = typed.ToString();
            typed.Clear();
            foreach (var kv in map)
            {
                if (text.EndsWith(kv.Key, StringComparison.Ordinal)
                    && (text.Length == kv.Key.Length || char.IsWhiteSpace(text[text.Length - kv.Key.Length - 1])))
                {
                    int count = kv.Key.Length;
                    var replacement = kv.Value;
                    Post(() => Expand?.Invoke(count, replacement));
                    swallowUps.Add("K" + vk);
                    return true;
                }
            }
            typed.Append(' ');
            return false;
        }
        if (vk == 8) // Backspace
        {
            if (typed.Length > 0) typed.Length--;
            return false;
        }
        // Letters are always stored lower case. Shifted digits are dropped, apart from '@' and
        // '#'.
        if (vk >= 0x41 && vk <= 0x5A) ch = (char)('a' + (vk - 0x41));
        else if (vk >= 0x30 && vk <= 0x39 && !shift) ch = (char)vk;
        else if (vk >= 0x60 && vk <= 0x69) ch = (char)('0' + (vk - 0x60));
        else if (vk == 0xBF && !shift) ch = '/';
        else if (vk == 0xBE && !shift) ch = '.';
        else if (vk == 0xBD && !shift) ch = '-';
        else if (vk == 0xBA && !shift) ch = ';';
        else if (vk == 0xBC && !shift) ch = ',';
        else if (vk == 0xDE && !shift) ch = '\'';
        else if (vk == 0xC0 && !shift) ch = '`';
        else if (vk == 0x32 && shift) ch = '@';
        else if (vk == 0x33 && shift) ch = '#';
        else if (vk == 0xBD && shift) ch = '_';
        else if (vk is 0x10 or 0xA0 or 0xA1 or 0x14) return false; // bare Shift/CapsLock
        else { typed.Clear(); return false; }   // enter, tab, esc, nav keys, F-keys…
        typed.Append(ch);
        // Trims from the front so the buffer keeps the 60 most recent characters.
        if (typed.Length > 60) typed.Remove(0, typed.Length - 60);
        return false;
    }

    // Drop keys from `down` that are no longer physically held.
    void PruneStale(string except)
    {
        // Iterates over a copy so entries can be removed. The key that raised the event is skipped
        // because that event shows it is down.
        foreach (var key in down.ToList())
        {
            if (key == except) continue;
            bool held = key switch
            {
                "Ctrl" => Native.IsDown(17),
                "Shift" => Native.IsDown(16),
                "Alt" => Native.IsDown(164),
                "RightAlt" => Native.IsDown(165),
                "Win" => Native.IsDown(91) || Native.IsDown(92),
                _ => !int.TryParse(key.Substring(1), out var code) || Native.IsDown(code)
            };
            if (!held) down.Remove(key);
        }
    }

    public void Dispose()
    {
        // Safe to call twice, because hook is zeroed after unhooking.
        if (hook != 0) Native.UnhookWindowsHookEx(hook);
        hook = 0;
    }
}
