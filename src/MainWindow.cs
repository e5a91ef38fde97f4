using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Obmeza;

// The window behind the tray icon, in the welcome window's colours: Home (minutes, history), Dictionary, Account.
sealed class MainWindow : Form
{
    // The app's palette, which the pill and the shortcut window use too.
    public static readonly Color Indigo = Color.FromArgb(30, 20, 70), Violet = Color.FromArgb(91, 43, 224),
        Lavender = Color.FromArgb(217, 210, 245), Deep = Color.FromArgb(44, 32, 98);
    static readonly string[] Sections = { "home", "dictionary", "account" };

    readonly TrayApp app;
    readonly Panel[] pages = new Panel[3];
    readonly Button[] nav = new Button[3];
    readonly Label minutes = Caption("", 20, 60, 520), email = Caption("", 20, 60, 520);
    readonly ListView history = List(("When", 110), ("App", 110), ("Text", 296)), words = List(("Word", 160), ("Heard as", 356));
    readonly Button signIn;

    public MainWindow(TrayApp app)
    {
        this.app = app;
        Text = "Obmeza"; Icon = app.AppIcon; StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(720, 460); BackColor = Indigo; ForeColor = Color.White; Font = new Font("Segoe UI", 10F);

        Controls.Add(new Panel { BackColor = Deep, Size = new Size(160, 460) });
        for (int i = 0; i < 3; i++)
        {
            int n = i;
            nav[i] = Btn(char.ToUpper(Sections[i][0]) + Sections[i].Substring(1), 12, 20 + i * 44, 136, (s, e) => ShowPage(n));
            pages[i] = new Panel { Location = new Point(160, 0), Size = new Size(560, 460) };
            pages[i].Controls.Add(new Label { Text = nav[i].Text, Font = new Font("Segoe UI Semibold", 16F), AutoSize = true, Location = new Point(16, 16) });
        }
        Controls.AddRange(nav);
        Controls.AddRange(pages);
        nav.ToList().ForEach(b => b.BringToFront());

        history.SetBounds(20, 96, 520, 344);
        pages[0].Controls.AddRange(new Control[] { minutes, history });

        words.SetBounds(20, 96, 520, 290);
        words.DoubleClick += (s, e) => EditWord(false);
        pages[1].Controls.AddRange(new Control[] {
            Caption("Obmeza types each word whenever it hears one of its heard-as forms.", 20, 60, 520), words,
            Btn("Add…", 20, 404, 100, (s, e) => EditWord(true)),
            Btn("Edit…", 130, 404, 100, (s, e) => EditWord(false)),
            Btn("Remove", 240, 404, 100, (s, e) => { if (Chosen() is Dictionary.Entry w) { Dictionary.Remove(w.Word); DictionaryChanged(); } }) });

        // Sign-out closes this window (TrayApp.SignOut); a sign-in reloads it (TrayApp.SignInAsync).
        signIn = Btn("", 20, 100, 240, async (s, e) => { if (Session.SignedIn) app.SignOut(); else await app.SignInAsync(); });
        pages[2].Controls.AddRange(new Control[] { email, signIn,
            Btn("Refresh", 20, 144, 240, async (s, e) => { await app.ReloadAccountAsync(); Reload(); }),
            Btn("Change shortcut…", 20, 188, 240, (s, e) => app.ChangeShortcut()),
            Btn("Check for updates", 20, 232, 240, async (s, e) => await app.CheckForUpdatesAsync()),
            Btn("How to use", 20, 276, 240, (s, e) => app.ShowMainWelcome()),
            Btn("Delete my account…", 20, 348, 240, async (s, e) => { await app.DeleteAccountAsync(); Reload(); }) });
        Reload();
    }

    public void ShowSection(string? name)
    {
        ShowPage(Math.Max(0, Array.IndexOf(Sections, name)));
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void ShowPage(int n)
    {
        for (int i = 0; i < 3; i++) { pages[i].Visible = i == n; nav[i].BackColor = i == n ? Violet : Deep; }
    }

    public void Reload()
    {
        HistoryChanged();
        DictionaryChanged();
        email.Text = Session.SignedIn ? "Signed in as " + Session.Current!.Email : "Not signed in.";
        signIn.Text = Session.SignedIn ? "Sign out" : "Sign in with Google";
    }

    public void HistoryChanged()
    {
        // Minutes left as the tray's tooltip counts them.
        minutes.Text = app.LimitSeconds > 0 ? $"{app.UsedSeconds / 60} of {app.LimitSeconds / 60} minutes used, " +
            $"{Math.Max(0, app.LimitSeconds - app.UsedSeconds) / 60} left" : "Minutes show once Obmeza reaches your account.";
        Fill(history, History.All().Select(h => new ListViewItem(new[] { h.At.ToLocalTime().ToString("d MMM HH:mm"), h.App, h.Text })));
    }

    public void DictionaryChanged() =>
        Fill(words, Dictionary.All().Select(w => new ListViewItem(new[] { w.Word, string.Join(", ", w.HeardAs) }) { Tag = w }));

    static void Fill(ListView v, System.Collections.Generic.IEnumerable<ListViewItem> items)
    {
        v.BeginUpdate(); v.Items.Clear(); v.Items.AddRange(items.ToArray()); v.EndUpdate();
    }

    Dictionary.Entry? Chosen() => words.SelectedItems.Count > 0 ? (Dictionary.Entry)words.SelectedItems[0].Tag : null;

    // Add (or edit the chosen word) through a small dialog: the word, and its heard-as forms comma-separated.
    void EditWord(bool add)
    {
        var old = add ? null : Chosen();
        if (!add && old == null) return;
        using var f = new Form { Text = add ? "Add a word" : "Edit a word", Icon = Icon, ClientSize = new Size(400, 200), BackColor = Indigo,
            ForeColor = Color.White, Font = Font, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var word = new TextBox { Text = old?.Word ?? "", Location = new Point(16, 36), Size = new Size(368, 26) };
        var heard = new TextBox { Text = string.Join(", ", old?.HeardAs ?? new()), Location = new Point(16, 102), Size = new Size(368, 26) };
        var ok = Btn("Save", 284, 150, 100, (s, e) => { });
        var cancel = Btn("Cancel", 176, 150, 100, (s, e) => { });
        ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
        f.Controls.AddRange(new Control[] { Caption("Word, as it should be typed", 16, 12, 368), word,
            Caption("Heard as (comma-separated)", 16, 78, 368), heard, ok, cancel });
        f.AcceptButton = ok; f.CancelButton = cancel;
        if (f.ShowDialog(this) != DialogResult.OK || word.Text.Trim().Length == 0) return;
        Dictionary.Put(word.Text, heard.Text.Split(','), old?.Word);
        DictionaryChanged();
    }

    static Label Caption(string text, int x, int y, int width) =>
        new() { Text = text, ForeColor = Lavender, AutoSize = false, Size = new Size(width, 24), Location = new Point(x, y) };

    static Button Btn(string text, int x, int y, int width, EventHandler click)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Violet, ForeColor = Color.White,
            Size = new Size(width, 34), Location = new Point(x, y), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0;
        b.Click += click;
        return b;
    }

    static ListView List(params (string name, int width)[] columns)
    {
        var v = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Deep, ForeColor = Color.White, BorderStyle = BorderStyle.None };
        foreach (var (name, width) in columns) v.Columns.Add(name, width);
        return v;
    }
}
