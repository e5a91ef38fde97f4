using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Obmeza;

// Asks for a new talk shortcut: the keys are read through the keyboard hook while this is open.
sealed class ShortcutForm : Form
{
    readonly KeyboardHook keys;
    readonly Label combo;
    readonly Button save;
    List<string>? captured;

    public ShortcutForm(Icon icon, KeyboardHook keys)
    {
        this.keys = keys;
        Text = "Talk shortcut";
        Icon = icon; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(380, 220);
        BackColor = MainWindow.Indigo; ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var title = new Label { Text = "Press your new talk shortcut", Font = new Font("Segoe UI Semibold", 14F), AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Size = new Size(380, 36), Location = new Point(0, 18) };
        var hint = new Label { Text = "Hold the keys together, then let go.", ForeColor = MainWindow.Lavender, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Size = new Size(380, 24), Location = new Point(0, 56) };
        combo = new Label { Text = "…", Font = new Font("Segoe UI Semibold", 16F), BackColor = MainWindow.Deep,
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(320, 52), Location = new Point(30, 90) };
        save = new Button { Text = "Save", Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = MainWindow.Violet,
            ForeColor = Color.White, Size = new Size(100, 34), Location = new Point(250, 166), Cursor = Cursors.Hand };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (s, e) => { Shortcut.Set(captured!); DialogResult = DialogResult.OK; };
        var cancel = new Button { Text = "Cancel", FlatStyle = FlatStyle.Flat, ForeColor = MainWindow.Lavender,
            Size = new Size(100, 34), Location = new Point(140, 166), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { title, hint, combo, save, cancel });

        keys.CaptureProgress += OnProgress;
        keys.Captured += OnCaptured;
    }

    void OnProgress(List<string> keysDown) => combo.Text = Shortcut.Describe(keysDown);

    void OnCaptured(List<string> combo)
    {
        captured = combo;
        OnProgress(combo);
        save.Enabled = true;
        // Listens again, so another press replaces this one until Save.
        keys.StartCapture();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        keys.StartCapture();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The hook outlives this window: stop swallowing keys and drop the handlers.
        keys.StopCapture();
        keys.CaptureProgress -= OnProgress;
        keys.Captured -= OnCaptured;
        base.OnFormClosed(e);
    }
}
