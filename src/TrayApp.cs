/*
 * Runs a system-tray app for push-to-talk dictation. A global keyboard hook raises hold, release,
 * hands-free, escape, magic-key and text-expansion events, and the handlers drive a three-state
 * machine (Idle, Recording, Busy). A recording starts the recorder and streams its audio chunks to
 * a live session. On finish, the text is corrected by the dictionary, optionally rewritten, pasted
 * into the window captured at start, and added to history. Usage numbers returned by each
 * transcription and by account refreshes feed the tray tooltip and menu. A hidden control marshals
 * background callbacks to the UI thread, and shutdown disposes the hook, recorder, tray icon and
 * pill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Obmeza
{
    /// <summary>The tray app: hold the shortcut, speak, let go — the text is typed where you were.</summary>
    sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Read from assembly metadata once. It is compared against the server's latest version and
        /// shown with three components in the menu and in feedback.
        /// </summary>
        public static readonly Version AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

        readonly NotifyIcon tray;
        readonly Control invoker = new Control();   // lets background threads marshal back to the UI thread
        readonly KeyboardHook keys;
        readonly Recorder recorder = new Recorder();
        readonly Pill pill = new Pill();
        /// <summary>
        /// Each tick calls Finish, so a recording that reaches the cap is transcribed rather than
        /// thrown away. Start starts the timer, and Cancel and Finish stop it.
        /// </summary>
        readonly System.Windows.Forms.Timer maxLength = new System.Windows.Forms.Timer { Interval = 300000 }; // 5-minute recording cap
        /// <summary>
        /// Restarted by Start. Its elapsed time separates a tap (under 350 ms) from a hold, and an
        /// early chord (under 1200 ms) from dictation.
        /// </summary>
        readonly Stopwatch held = new Stopwatch();
        /// <summary>
        /// Set when a short tap is cancelled. A new hold within 450 ms of it becomes hands-free.
        /// MinValue means no pending tap, because the gap from it is always far above 450 ms.
        /// </summary>
        DateTime lastTap = DateTime.MinValue;

        /// <summary>
        /// Idle accepts new dictation, Magic Key and expansions. Recording means the mic is
        /// running. Busy covers transcription and pasting, during which hold starts, Magic Key and
        /// expansions are ignored.
        /// </summary>
        enum State { Idle, Recording, Busy }
        State state = State.Idle;
        /// <summary>
        /// handsFree keeps a release from finishing the recording. finishOnRelease is set when the
        /// shortcut is pressed again in hands-free mode, so the next release finishes.
        /// </summary>
        bool handsFree = false, finishOnRelease = false;
        /// <summary>
        /// Captured at Start. It decides where text is pasted, which app and title hints go to the
        /// server, and where the pill is anchored.
        /// </summary>
        Inserter.Target target;
        /// <summary>
        /// The current streaming session. Cancel and Finish set it to null, so later audio chunks
        /// passed through the null-conditional call go nowhere.
        /// </summary>
        LiveStream live;
        /// <summary>
        /// A limit of 0 means the limit is unknown or the user is signed out. The menu line and the
        /// tooltip minutes are then hidden.
        /// </summary>
        int usedSeconds = 0, limitSeconds = 0;
        string updateUrl;
        Font boldFont;                 // made once, as the menu is rebuilt on every open
        Action balloonUndo;            // what a click on the tray balloon undoes (e.g. a dictionary fix)
        Icon appIcon;
        MainWindow main;
        bool magicBusy = false;        // one Magic Key request at a time
        WelcomeForm welcome;
        /// <summary>
        /// Each new sign-in cancels the token of any attempt still pending before it makes a new
        /// one.
        /// </summary>
        CancellationTokenSource signIn;

        public TrayApp(bool firstRun)
        {
            // Forces the handle to be created on the constructing UI thread. Without a handle,
            // InvokeRequired reports false and background callbacks would run off the UI thread.
            invoker.CreateControl();
            appIcon = LoadIcon();
            tray = new NotifyIcon {
                Icon = new Icon(appIcon, SystemInformation.SmallIconSize),
                Visible = true,
                Text = "Obmeza"
            };
            tray.ContextMenuStrip = new ContextMenuStrip();
            // The menu is rebuilt each time it opens, so checks, sign-in state and remaining
            // minutes are current without any other refresh.
            tray.ContextMenuStrip.Opening += (s, e) => BuildMenu();
            // Only a left click opens a window, and which one depends on sign-in. A right click
            // falls through to the context menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { if (Session.SignedIn) ShowMain(); else ShowWelcome(); } };
            tray.BalloonTipClicked += (s, e) =>
            {
                // The undo is taken and cleared before it runs, so a second click cannot run it
                // twice. A waiting undo wins over the update link.
                var undo = balloonUndo; balloonUndo = null;
                if (undo != null) { undo(); return; }
                if (updateUrl != null) Open(updateUrl);
            };
            // Closing any balloon drops the pending undo, so a later click on an unrelated balloon
            // cannot undo a dictionary change.
            tray.BalloonTipClosed += (s, e) => { balloonUndo = null; };

            // Fills the strip once up front. The Opening handler rebuilds it anyway before each
            // display.
            BuildMenu();

            // Every hook event is routed to a handler here. Escape and the pill's Cancel button
            // share the same non-silent Cancel.
            keys = new KeyboardHook();
            keys.HoldStart += OnHoldStart;
            keys.HoldEnd += OnHoldEnd;
            keys.HandsFree += OnHandsFree;
            keys.OtherKeyDuringHold += OnOtherKey;
            keys.Escape += () => Cancel();
            keys.MagicKey += n => OnMagic(n);
            keys.Expand += (count, text) => OnExpand(count, text);

            recorder.Level += v => pill.SetLevel(v);
            // Audio reaches the server only while a live session exists. When live is null, the
            // chunk is dropped and the recorder's file is used instead.
            recorder.Audio += chunk => live?.Send(chunk);
            pill.CancelClicked += () => Cancel();
            pill.DoneClicked += () => Finish();
            maxLength.Tick += (s, e) => Finish();

            // WelcomeShown is set only when the welcome form closes, so the welcome appears at
            // each launch until it has been closed once.
            if (firstRun || !Settings.Current.WelcomeShown)
                ShowWelcome();
            else
                tray.ShowBalloonTip(3000, "Obmeza is running", ShortcutHint(), ToolTipIcon.None);

            // Fire-and-forget: the discarded tasks catch their own errors, and the update check
            // runs silently.
            _ = RefreshAccountAsync();
            if (!Program.IsPackaged)        // the Microsoft Store handles updates in production
                _ = CheckForUpdateAsync(silent: true);
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread, or directly when already there. Learner
        /// callbacks use it to reach OnLearned.
        /// </summary>
        public void Invoke(Action a)
        {
            if (invoker.InvokeRequired) invoker.Invoke(a);
            else a();
        }

        static Icon LoadIcon()
        {
            var asm = Assembly.GetExecutingAssembly();
            // Falls back to the stock application icon when the embedded resource is not found.
            using (var s = asm.GetManifestResourceStream("obmeza.ico"))
                return s != null ? new Icon(s) : SystemIcons.Application;
        }

        public static string ShortcutHint()
        {
            string combo = Shortcut.Describe(Shortcut.Current);
            // The hands-free suffix is added only when the current shortcut's text does not
            // contain this token.
            bool hasSpace = Shortcut.Current.Contains("K32");
            return $"Hold {combo} and speak. Let go to type." +
                   (hasSpace ? "" : $" {combo} + Space for hands-free.");
        }

        static void Open(string url)
        {
            // Only absolute http and https URIs reach Process.Start. Any other scheme returns
            // silently, since it could start a program.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;
            // Any failure to launch the shell handler is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        void BuildMenu()
        {
            // Runs on every menu open, so each item is created fresh from the current Settings,
            // Session and usage fields.
            var menu = tray.ContextMenuStrip;
            // The old items are disposed once cleared, so their handles don't pile up.
            var old = menu.Items.Cast<ToolStripItem>().ToList();
            menu.Items.Clear();
            foreach (var item in old) item.Dispose();
            var s = Settings.Current;

            var status = new ToolStripMenuItem(Session.SignedIn ? "Signed in as " + Session.Current.Email : "Not signed in") { Enabled = false };
            // The bold font is created on the first build and reused, because `??=` assigns it
            // only while it is null.
            menu.Items.Add(new ToolStripMenuItem("Open Obmeza", null, (a, b) => { if (Session.SignedIn) ShowMain(); else ShowWelcome(); }) { Font = boldFont ??= new Font(menu.Font, FontStyle.Bold) });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(status);
            if (Session.SignedIn && limitSeconds > 0)
            {
                // Integer division rounds down and negatives clamp to zero. For example, limit
                // 3600 and used 1250 give 2350 / 60 = 39, shown as "39 of 60". Used 4000 gives 0.
                int left = Math.Max(0, limitSeconds - usedSeconds) / 60;
                menu.Items.Add(new ToolStripMenuItem($"Minutes left this month: {left} of {limitSeconds / 60}") { Enabled = false });
            }
            menu.Items.Add(Session.SignedIn
                ? new ToolStripMenuItem("Sign out", null, (a, b) => SignOut())
                : new ToolStripMenuItem("Sign in with Google…", null, async (a, b) => await SignInAsync()));

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Dictionary…", null, (a, b) => ShowMain("dictionary")));

            var talkShortcut = new ToolStripMenuItem("Talk shortcut");
            var cur = Shortcut.Current;
            // Any shortcut matching neither preset counts as custom. The third radio then shows
            // the current combination and is the checked one.
            bool custom = !(Shortcut.Same(cur, Shortcut.CtrlWin) || Shortcut.Same(cur, Shortcut.RightAlt));
            talkShortcut.DropDownItems.Add(Radio("Hold Ctrl + Win", Shortcut.Same(cur, Shortcut.CtrlWin), () => Shortcut.Set(Shortcut.CtrlWin)));
            talkShortcut.DropDownItems.Add(Radio("Hold Right Alt", Shortcut.Same(cur, Shortcut.RightAlt), () => Shortcut.Set(Shortcut.RightAlt)));
            talkShortcut.DropDownItems.Add(Radio(custom ? $"Hold {Shortcut.Describe(cur)} (change…)" : "Choose my own…", custom,
                () => {
                    // The dialog gets the hook, and a saved shortcut is confirmed by balloon only
                    // when it returns OK.
                    using (var sf = new ShortcutForm(appIcon, keys))
                        if (sf.ShowDialog() == DialogResult.OK)
                            tray.ShowBalloonTip(3000, "Shortcut saved", ShortcutHint(), ToolTipIcon.None);
                }));
            menu.Items.Add(talkShortcut);

            var language = new ToolStripMenuItem("Language");
            // The choice is saved immediately. The new check mark appears on the next open,
            // because Radio does not uncheck its siblings.
            language.DropDownItems.Add(Radio("English (India)", s.Language == "en-IN", () => { s.Language = "en-IN"; Settings.Save(); }));
            language.DropDownItems.Add(Radio("Hindi / Hinglish", s.Language == "hi-IN", () => { s.Language = "hi-IN"; Settings.Save(); }));
            menu.Items.Add(language);

            menu.Items.Add(Check("Best accuracy (a little slower)", s.BestAccuracy, v => { s.BestAccuracy = v; Settings.Save(); }));
            menu.Items.Add(Check("Learn from my corrections", s.LearnCorrections, v => { s.LearnCorrections = v; Settings.Save(); }));
            menu.Items.Add(Check("Sounds", s.Sounds, v => { s.Sounds = v; Settings.Save(); }));
            // The state is read from the installer at each build. If setting it throws, the error
            // is ignored and the next open shows whatever the installer reports.
            menu.Items.Add(Check("Start with Windows", Installer.StartsWithWindows(), v => { try { Installer.SetStartWithWindows(v); } catch { } }));

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("How to use Obmeza", null, (a, b) => ShowWelcome()));
            if (!Program.IsPackaged)    // Store builds update through the Store, not our server
                menu.Items.Add(new ToolStripMenuItem("Check for updates", null, async (a, b) => await CheckForUpdateAsync(false)));
            menu.Items.Add(new ToolStripMenuItem("About Obmeza " + AppVersion.ToString(3), null, (a, b) => Open("https://obmeza.example")));
            menu.Items.Add(new ToolStripMenuItem("Send feedback…", null, async (a, b) => await SendFeedback()));
            if (Session.SignedIn)
                menu.Items.Add(new ToolStripMenuItem("Delete my account…", null, async (a, b) => await DeleteAccount()));
            menu.Items.Add(new ToolStripMenuItem("Uninstall Obmeza…", null, (a, b) => Uninstall()));
            menu.Items.Add(new ToolStripMenuItem("Quit Obmeza", null, (a, b) => ExitThread()));
        }

        static ToolStripMenuItem Radio(string text, bool on, Action pick)
            => new ToolStripMenuItem(text, null, (a, b) => pick()) { Checked = on };

        static ToolStripMenuItem Check(string text, bool on, Action<bool> set)
        {
            // CheckOnClick flips Checked before CheckedChanged fires, so the setter receives the
            // new value.
            var item = new ToolStripMenuItem(text) { Checked = on, CheckOnClick = true };
            item.CheckedChanged += (a, b) => set(item.Checked);
            return item;
        }

        void UpdateTooltip()
        {
            string t = "Obmeza";
            if (!Session.SignedIn) t += " – not signed in";
            else if (limitSeconds > 0) t += $" – {Math.Max(0, limitSeconds - usedSeconds) / 60} min left";
            // The tray text is capped at 63 characters. A longer string is cut rather than passed
            // on.
            tray.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        }

        void ShowWelcome()
        {
            // Only one welcome form exists at a time. An open one is brought forward instead of
            // being duplicated.
            if (welcome != null && !welcome.IsDisposed) { welcome.Activate(); return; }

            welcome = new WelcomeForm(appIcon, async () => await SignInAsync());
            welcome.FormClosed += (s, e) => { Settings.Current.WelcomeShown = true; Settings.Save(); };
            welcome.Show();
            welcome.Activate();
        }

        public async Task SignInAsync()
        {
            // Cancelling the earlier attempt makes its await throw TaskCanceledException, which
            // the catch below ignores.
            signIn?.Cancel();
            signIn = new CancellationTokenSource();
            try
            {
                // After success the order is: balloon, refresh the welcome form, refresh usage,
                // sync the dictionary, then reload the main window. A dictionary sync failure is
                // ignored.
                await Cloud.SignInAsync(signIn.Token);
                tray.ShowBalloonTip(3000, "Signed in to Obmeza", ShortcutHint(), ToolTipIcon.None);
                welcome?.RefreshState();
                await RefreshAccountAsync();
                try { await Dictionary.SyncFromAccountAsync(); } catch { }
                main?.Reload();
            }
            catch (TaskCanceledException) { }
            catch (Exception e)
            {
                MessageBox.Show("Sign-in didn't work: " + e.Message, "Obmeza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        async Task RefreshAccountAsync()
        {
            if (!Session.SignedIn) { UpdateTooltip(); return; }     // nobody to ask — don't punish signed-out users with an error after every dictation
            try
            {
                // Any failure, including a dictionary sync or config load that throws, leaves the
                // last known numbers. The tooltip is updated either way.
                var info = await Cloud.InfoAsync();
                usedSeconds = info.UsedSeconds;
                limitSeconds = info.LimitSeconds;
                try { await Dictionary.SyncFromAccountAsync(); } catch { }
                await UserConfig.LoadAsync();
            }
            catch { /* offline is fine; keep last known numbers */ }
            UpdateTooltip();
        }

        public int UsedSeconds => usedSeconds;
        public int LimitSeconds => limitSeconds;
        public KeyboardHook Keys => keys;
        public Icon AppIcon => appIcon;

        public void ShowMain(string section = null)
        {
            // A closed main window is replaced with a new one rather than reused.
            if (main == null || main.IsDisposed) main = new MainWindow(this);
            main.ShowSection(section);
        }

        public void ShowMainWelcome() => ShowWelcome();

        public void SignOut()
        {
            // Clears the session, the usage numbers and the typed snippets before updating the
            // tooltip, so the tooltip reads "not signed in".
            Session.Clear();
            usedSeconds = limitSeconds = 0;
            UserConfig.TypedSnippets = new Dictionary<string, string>();
            UpdateTooltip();
            try { main?.Close(); } catch { }
        }

        public async Task ReloadAccountAsync() => await RefreshAccountAsync();

        public bool ChangeShortcut()
        {
            // Returns true only when the user saved a shortcut in the dialog.
            using (var sf = new ShortcutForm(appIcon, keys))
                return sf.ShowDialog() == DialogResult.OK;
        }

        public Task CheckForUpdatesAsync()
        {
            if (Program.IsPackaged) { MessageBox.Show("Obmeza updates itself through the Microsoft Store.", "Obmeza"); return Task.CompletedTask; }
            return CheckForUpdateAsync(false);
        }

        public Task DeleteAccountAsync() => DeleteAccount();

        async Task CheckForUpdateAsync(bool silent)
        {
            try
            {
                var info = await Cloud.LatestVersionAsync();
                // The check time is saved before the null test, so an empty reply still counts as
                // a completed check.
                Settings.Current.LastUpdateCheck = DateTime.UtcNow;
                Settings.Save();
                if (info == null) return;
                // A malformed version string throws here and falls into the catch, which stays
                // quiet when silent.
                var latest = new Version((string)info["version"]);
                // The URL is stored only when an update is offered, so a click on another balloon
                // opens nothing. The balloon click opens it only when no undo is waiting.
                updateUrl = latest > AppVersion ? (string)info["url"] ?? "https://obmeza.example/windows" : null;
                if (latest > AppVersion)
                    tray.ShowBalloonTip(8000, "Obmeza " + latest.ToString(3) + " is ready",
                        "Click here to download it, then open the file to update.", ToolTipIcon.Info);
                else if (!silent)
                    MessageBox.Show("You have the latest Obmeza (" + AppVersion.ToString(3) + ").", "Obmeza");
            }
            catch { if (!silent) MessageBox.Show("Couldn't check for updates right now.", "Obmeza"); }
        }

        void OnLearned(Learner.Learned fix)
        {
            // The existing entry is found regardless of case, so a fix that only changes
            // capitalisation updates that entry rather than adding a second one.
            var old = Dictionary.All().FirstOrDefault(e => e.Word.Equals(fix.Word, StringComparison.OrdinalIgnoreCase));
            string oldWord = old?.Word;
            var oldHeard = old?.HeardAs?.ToList() ?? new List<string>();
            // Skipped only when the spelling matches exactly and the heard-as form is already
            // listed. For example, existing "Github" and fix "GitHub" still proceed, because the
            // spelling differs.
            if (old != null && old.Word == fix.Word && oldHeard.Contains(fix.HeardAs, StringComparer.OrdinalIgnoreCase))
                return;     // already learned this fix — nothing to tell the user

            // Adds the new heard-as form to the old list and passes the previous spelling, or null
            // for a new word.
            Dictionary.Put(fix.Word, oldHeard.Concat(new[] { fix.HeardAs }), oldWord);
            main?.DictionaryChanged();
            tray.ShowBalloonTip(6000, "Obmeza learned \"" + fix.Word + "\"",
                "Next time \"" + fix.HeardAs + "\" will be typed as \"" + fix.Word + "\". Click to undo.", ToolTipIcon.Info);
            // Undo returns the dictionary to its earlier state: it removes a word that didn't
            // exist, or puts back the old spelling and heard-as list. Set after the balloon shows,
            // since showing it closes the one before, and that close drops the pending undo.
            balloonUndo = () => {
                if (old == null) Dictionary.Remove(fix.Word);
                else Dictionary.Put(oldWord, oldHeard, fix.Word);
                main?.DictionaryChanged();
            };
        }

        // ---------- dictating (hold-to-talk) ----------

        void OnHoldStart()
        {
            // In hands-free mode a second press does not start anything. It only arms finishing on
            // the coming release.
            if (state == State.Recording && handsFree)
            {
                // In hands-free mode, pressing the shortcut again stops on its release.
                finishOnRelease = true;
                return;
            }
            if (state != State.Idle) return;

            // A hold that starts within 450 ms of a cancelled tap is a double tap. For example, a
            // tap released at t and a press at t+300 ms switches to hands-free with an 880 Hz
            // beep, while a press at t+600 ms gives a normal hold.
            bool isSecondTap = (DateTime.UtcNow - lastTap).TotalMilliseconds < 450;
            // Cleared at once, so a third quick tap is not read as another double tap.
            lastTap = DateTime.MinValue;
            Start();                                          // the first tap still just records
            // Hands-free is entered only if Start really began recording. It fails when signed out
            // or when there is no mic.
            if (isSecondTap && state == State.Recording) { handsFree = true; pill.ShowListening(target?.Window ?? IntPtr.Zero); Beep(880); }
        }

        void OnHoldEnd()
        {
            if (state != State.Recording) return;
            if (finishOnRelease) { finishOnRelease = false; Finish(); return; }   // the double-tap's stop tap earns a result
            if (handsFree) return;
            // A press under 350 ms is discarded without sound, and its release time is kept for
            // the double-tap check.
            if (held.ElapsedMilliseconds < 350) { Cancel(silent: true); lastTap = DateTime.UtcNow; } // a tap, not a hold: maybe the start of a second tap
            else Finish();
        }

        void OnHandsFree()
        {
            // The hands-free event can start a recording by itself, or switch one already running
            // by hold.
            if (state == State.Idle) Start();
            if (state == State.Recording) { handsFree = true; Beep(880); }
        }

        void OnOtherKey()
        {
            // Another key pressed early in a hold means a chord, not dictation.
            if (state == State.Recording && !handsFree && held.ElapsedMilliseconds < 1200) Cancel(silent: true);
        }

        void Start()
        {
            // Dictation requires sign-in. Otherwise the welcome form opens and nothing records.
            if (!Session.SignedIn) { ShowWelcome(); tray.ShowBalloonTip(4000, "Sign in to Obmeza", "Sign in with Google to start voice typing.", ToolTipIcon.Info); return; }
            // The target is captured first, so focus changes while the session opens do not change
            // where text lands.
            target = Inserter.Capture();
            // Any previous session is disposed before a new one replaces it.
            live?.Dispose();
            live = new LiveStream();
            // The background task holds this exact session, so it still starts the one it belongs
            // to even if live is replaced or cleared meanwhile.
            LiveStream startingLive = live;             // the session this dictation belongs to — see below
            string appAtStart = target.AppHint, hintAtStart = target.TitleHint;   // taken from where you were dictating — focus can wander while the session opens
            _ = Task.Run(async () => {
                await Task.Delay(60);         // let the pre-roll fill while the socket opens
                // Waits at most 8 × 50 ms = 400 ms for the noise gate to calibrate, after the
                // first 60 ms.
                for (int i = 0; i < 8 && !recorder.Gate.Calibrated; i++)   // and while the mic settles (≤400 ms)
                    await Task.Delay(50);
                await startingLive.StartAsync(appAtStart, hintAtStart, recorder.Gate.Busy);
            });
            // The live session is created before the recorder starts, so the first audio chunks
            // have somewhere to go. On failure it is disposed and cleared.
            if (!recorder.Start())
            {
                live.Dispose();
                live = null;
                pill.ShowMessage("No microphone found. Check your mic and try again.", target.Window, 3000);
                return;
            }

            // State and hook flags change only after the recorder has really started. Both mode
            // flags are reset so an earlier hands-free session does not carry over.
            state = State.Recording;
            keys.Recording = true;
            handsFree = false;
            finishOnRelease = false;
            held.Restart();
            pill.ShowListening(target.Window);
            maxLength.Start();
            Beep(660);
        }

        void Cancel(bool silent = false)
        {
            // Acts only while recording. A cancel during Busy or Idle is ignored, so transcription
            // cannot be interrupted here.
            if (state != State.Recording) return;
            maxLength.Stop();
            recorder.Stop();
            // The audio files are removed and the live session is cancelled, so nothing from the
            // discarded take is sent or kept.
            recorder.DeleteFiles();
            live?.Cancel();
            live = null;
            state = State.Idle;
            keys.Recording = false;
            pill.HidePill();
            if (!silent) Beep(330);
        }

        async void Finish()
        {
            if (state != State.Recording) return;
            maxLength.Stop();
            var ms = recorder.Stop();
            // Busy blocks new recordings, Magic Key and expansions until the transcription's
            // finally returns to Idle.
            state = State.Busy;
            keys.Recording = false;
            Beep(520);

            var stream = live;          // grab it BEFORE a possible "too short" cancel resets the live session
            live = null;

            // Takes under 500 ms or with a peak under 300 are dropped. A quiet peak is reported
            // first, so a 2-second take peaking at 120 reads "Didn't hear anything".
            if (ms < 500 || recorder.Loudest < 300)     // accidental taps, and mics that are muted or dead
            {
                stream?.Cancel();
                state = State.Idle;
                recorder.DeleteFiles();
                pill.ShowMessage(recorder.Loudest < 300
                    ? "Didn't hear anything. Is the right mic selected?"
                    : "Too short. Hold the keys while you speak.", target?.Window ?? IntPtr.Zero, 2500);
                return;
            }

            pill.ShowBusy();
            var app = target?.AppHint ?? "";
            var hint = target?.TitleHint ?? "";
            try
            {
                Cloud.Result r;
                try
                {
                    // The live session's result is used first, waiting with a limit of 8000. A
                    // null live session or null result falls back to uploading the recorded file.
                    r = await Task.Run(async () =>
                    {
                        if (stream != null)      // the live session may already have the text
                        {
                            var liveResult = await stream.FinishAsync(8000);
                            stream.Dispose();
                            if (liveResult != null)
                                return new Cloud.Result
                                {
                                    Text = (string)liveResult["text"] ?? "",
                                    Raw = (string)liveResult["raw"] ?? "",
                                    Group = (string)liveResult["group"] ?? "",
                                    UsedSeconds = (int?)liveResult["used_seconds"] ?? 0,
                                    LimitSeconds = (int?)liveResult["limit_seconds"] ?? 0
                                };
                        }
                        string file = recorder.AudioFile;
                        // No recorded file means there is nothing to upload, so it fails with a
                        // user-facing message.
                        if (file == null) throw new Cloud.CloudException("audio", "Recording failed. Try again.");
                        return await Cloud.TranscribeAsync(file, true, ms, app, hint);
                    });
                }
                finally { recorder.DeleteFiles(); state = State.Idle; }

                // Usage comes from every successful response, keeping the tooltip and menu current
                // without a separate account call.
                usedSeconds = r.UsedSeconds;
                limitSeconds = r.LimitSeconds;
                UpdateTooltip();

                // Dictionary corrections are applied to the trimmed text before any rewrite or
                // paste.
                string text = Dictionary.Fix((r.Text ?? "").Trim());

                var magic = UserConfig.AutoItem();          // an automatic rewrite step, if one is configured
                if (magic != null && text.Length > 0)
                {
                    try
                    {
                        var magicText = await Cloud.MagicAsync(text, magic.Kind, magic.Instruction, app);
                        // A blank rewrite keeps the voice text instead of replacing it with
                        // nothing.
                        if (!string.IsNullOrWhiteSpace(magicText)) text = magicText.Trim();
                    }
                    catch { /* Keep the voice text if the rewrite step fails. */ }
                }

                pill.HidePill();

                if (text.Length > 0)
                {
                    // The clipboard is cleared after pasting except for one specific app hint.
                    Inserter.Paste(target, text, clearClipboard: app != "com.whatsapp");
                    // Watches the target window for edits to the pasted text. A learned fix is
                    // marshalled to the UI thread before OnLearned runs.
                    Learner.Watch(target?.Window ?? IntPtr.Zero, text, fix => Invoke(() => OnLearned(fix)));
                    // Seconds is the recording length, for example 3250 ms becoming 3.25.
                    History.Add(new History.Entry { At = DateTime.UtcNow, Text = text, Raw = r.Raw, App = AppLabel(target), Group = r.Group, Words = History.CountWords(text), Seconds = ms / 1000.0 });
                    main?.HistoryChanged();
                }
                else
                    pill.ShowMessage("Didn't catch any words. Try again.", target?.Window ?? IntPtr.Zero, 2500);
            }
            catch (Cloud.CloudException e)
            {
                pill.ShowMessage(e.Message, target?.Window ?? IntPtr.Zero, 4000);
                // A server error with the sign_in code also opens the welcome form, so the user
                // can sign in again.
                if (e.Code == "sign_in") ShowWelcome();
            }
            catch (Exception)
            {
                // Any other failure is reported as a connection problem.
                pill.ShowMessage("No internet? Obmeza couldn't reach its server.", target?.Window ?? IntPtr.Zero, 4000);
            }
        }

        /// <summary>The target app's window title or process name, cleaned up for history labels.</summary>
        static string AppLabel(Inserter.Target t)
        {
            // The window title wins and is title-cased, for example "my notes" becomes "My Notes".
            // Otherwise the process name gets a capital first letter, so "notepad" becomes
            // "Notepad".
            if (t == null) return "";
            string title = t.TitleHint;
            if (title.Length > 0) return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(title);
            string p = t.Process ?? "";
            return p.Length > 0 ? char.ToUpper(p[0]) + p.Substring(1) : "";
        }

        // ---------- Magic Key: re-write selected text on demand ----------

        async void OnMagic(int number)
        {
            // Ignored when the slot is empty, a request is already running, or dictation is not
            // idle.
            var item = UserConfig.MagicAt(number);
            if (item == null || magicBusy || state != State.Idle) return;
            if (!Session.SignedIn) { ShowWelcome(); return; }
            magicBusy = true;
            // The target is captured before the selection is copied, so the result is pasted back
            // into the same window.
            var target = Inserter.Capture();
            try
            {
                string selected = Inserter.CopySelection();
                if (string.IsNullOrWhiteSpace(selected))
                {
                    // The message repeats the pressed number, for example "Win + Alt + 2".
                    pill.ShowMessage("Select some text first, then press Win + Alt + " + number + ".", target.Window, 2500);
                    return;
                }

                pill.ShowBusy();
                var app = target.AppHint;
                // The request runs off the UI thread, and the rewrite replaces the selection
                // through a paste.
                string result = await Task.Run(() => Cloud.MagicAsync(selected, item.Kind, item.Instruction, app));
                pill.HidePill();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    Inserter.Paste(target, result.Trim(), clearClipboard: app != "com.whatsapp");
                    // History keeps the rewrite as the text and the original selection as raw,
                    // tagged with the item's name.
                    History.Add(new History.Entry { At = DateTime.UtcNow, Text = result.Trim(), Raw = selected, App = AppLabel(target), Group = "magic:" + item.Name, Words = History.CountWords(result), Kind = "magic" });
                    main?.HistoryChanged();
                }
            }
            catch (Cloud.CloudException e) { pill.ShowMessage(e.Message, target.Window, 3500); }
            catch (Exception) { pill.ShowMessage("No internet? Magic couldn't reach Obmeza.", target.Window, 3500); }
            finally { magicBusy = false; }
        }

        void OnExpand(int count, string text)
        {
            // Expansions are skipped while recording or busy.
            if (state != State.Idle) return;
            var target = Inserter.Capture();
            var seq = new List<Native.INPUT>();
            // One press and one release per trigger character. For example, count 3 sends 6
            // inputs.
            for (int i = 0; i < count; i++) { seq.Add(Native.Key(0x08, false)); seq.Add(Native.Key(0x08, true)); } // erase the trigger first
            Native.Send(seq.ToArray());
            // The clipboard is left as is for expansions, and the trailing space lets typing
            // continue.
            Inserter.Paste(target, text + " ", clearClipboard: false);      // and a space after, so you can keep typing
        }

        static void Beep(int hz)
        {
            // Tones mark events: 660 start, 880 hands-free, 520 finish, 330 audible cancel.
            if (!Settings.Current.Sounds) return;
            // Console.Beep blocks for its duration, so it runs on a pool thread. Platforms without
            // a beep just fail quietly.
            ThreadPool.QueueUserWorkItem(_ => { try { Console.Beep(hz, 60); } catch { } });
        }

        // ---------- feedback ----------

        async Task SendFeedback()
        {
            // A modal dialog built in code and disposed on exit. Only OK with non-blank text sends
            // anything.
            using (var f = new Form { Text = "Send feedback to Obmeza", Icon = appIcon, ClientSize = new Size(440, 260),
                StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10) })
            {
                var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(16, 16), Size = new Size(408, 180) };
                var send = new Button { Text = "Send", DialogResult = DialogResult.OK, Location = new Point(324, 210), Size = new Size(100, 34) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(216, 210), Size = new Size(100, 34) };
                f.Controls.AddRange(new Control[] { box, send, cancel });
                // No accept button, so Enter in the box does not trigger sending.
                f.AcceptButton = null;
                f.CancelButton = cancel;
                if (f.ShowDialog() != DialogResult.OK || box.Text.Trim().Length == 0) return;
                try
                {
                    // Sends the trimmed text with the three-part app version. Errors are shown as
                    // their message.
                    await Cloud.SendFeedbackAsync(box.Text.Trim(), AppVersion.ToString(3));
                    tray.ShowBalloonTip(3000, "Thanks!", "Your feedback reached the Obmeza team.", ToolTipIcon.None);
                }
                catch (Exception e) { MessageBox.Show(e.Message, "Obmeza"); }
            }
        }

        async Task DeleteAccount()
        {
            // Only an explicit OK continues. Afterwards the local dictionary cache and usage
            // numbers are cleared.
            if (MessageBox.Show("This permanently deletes your Obmeza account, your dictionary and your voice-typing minutes, on every device. It can't be undone.",
                "Delete your Obmeza account?", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            try
            {
                await Cloud.DeleteAccountAsync();
                Dictionary.ForgetCache();
                usedSeconds = limitSeconds = 0;
                UpdateTooltip();
                MessageBox.Show("Your Obmeza account has been deleted.", "Obmeza");
            }
            catch (Exception e) { MessageBox.Show(e.Message, "Obmeza"); }
        }

        // ---------- uninstall ----------

        void Uninstall()
        {
            // Asks first. The app exits after a confirmed uninstall whether or not the uninstaller
            // started.
            var answer = MessageBox.Show("Remove Obmeza from this PC? Your account and dictionary stay safe online.",
                "Uninstall Obmeza", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (answer != DialogResult.OK) return;

            bool started = false;
            // A false return or an exception both lead to the manual-removal message with the app
            // folder.
            try { started = Installer.Uninstall(); } catch { /* nothing installed */ }
            if (!started)
                MessageBox.Show("You're signed out. To finish, delete this folder:\n\n" + Program.AppDir,
                    "Uninstall Obmeza");
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            // Hook and recorder disposal errors are ignored, so shutdown always reaches
            // base.ExitThreadCore.
            try { keys.Dispose(); } catch { }
            try { recorder.Dispose(); } catch { }
            // The icon is hidden before it is disposed, so it leaves the tray at once.
            tray.Visible = false;
            tray.Dispose();
            pill.Dispose();
            base.ExitThreadCore();
        }
    }
}
