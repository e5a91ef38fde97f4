/*
 * Covers starting the app and its tray menu: the welcome window on first run, settings and the
 * Windows Run key, uninstalling, About links and Quit. Each test starts the app through the
 * harness. Settings are checked both in settings.json and in Settings.Current. Tests where the app
 * quits itself clear Desk.App instead of calling Desk.Stop.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Obmeza.Tests;

public class StartTests
{
    [Fact]
    public void FirstStartShowsTheWelcomeWindowUntilItIsClosedOnce()
    {
        Desk.Start(firstRun: true);
        var welcome = Desk.Ui(() => Application.OpenForms.OfType<WelcomeForm>().SingleOrDefault());
        Assert.NotNull(welcome);
        Desk.Ui(() => welcome.Close());
        // Closing the window records WelcomeShown, so the next start below opens none and shows
        // the running balloon instead.
        Assert.True(Settings.Current.WelcomeShown);

        Desk.Start();
        Assert.Empty(Desk.Ui(() => Application.OpenForms.OfType<WelcomeForm>().ToList()));
        Assert.StartsWith("Hold Ctrl + Win and speak.", Desk.Balloon("Obmeza is running"));
        Desk.Stop();
    }

    [Fact]
    public void TraySettingsAreSavedAndStartWithWindowsWritesTheRunKey()
    {
        Desk.Start();
        foreach (var item in new[] { "Best accuracy", "Hindi", "Learn from my corrections", "Sounds", "Start with Windows" })
            Desk.Ui(Desk.Item(item).PerformClick);
        // Read back from the file on disk, so the check is on what was saved, not only on memory.
        var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(Settings.DataDir, "settings.json")));
        Assert.True(saved.BestAccuracy && saved.Language == "hi-IN" && !saved.LearnCorrections && !saved.Sounds && saved.StartWithWindows);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Program.CurrentExe + "\"", run.GetValue("Obmeza"));

        // A second click turns each one back.
        foreach (var item in new[] { "Best accuracy", "English", "Learn from my corrections", "Sounds", "Start with Windows" })
            Desk.Ui(Desk.Item(item).PerformClick);
        Assert.False(Installer.StartsWithWindows());
        // Clicking English sets the language back to en-IN.
        Assert.Equal("en-IN", Settings.Current.Language);
        Assert.True(Settings.Current.LearnCorrections && Settings.Current.Sounds && !Settings.Current.BestAccuracy);
        Desk.Stop();
    }

    [Fact]
    public void UninstallSignsOutRemovesTheStartupEntryNamesTheFolderAndQuits()
    {
        Desk.SignIn();
        Installer.SetStartWithWindows(true);
        var app = Desk.Start();
        Desk.Click("Uninstall Obmeza");
        // Desk.Answer returns each message box's text in order: the confirmation first, then the
        // closing notice with the folder path.
        Assert.StartsWith("Remove Obmeza from this PC?", Desk.Answer());
        Assert.Equal("You're signed out. To finish, delete this folder:\n\n" + Program.AppDir, Desk.Answer());
        // The keyboard hook is removed once the app has quit.
        Assert.True(Desk.Wait(() => !app.Keys.Installed));
        Assert.False(Session.SignedIn);
        Assert.False(Installer.StartsWithWindows());
        Desk.App = null;
    }

    [Fact]
    public void AboutShowsTheVersionOpensOnlyWebLinksAndQuitEnds()
    {
        var app = Desk.Start();
        Assert.Equal("About Obmeza 1.0.0", Desk.Item("About").Text);
        // A link that names a program is never started.
        var script = Path.Combine(Desk.Dir, "run.sh");
        File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.ran\"\n");
        Desk.Run("chmod", "+x " + script);
        // Calls the private static Open directly with the path of a local executable script.
        typeof(TrayApp).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { script });
        System.Threading.Thread.Sleep(500);
        // The script would create a .ran file beside itself if it ran, so no such file shows that
        // Open launched nothing.
        Assert.False(File.Exists(script + ".ran"));

        Desk.Click("Quit Obmeza");
        Assert.True(Desk.Wait(() => !app.Keys.Installed));
        // Quitting also hides the tray icon.
        Assert.False(Desk.Get<NotifyIcon>("tray").Visible);
        Desk.App = null;
    }
}
