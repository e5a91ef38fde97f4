/*
 * Builds the welcome dialog: a logo, a headline, three numbered steps that quote the current
 * shortcut, an account line, a Google sign-in button, a start-with-Windows checkbox and Done.
 * Clicking sign-in disables the button and awaits the signIn delegate given to the constructor,
 * then calls RefreshState. RefreshState sets the account line and the button from
 * Session.SignedIn. It also runs at the end of construction, and when called from another thread
 * it re-posts itself to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obmeza;

internal sealed class WelcomeForm : Form
{
  private static readonly Color Indigo = Color.FromArgb(30, 20, 70);
  private static readonly Color Violet = Color.FromArgb(91, 43, 224);
  private static readonly Color Lavender = Color.FromArgb(217, 210, 245);

  private readonly Func<Task> signIn;
  private readonly Button signInButton;
  private readonly Label account;

  public WelcomeForm(Icon icon, Func<Task> signIn)
  {
    this.signIn = signIn;
    Text = "Obmeza";
    Icon = icon; FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
    // Designed at 96dpi and scaled to the monitor's DPI.
    AutoScaleMode = AutoScaleMode.Dpi;
    AutoScaleDimensions = new SizeF(96f, 96f);
    // Every Location and Size below is a hand-placed 96dpi coordinate inside this 460 by 560
    // client area.
    ClientSize = new Size(460, 560);
    BackColor = Indigo; ForeColor = Color.White;
    Font = new Font("Segoe UI", 10F);

    // The icon is taken at 128 pixels and zoomed down into a 72 pixel box, centred at x = (460 -
    // 72) / 2 = 194.
    var logo = new PictureBox { Image = new Icon(icon, 128, 128).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
      Size = new Size(72, 72), Location = new Point(194, 28), BackColor = Color.Transparent };
    var title = new Label { Text = "Talk instead of typing", Font = new Font("Segoe UI Semibold", 18F), AutoSize = false,
      TextAlign = ContentAlignment.MiddleCenter, Size = new Size(460, 40), Location = new Point(0, 108) };
    var blurb = new Label { Text = "Works in every app: email, WhatsApp, Word, Slack, your browser.\n" +
                                   "Obmeza fixes grammar and punctuation as it types.",
      ForeColor = Lavender, AutoSize = false, TextAlign = ContentAlignment.TopCenter,
      Size = new Size(420, 48), Location = new Point(20, 150) };

    var steps = new Panel { Location = new Point(28, 210), Size = new Size(404, 170), BackColor = Color.FromArgb(44, 32, 98) };
    AddStep(steps, 0, "1", "Click where you want to type");
    AddStep(steps, 1, "2", "Hold " + Shortcut.Describe(Shortcut.Current) + " and speak");
    AddStep(steps, 2, "3", "Let go. Your words appear, neatly written");
    // The tip sits inside the steps panel below the third row, which ends at 88 + 28 = 116. At y =
    // 128 its 36 pixel height ends at 164, within the panel's 170.
    var longMessageTip = new Label {
      Text = "Long message? " + Shortcut.Describe(Shortcut.Current) + " + Space for hands-free, then the shortcut again to finish. Esc cancels. Change the keys from the tray icon.",
      ForeColor = Lavender, Font = new Font("Segoe UI", 8.5F), AutoSize = false,
      Size = new Size(380, 36), Location = new Point(12, 128) };
    steps.Controls.Add(longMessageTip);

    account = new Label { ForeColor = Lavender, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
      Size = new Size(460, 24), Location = new Point(0, 392) };

    signInButton = new Button { Text = "Continue with Google", FlatStyle = FlatStyle.Flat,
      BackColor = Color.White, ForeColor = Indigo, Font = new Font("Segoe UI Semibold", 11F),
      Size = new Size(320, 46), Location = new Point(70, 420), Cursor = Cursors.Hand };
    signInButton.FlatAppearance.BorderSize = 0;
    // Disabling the button blocks a second sign-in while the first is awaited. The finally block
    // runs RefreshState whether signIn completes or throws, and that call re-enables the button
    // only if the session is still signed out.
    signInButton.Click += async (s, e) => { signInButton.Enabled = false;
      signInButton.Text = "Finish signing in in your browser…"; try { await signIn(); } finally { RefreshState(); } };

    // Same per-user switch the installer uses.
    var startup = new CheckBox { Text = "Start Obmeza with Windows", Checked = Installer.StartsWithWindows(),
      ForeColor = Lavender, AutoSize = true, Location = new Point(70, 480) };
    // Any error from changing the setting is ignored, so the dialog keeps running. The initial
    // check state comes from Installer.StartsWithWindows.
    startup.CheckedChanged += (s, e) => { try { Installer.SetStartWithWindows(startup.Checked); } catch { } };

    var done = new Button { Text = "Done", FlatStyle = FlatStyle.Flat, BackColor = Violet,
      ForeColor = Color.White, Size = new Size(100, 34), Location = new Point(332, 512), Cursor = Cursors.Hand };
    done.FlatAppearance.BorderSize = 0;
    done.Click += (s, e) => Close();

    var hint = new Label { Text = "Obmeza lives in the tray (by the clock).", ForeColor = Lavender,
      Font = new Font("Segoe UI", 8.5F), AutoSize = true, Location = new Point(28, 520) };

    Controls.AddRange(new Control[] { logo, title, blurb, steps, account, signInButton, startup, done, hint });
    RefreshState();
  }

  private static void AddStep(Panel panel, int i, string number, string text)
  {
    // Each row sits 38 pixels below the previous one: i = 0, 1, 2 gives y = 12, 50, 88, with the
    // 28 pixel badge and its label side by side.
    var badge = new Label { Text = number, TextAlign = ContentAlignment.MiddleCenter, BackColor = Violet,
      ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10F), Size = new Size(28, 28),
      Location = new Point(12, 12 + i * 38) };
    var label = new Label { Text = text, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
      Size = new Size(340, 28), Location = new Point(50, 12 + i * 38) };
    panel.Controls.Add(badge); panel.Controls.Add(label);
  }

  public void RefreshState()
  {
    // A call that arrives after the dialog has closed does nothing.
    if (IsDisposed) return;
    // A call from another thread is queued to the UI thread with BeginInvoke and returns at once.
    // The queued call then repeats both checks.
    if (InvokeRequired) { BeginInvoke((Action)RefreshState); return; }
    if (Session.SignedIn)
    {
      account.Text = "Signed in as " + Session.Current.Email;
      signInButton.Text = "You're all set: try it now"; signInButton.Enabled = false;
    }
    else
    {
      account.Text = "Sign in once to start (100 free minutes a month, more for teams).";
      signInButton.Text = "Continue with Google"; signInButton.Enabled = true;
    }
  }
}
