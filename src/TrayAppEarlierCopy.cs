/*
 * Runs a tray application for push-to-talk voice typing. Keyboard hook events drive a three-state
 * machine (Idle, Recording, Busy) through Start, Cancel and Finish. Start captures the paste
 * target, opens a live stream and starts the recorder, whose audio chunks are forwarded to that
 * stream. Finish takes the transcript from the stream, or from uploading the recorded file when
 * the stream gives no answer, then applies the dictionary and pastes the text. Sign-in, account
 * refresh and each transcription update the shared minute counters shown in the menu and tooltip,
 * and the menu is rebuilt each time it opens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Obmeza
{
    // The whole app: tray icon, hotkey wiring, the record-transcribe-paste pipeline, and the menus.
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Read from the assembly metadata, compared with the server's version in
        /// CheckForUpdateAsync, and shown as three parts with ToString(3).
        /// </summary>
        public static readonly Version AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

        private readonly NotifyIcon tray;
        private readonly Control invoker = new Control();
        private readonly Recorder recorder = new Recorder();
        private readonly KeyboardHook keys;
        private readonly Pill pill = new Pill();
        /// <summary>
        /// Started by Start and stopped by Cancel and Finish, so its single tick comes only when a
        /// recording has run for 300000 ms, and it then finishes that recording.
        /// </summary>
        private readonly System.Windows.Forms.Timer maxLength = new System.Windows.Forms.Timer { Interval = 300000 }; // five minutes, then auto-finish
        /// <summary>
        /// Restarted by Start; OnHoldEnd compares it with 350 ms and OnOtherKey with 1200 ms to
        /// tell accidental presses from real talk.
        /// </summary>
        private readonly Stopwatch held = new Stopwatch();

        /// <summary>
        /// Busy lasts while Finish waits for a transcript; holds and cancels are ignored until the
        /// finally block returns to Idle.
        /// </summary>
        private enum State { Idle, Recording, Busy }
        private State state = State.Idle;
        /// <summary>
        /// handsFree is set by OnHandsFree once recording. finishOnRelease is set when a new hold
        /// begins during a hands-free recording, so releasing that hold finishes.
        /// </summary>
        private bool handsFree, finishOnRelease;
        /// <summary>
        /// Captured by Start and used by Finish both for pasting and for placing pill messages.
        /// </summary>
        private Inserter.Target target;
        private LiveStream live;     // the live connection opened when recording starts
        /// <summary>
        /// Both are in seconds; the menu and tooltip show whole minutes by integer division, and a
        /// limit of 0 means no numbers are known.
        /// </summary>
        private int usedSeconds, limitSeconds;
        /// <summary>
        /// Non-null only after an update check that offered a newer version.
        /// </summary>
        private string updateUrl;
        private Icon appIcon;
        private WelcomeForm welcome;
        /// <summary>
        /// Replaced by each SignInAsync call after the previous one is cancelled, so only the
        /// newest sign-in runs.
        /// </summary>
        private CancellationTokenSource signIn;

        public TrayApp(bool firstRun)
        {
            // A hidden control gives background work (timers, hotkeys) a UI thread to marshal back to.
            invoker.CreateControl();

            appIcon = LoadIcon();

            tray = new NotifyIcon
            {
                Icon = new Icon(appIcon, SystemInformation.SmallIconSize),
                Visible = true,
                Text = "Obmeza",
            };
            tray.ContextMenuStrip = new ContextMenuStrip();
            // Rebuilding on every open keeps check marks, account lines and the minute count
            // current.
            tray.ContextMenuStrip.Opening += (s, e) => BuildMenu();
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWelcome(); };
            // Clicking any balloon opens the stored update link when one is set.
            tray.BalloonTipClicked += (s, e) => { if (updateUrl != null) Open(updateUrl); };
            BuildMenu();

            keys = new KeyboardHook();
            keys.HoldStart += OnHoldStart;
            keys.HoldEnd += OnHoldEnd;
            keys.HandsFree += OnHandsFree;
            keys.OtherKeyDuringHold += OnOtherKey;
            keys.Escape += () => Cancel();
            recorder.Level += v => pill.SetLevel(v);
            // Chunks are dropped while live is null, which it is after Cancel or Finish clears it.
            recorder.Audio += chunk => live?.Send(chunk);

            pill.CancelClicked += () => Cancel();
            pill.DoneClicked += () => Finish();
            maxLength.Tick += (s, e) => Finish();

            // WelcomeShown becomes true only when the welcome window is closed, so it keeps
            // reappearing at launch until the user closes it once.
            if (firstRun || !Settings.Current.WelcomeShown)
                ShowWelcome();
            else
                tray.ShowBalloonTip(3000, "Obmeza is running", ShortcutHint(), ToolTipIcon.None);

            // Neither task is awaited, so the constructor returns at once. The update check is
            // silent, so an up-to-date or offline start shows no dialog.
            _ = RefreshAccountAsync();
            _ = CheckForUpdateAsync(silent: true);
        }

        public void Invoke(Action a)
        {
            // The cast selects Control.Invoke(Delegate), which runs the action synchronously on
            // the UI thread; when already on that thread the action runs directly.
            if (invoker.InvokeRequired) invoker.Invoke((Delegate)a);
            else a();
        }

        private static Icon LoadIcon()
        {
            // GetManifestResourceStream returns null when the resource is absent, and the stock
            // application icon is used instead.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("obmeza.ico"))
                return s != null ? new Icon(s) : SystemIcons.Application;
        }

        public static string ShortcutHint()
        {
            string combo = Shortcut.Describe(Shortcut.Current);
            string hint = "Hold " + combo + " and speak. Let go to type.";
            // The hands-free hint is added unless the stored shortcut text contains "K32".
            if (Shortcut.Current.Contains("K32") == false)
                hint += " " + combo + " + Space for hands-free.";
            return hint;
        }

        private static void Open(string url)
        {
            // Only web links are opened; anything else could start a program.
            Uri uri;
            // A relative string or any scheme other than http and https, such as file:, returns
            // without starting anything.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;
            // Shell execute hands the link to the default browser; any failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // ----- Menu ---------------------------------------------------------

        private void BuildMenu()
        {
            var m = tray.ContextMenuStrip;
            m.Items.Clear();
            var s = Settings.Current;

            m.Items.Add(new ToolStripMenuItem(Session.SignedIn ? "Signed in as " + Session.Current.Email : "Not signed in") { Enabled = false });
            // Skipped when no limit is known, for instance after sign-out or before the first
            // successful account refresh.
            if (Session.SignedIn && limitSeconds > 0)
            {
                // Math.Max keeps overuse from going negative, and the division floors. With limit
                // 3600 and used 1000, this gives 2600 / 60 = 43, shown as "43 of 60"; with used
                // 3700 it shows "0 of 60".
                int leftMin = Math.Max(0, limitSeconds - usedSeconds) / 60;
                m.Items.Add(new ToolStripMenuItem("Minutes left this month: " + leftMin + " of " + (limitSeconds / 60)) { Enabled = false });
            }
            // Signing out also zeroes the counters, so the minutes line disappears and the tooltip
            // says not signed in.
            m.Items.Add(Session.SignedIn
                ? new ToolStripMenuItem("Sign out", null, (a, b) => { Session.Clear(); usedSeconds = limitSeconds = 0; UpdateTooltip(); })
                : new ToolStripMenuItem("Sign in with Google…", null, async (a, b) => await SignInAsync()));
            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(new ToolStripMenuItem("Dictionary…", null, (a, b) => new DictionaryForm(appIcon).Show()));

            // ----- Talk shortcut: hold a chord, or hold Right Alt.
            var talk = new ToolStripMenuItem("Talk shortcut");
            var current = Shortcut.Current;
            // Custom means the shortcut matches neither preset, and only then is the third item
            // checked and labelled with the current combination.
            bool custom = !Shortcut.Same(current, Shortcut.CtrlWin) && !Shortcut.Same(current, Shortcut.RightAlt);
            talk.DropDownItems.Add(Radio("Hold Ctrl + Win", Shortcut.Same(current, Shortcut.CtrlWin), () => Shortcut.Set(Shortcut.CtrlWin)));
            talk.DropDownItems.Add(Radio("Hold Right Alt", Shortcut.Same(current, Shortcut.RightAlt), () => Shortcut.Set(Shortcut.RightAlt)));
            talk.DropDownItems.Add(Radio(custom ? "Hold " + Shortcut.Describe(current) + " (change…)" : "Choose my own…", custom, () =>
            {
                // The dialog receives the live keyboard hook. A confirmation balloon appears only
                // when the dialog returns OK.
                using (var f = new ShortcutForm(appIcon, keys))
                    if (f.ShowDialog() == DialogResult.OK)
                        tray.ShowBalloonTip(3000, "Shortcut saved", ShortcutHint(), ToolTipIcon.None);
            }));
            m.Items.Add(talk);

            var lang = new ToolStripMenuItem("Language");
            // The language is stored as a code string and saved at once; each radio item is
            // checked by comparing with that code.
            lang.DropDownItems.Add(Radio("English (India)", s.Language == "en-IN", () => { s.Language = "en-IN"; Settings.Save(); }));
            lang.DropDownItems.Add(Radio("Hindi / Hinglish", s.Language == "hi-IN", () => { s.Language = "hi-IN"; Settings.Save(); }));
            m.Items.Add(lang);

            m.Items.Add(Check("Best accuracy (a little slower)", s.BestAccuracy, v => { s.BestAccuracy = v; Settings.Save(); }));
            m.Items.Add(Check("Sounds", s.Sounds, v => { s.Sounds = v; Settings.Save(); }));
            // The check state is read from the installer's current setting each time the menu
            // opens, not from Settings, and errors from changing it are ignored.
            m.Items.Add(Check("Start with Windows", Installer.StartsWithWindows(), v => { try { Installer.SetStartWithWindows(v); } catch { } }));
            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(new ToolStripMenuItem("How to use Obmeza", null, (a, b) => ShowWelcome()));
            m.Items.Add(new ToolStripMenuItem("Check for updates", null, async (a, b) => await CheckForUpdateAsync(silent: false)));
            m.Items.Add(new ToolStripMenuItem("About Obmeza " + AppVersion.ToString(3), null, (a, b) => Open("https://obmeza.example")));
            m.Items.Add(new ToolStripMenuItem("Send feedback…", null, async (a, b) => await SendFeedback()));
            // Account deletion is offered only while signed in.
            if (Session.SignedIn)
                m.Items.Add(new ToolStripMenuItem("Delete my account…", null, async (a, b) => await DeleteAccount()));
            m.Items.Add(new ToolStripMenuItem("Uninstall Obmeza…", null, (a, b) => Uninstall()));
            // ExitThread ends the message loop through ExitThreadCore below.
            m.Items.Add(new ToolStripMenuItem("Quit Obmeza", null, (a, b) => ExitThread()));
        }

        /// <summary>
        /// No CheckOnClick here, because the menu is rebuilt on its next opening and the check
        /// marks then follow the saved state.
        /// </summary>
        private static ToolStripMenuItem Radio(string text, bool on, Action pick)
        {
            return new ToolStripMenuItem(text, null, (a, b) => pick()) { Checked = on };
        }

        private static ToolStripMenuItem Check(string text, bool on, Action<bool> set)
        {
            var item = new ToolStripMenuItem(text) { Checked = on, CheckOnClick = true };
            // CheckOnClick has already flipped Checked, so the handler receives the new value.
            item.CheckedChanged += (a, b) => set(item.Checked);
            return item;
        }

        private void UpdateTooltip()
        {
            string t = "Obmeza";
            if (!Session.SignedIn) t += " – not signed in";
            else if (limitSeconds > 0) t += " – " + (Math.Max(0, limitSeconds - usedSeconds) / 60) + " min left";
            // Cut to 63 characters, the tooltip length NotifyIcon accepts.
            tray.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        }

        // ----- Welcome / first run ------------------------------------------

        // Opens (or raises) the single welcome window: the first-run walkthrough and
        // the thing left clicking the tray icon brings back later.
        private void ShowWelcome()
        {
            // Only one welcome window exists at a time; a second request brings the open one to
            // the front.
            if (welcome != null && !welcome.IsDisposed) { welcome.Activate(); return; }
            welcome = new WelcomeForm(appIcon, async () => await SignInAsync());
            welcome.FormClosed += (s, e) => { Settings.Current.WelcomeShown = true; Settings.Save(); };
            welcome.Show();
            welcome.Activate();
        }

        public async Task SignInAsync()
        {
            // Cancelling the earlier token makes that earlier call end in the
            // TaskCanceledException handler below without a message.
            signIn?.Cancel();
            signIn = new CancellationTokenSource();
            try
            {
                await Cloud.SignInAsync(signIn.Token);
                tray.ShowBalloonTip(3000, "Signed in to Obmeza", ShortcutHint(), ToolTipIcon.None);
                welcome?.RefreshState();
                await RefreshAccountAsync();
                // Dictionary sync failures are ignored, so they never appear as a failed sign-in.
                try { await Dictionary.SyncFromAccountAsync(); } catch { }
            }
            catch (TaskCanceledException) { /* closed the window, or started another sign-in */ }
            catch (Exception ex)
            {
                MessageBox.Show("Sign-in didn't work: " + ex.Message, "Obmeza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async Task RefreshAccountAsync()
        {
            // Signed out, there is nothing to fetch, so only the tooltip is refreshed.
            if (!Session.SignedIn) { UpdateTooltip(); return; }
            try
            {
                var r = await Cloud.InfoAsync();
                usedSeconds = r.UsedSeconds;
                limitSeconds = r.LimitSeconds;
                try { await Dictionary.SyncFromAccountAsync(); } catch { }
            }
            catch { /* offline is fine - the last numbers stay */ }
            // Runs whether or not the fetch succeeded, using whichever counters are current.
            UpdateTooltip();
        }

        // ----- Updates -------------------------------------------------------

        private async Task CheckForUpdateAsync(bool silent)
        {
            try
            {
                var info = await Cloud.LatestVersionAsync();
                // The check time is saved even when the server returns no version information.
                Settings.Current.LastUpdateCheck = DateTime.UtcNow;
                Settings.Save();
                if (info == null) return;

                // A version string that Version cannot parse throws and lands in the catch below.
                var latest = new Version((string)info["version"]);
                // The server's url is used for the balloon click, with the site download page as
                // the fallback when it is missing. It is kept only when an update is offered.
                updateUrl = latest > AppVersion ? (string)info["url"] ?? "https://obmeza.example/windows" : null;
                // For example, a server version of 1.4.0 against a running 1.3.2 shows the
                // balloon, and an equal version reports up to date only on a manual check.
                if (latest > AppVersion)
                {
                    tray.ShowBalloonTip(8000, "Obmeza " + latest.ToString(3) + " is ready", "Click here to download it, then open the file to update.", ToolTipIcon.Info);
                }
                else if (!silent)
                {
                    MessageBox.Show("You have the latest Obmeza (" + AppVersion.ToString(3) + ").", "Obmeza");
                }
            }
            catch
            {
                // Silent checks at startup fail without any dialog.
                if (!silent) MessageBox.Show("Couldn't check for updates right now.", "Obmeza");
            }
        }

        // ----- Keyboard: hold to talk, hands-free, escape --------------------

        private void OnHoldStart()
        {
            // During hands-free, a new hold does not start anything; releasing it will finish the
            // recording.
            if (state == State.Recording && handsFree) { finishOnRelease = true; return; }
            if (state != State.Idle) return;
            Start();
        }

        private void OnHoldEnd()
        {
            if (state != State.Recording) return;
            // Traced: a plain hold released after 200 ms cancels quietly, while one released after
            // 2 s finishes; a hands-free recording ignores the release.
            if (finishOnRelease) { finishOnRelease = false; Finish(); return; }
            if (handsFree) return;                                   // hands-free recordings end on the tap
            if (held.ElapsedMilliseconds < 350) Cancel(silent: true); // a tap on its own, not a talk
            else Finish();
        }

        private void OnHandsFree()
        {
            // Start may leave the state Idle (not signed in, no microphone), so the second check
            // turns on hands-free only if recording really began, including one already started by
            // a hold.
            if (state == State.Idle) Start();
            if (state == State.Recording) { handsFree = true; Beep(880); }
        }

        private void OnOtherKey()
        {
            // Another key early in a hold isn't a talk gesture - just let go.
            if (state == State.Recording && !handsFree && held.ElapsedMilliseconds < 1200)
                Cancel(silent: true);
        }

        private void Start()
        {
            // Signed-out users get the welcome window and a prompt instead of a recording.
            if (!Session.SignedIn)
            {
                ShowWelcome();
                tray.ShowBalloonTip(4000, "Sign in to Obmeza", "Sign in with Google to start voice typing.", ToolTipIcon.Info);
                return;
            }

            target = Inserter.Capture();    // remember where the words are going, before anything shows
            // Any stream left from an earlier start is disposed before the new one replaces it.
            live?.Dispose();
            live = new LiveStream();
            // The lambda captures this local rather than the field, so it starts this stream even
            // if live is reassigned or cleared meanwhile.
            LiveStream startingLive = live;
            _ = Task.Run(() => startingLive.StartAsync(target.AppHint));

            // A false return is reported as a missing microphone, and the stream opened above is
            // discarded.
            if (!recorder.Start())
            {
                live.Dispose();
                live = null;
                pill.ShowMessage("No microphone found. Check your mic and try again.", target.Window, 3000);
                return;
            }
            // The state and the fields it depends on are set only after the recorder has started,
            // so a failed start leaves everything Idle.
            state = State.Recording;
            keys.Recording = true;
            handsFree = false;
            finishOnRelease = false;
            held.Restart();
            pill.ShowListening(target.Window);
            maxLength.Start();
            Beep(660);
        }

        private void Cancel(bool silent = false)
        {
            // Only a recording can be cancelled; during Busy, Escape and the pill's cancel have no
            // effect.
            if (state != State.Recording) return;
            maxLength.Stop();
            recorder.Stop();
            recorder.DeleteFiles();
            live?.Cancel();
            live = null;
            state = State.Idle;
            keys.Recording = false;
            pill.HidePill();
            if (!silent) Beep(330);
        }

        private async void Finish()
        {
            if (state != State.Recording) return;
            maxLength.Stop();
            // Stop returns the recording length in milliseconds, used for the short-clip test and
            // the upload call.
            long ms = recorder.Stop();
            state = State.Busy;
            keys.Recording = false;
            Beep(520);

            // The stream is moved into a local and the field cleared, so late audio chunks are no
            // longer sent and a new Start cannot affect this transcription.
            LiveStream stream = live;                // the live connection Start opened
            live = null;

            // Either test skips the server. A 400 ms clip reports "Too short" unless it is also
            // quiet, in which case the quiet message wins.
            if (ms < 500 || recorder.Loudest < 300)
            {
                // Too quiet or too short to be speech - not worth a round trip.
                stream?.Cancel();
                state = State.Idle;
                recorder.DeleteFiles();
                pill.ShowMessage(recorder.Loudest < 300 ? "Didn't hear anything. Is the right mic selected?"
                                                        : "Too short. Hold the keys while you speak.",
                                 target?.Window ?? IntPtr.Zero, 2500);
                return;
            }

            pill.ShowBusy();
            // With no captured target, the app hint is an empty string.
            string app = target?.AppHint ?? "";
            try
            {
                // The network work runs on a pool thread. The code after this await runs on the UI
                // thread again, because the await captures the UI context.
                Cloud.Result result = await Task.Run(async () =>
                {
                    // Finishing the live connection reads the total it transcribed.
                    if (stream != null)
                    {
                        // A null answer from the stream sends control on to the one-shot upload of
                        // the recorded file.
                        JObject done = await stream.FinishAsync(4000);
                        stream.Dispose();
                        if (done != null)
                            return new Cloud.Result
                            {
                                Text = (string)done["text"] ?? "",
                                UsedSeconds = (int?)done["used_seconds"] ?? 0,
                                LimitSeconds = (int?)done["limit_seconds"] ?? 0
                            };
                        // No answer - fall through to the one-shot call on the recorded file.
                    }

                    // AudioFile being null is reported as a failed recording through the same
                    // CloudException path as server errors.
                    string path = recorder.AudioFile;
                    if (path == null) throw new Cloud.CloudException("audio", "Recording failed. Try again.");
                    return await Cloud.TranscribeAsync(path, true, ms, app);
                });
                // Counters from the server replace the local ones after every transcription, so
                // the menu and tooltip stay current.
                usedSeconds = result.UsedSeconds;
                limitSeconds = result.LimitSeconds;
                UpdateTooltip();

                // The text is trimmed first, so whitespace-only results count as no words.
                string text = Dictionary.Fix((result.Text ?? "").Trim());
                pill.HidePill();
                // The final argument is false only for the app hint "com.whatsapp".
                if (text.Length > 0) Inserter.Paste(target, text, app != "com.whatsapp");
                else pill.ShowMessage("Didn't catch any words. Try again.", target?.Window ?? IntPtr.Zero, 2500);
            }
            catch (Cloud.CloudException e)
            {
                pill.ShowMessage(e.Message, target?.Window ?? IntPtr.Zero, 4000);
                // The error code "sign_in" also opens the welcome window so the user can sign in
                // again.
                if (e.Code == "sign_in") ShowWelcome();
            }
            catch (Exception)
            {
                // Any other failure, including a stream error, is reported as a connection
                // problem.
                pill.ShowMessage("No internet? Obmeza couldn't reach its server.", target?.Window ?? IntPtr.Zero, 4000);
            }
            finally
            {
                // Runs on every path, so the recording files are removed and new recordings are
                // allowed again even after an error.
                recorder.DeleteFiles();
                state = State.Idle;
            }
        }

        // ----- Side jobs -----------------------------------------------------

        private static void Beep(int hz)
        {
            if (!Settings.Current.Sounds) return;
            // Console.Beep blocks for its duration, so it runs on a pool thread; a failure, such
            // as no beep support, is ignored.
            ThreadPool.QueueUserWorkItem(_ => { try { Console.Beep(hz, 60); } catch { } });
        }

        private async Task SendFeedback()
        {
            using (var f = new Form { Text = "Send feedback to Obmeza", Icon = appIcon, ClientSize = new Size(440, 260), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10F) })
            {
                var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(16, 16), Size = new Size(408, 180) };
                var send = new Button { Text = "Send", DialogResult = DialogResult.OK, Location = new Point(324, 210), Size = new Size(100, 34) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(216, 210), Size = new Size(100, 34) };
                f.Controls.AddRange(new Control[] { box, send, cancel });
                // No accept button, so Enter adds a new line in the multiline box instead of
                // sending.
                f.AcceptButton = null; f.CancelButton = cancel;
                // Cancelling or leaving the box blank sends nothing.
                if (f.ShowDialog() != DialogResult.OK || box.Text.Trim().Length == 0) return;
                try { await Cloud.SendFeedbackAsync(box.Text.Trim(), AppVersion.ToString(3)); tray.ShowBalloonTip(3000, "Thanks!", "Your feedback reached the Obmeza team.", ToolTipIcon.None); }
                catch (Exception e) { MessageBox.Show(e.Message, "Obmeza"); }
            }
        }

        private async Task DeleteAccount()
        {
            DialogResult r = MessageBox.Show("This permanently deletes your Obmeza account, your dictionary and your voice-typing minutes, on every device. It can't be undone.", "Delete your Obmeza account?", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.OK) return;
            // After the server deletes the account, the local dictionary cache and counters are
            // also cleared.
            try { await Cloud.DeleteAccountAsync(); Dictionary.ForgetCache(); usedSeconds = limitSeconds = 0; UpdateTooltip(); MessageBox.Show("Your Obmeza account has been deleted.", "Obmeza"); }
            catch (Exception e) { MessageBox.Show(e.Message, "Obmeza"); }
        }

        private void Uninstall()
        {
            DialogResult r = MessageBox.Show("Remove Obmeza from this PC? Your account and dictionary stay safe online.", "Uninstall Obmeza", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r != DialogResult.OK) return;
            // The app quits even if uninstalling throws.
            try { Installer.Uninstall(); } catch { }
            ExitThread();
        }

        // ----- Shutdown ------------------------------------------------------

        protected override void ExitThreadCore()
        {
            // The hook and recorder are released before the tray icon is hidden and disposed;
            // hiding first keeps a stale icon from lingering in the notification area.
            try { keys.Dispose(); } catch { }
            try { recorder.Dispose(); } catch { }
            tray.Visible = false;
            tray.Dispose();
            pill.Dispose();
            base.ExitThreadCore();
        }
    }
}
