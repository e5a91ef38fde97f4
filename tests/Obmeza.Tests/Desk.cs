using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obmeza.Tests;

// The program as a user meets it here: one UI thread with a message loop, a TrayApp on it, and the
// desktop stand-in's folder (keys FIFO, text box file) that stubs/test prepares.
static class Desk
{
    public static readonly string Dir = Environment.GetEnvironmentVariable("OBMEZA_DESKTOP")!;
    public static readonly string Repo = FindRepo();
    public static TrayApp? App;
    static readonly Control ui = StartUiThread();

    static string FindRepo()
    {
        var d = Path.GetDirectoryName(typeof(Desk).Assembly.Location);
        while (!File.Exists(Path.Combine(d, "Obmeza.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }

    static Control StartUiThread()
    {
        Control? c = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c!;
    }

    public static T Ui<T>(Func<T> f) => (T)ui.Invoke(f);
    public static void Ui(Action a) => ui.Invoke(a);

    // One TrayApp at a time, as the program runs one.
    public static TrayApp Start(bool firstRun = false)
    {
        Stop();
        Field = "";
        return App = Ui(() => new TrayApp(firstRun));
    }

    public static void Stop()
    {
        if (App != null) Ui(() => App.ExitThread());
        App = null;
        Ui(() => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); });
    }

    public static void Key(int vk, bool down)
    {
        var line = System.Text.Encoding.ASCII.GetBytes((down ? "down " : "up ") + vk + "\n");
        using var fifo = new FileStream(Path.Combine(Dir, "keys"), FileMode.Open, FileAccess.Write);
        fifo.Write(line, 0, line.Length);
    }

    // Presses the keys in order and lets go in reverse, e.g. Tap(17, 91) for Ctrl + Win.
    public static void Tap(params int[] vks)
    {
        foreach (var vk in vks) Key(vk, true);
        foreach (var vk in vks.Reverse()) Key(vk, false);
    }

    public static string Field
    {
        get => File.Exists(Path.Combine(Dir, "field")) ? File.ReadAllText(Path.Combine(Dir, "field")) : "";
        set => File.WriteAllText(Path.Combine(Dir, "field"), value);
    }

    public static bool Wait(Func<bool> until, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!until()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
        return true;
    }

    // A private field of the running app, e.g. Get<Pill>("pill").
    public static T Get<T>(string field) => (T)typeof(TrayApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(App);

    // A tray menu item (or one of its submenu items) by the start of its text.
    public static ToolStripMenuItem Item(string text) => Ui(() => Get<NotifyIcon>("tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>()
        .SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>())).First(i => i.Text.StartsWith(text)));

    // Clicks without waiting, since the click may open a modal dialog.
    public static void Click(string text)
    {
        var item = Item(text);
        ui.BeginInvoke((Action)item.PerformClick);
    }

    static Form? Open(string typeName) => Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == typeName));

    static string Private(Form f, string name) => (string)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);

    // Waits for a message box, answers it and returns its text.
    public static string Answer(DialogResult result = DialogResult.OK)
    {
        Form? box = null;
        Assert.True(Wait(() => (box = Open("MessageBoxForm")) != null), "no message box");
        var text = Private(box!, "msgbox_text");
        Ui(() => box!.DialogResult = result);
        return text;
    }

    // Waits for the tray balloon with this title, closes it (or clicks it, as the user does) and
    // returns its text.
    public static string Balloon(string title, bool click = false)
    {
        Form? b = null;
        Assert.True(Wait(() => (b = Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f =>
            f.GetType().Name == "BalloonWindow" && Private(f, "title").StartsWith(title)))) != null), "no balloon " + title);
        var text = Private(b!, "text");
        if (click) Ui(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(b, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) }));
        else Ui(() => b!.Close());
        return text;
    }

    // A run that hasn't ended in a minute fails the test instead of hanging it.
    public static void Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
    }

    // What the microphone stand-in plays: espeak-ng saying the words as 16 kHz mono 16-bit, with a
    // moment of quiet room before and after, so the voice gate can measure the room.
    public static string Speech(string name, string words)
    {
        var wav = Path.Combine(Path.GetTempPath(), "obmeza-" + name + ".wav");
        Run("espeak-ng", $"-w {wav}.raw.wav \"{words}\"");
        Run("sox", $"{wav}.raw.wav -r 16000 -c 1 -b 16 {wav} pad 0.2 0.5");
        return wav;
    }

    // Signs in the way a user does here (the launcher and the browser stand-in), then takes the
    // session it saved into this process.
    public static void SignIn()
    {
        if (Session.SignedIn) return;
        Run("dotnet", $"\"{Path.Combine(Repo, "bin/stubs/signin/signin.dll")}\" \"{typeof(TrayApp).Assembly.Location}\"");
        Session.Save(JsonConvert.DeserializeObject<Session>(File.ReadAllText(Path.Combine(Settings.DataDir, "session.json"))));
    }
}
