using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

namespace Obmeza.Tests;

// The jobs that rest on the servers, against the cloud stand-in that stubs/test starts.
public class CloudTests
{
    [Fact]
    public void SignInThroughTheBrowserShowsTheAccountInTheTray()
    {
        // Desk.SignIn returns at once while a session exists, so clearing it first makes this test
        // run the real browser sign-in.
        Session.Clear();
        // The browser first opens a spare connection to the callback and sends nothing on it.
        Environment.SetEnvironmentVariable("OBMEZA_SPARE_CONNECTION", "1");
        // The variable is reset in finally, so later tests in this process don't get the spare
        // connection even when sign-in throws.
        try { Desk.SignIn(); } finally { Environment.SetEnvironmentVariable("OBMEZA_SPARE_CONNECTION", null); }
        Assert.Contains("you@example.com", File.ReadAllText(Path.Combine(Settings.DataDir, "session.json")));
        Desk.Start();
        var tray = Desk.Get<NotifyIcon>("tray");
        Assert.Contains("Signed in as you@example.com", Desk.Ui(() => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList()));
        // The tooltip ends in "min left" only after a while, so it is polled for up to Desk.Wait's
        // 15-second default.
        Assert.True(Desk.Wait(() => Desk.Ui(() => tray.Text).EndsWith("min left")));
        Desk.Stop();
    }

    [Fact]
    public void CheckForUpdatesSaysLatestOffersANewerOneOrCannotCheck()
    {
        Desk.Start();
        Desk.Click("Check for updates");
        Assert.Equal("You have the latest Obmeza (1.0.0).", Desk.Answer());

        // A second stand-in offers 1.2.0; the program reads OBMEZA_CLOUD once, so it is pointed there.
        var cloud = typeof(Cloud).GetField("Override");
        var was = cloud.GetValue(null);
        var newer = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Desk.Repo, "bin/stubs/cloud/cloud.dll")}\" --urls http://127.0.0.1:5081 --latest 1.2.0")
            { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            cloud.SetValue(null, "http://127.0.0.1:5081");
            // Until the new process listens, the request fails and .Result throws; the catch turns
            // that into false so that polling goes on.
            Assert.True(Desk.Wait(() => { try { return Cloud.LatestVersionAsync().Result != null; } catch { return false; } }));
            Desk.Click("Check for updates");
            Assert.Equal("Click here to download it, then open the file to update.", Desk.Balloon("Obmeza 1.2.0 is ready"));
            // With the second server gone, the next check cannot reach it and has to report that
            // it couldn't check.
            newer.Kill();
            newer.WaitForExit();
            Desk.Click("Check for updates");
            Assert.Equal("Couldn't check for updates right now.", Desk.Answer());
        }
        finally
        {
            // The process may still be running if an assertion failed before the Kill in the try
            // block.
            if (!newer.HasExited) newer.Kill();
            cloud.SetValue(null, was);
            Desk.Stop();
        }
    }

    [Fact]
    public void FeedbackReachesTheTeamAndABlankOneIsNotSent()
    {
        Session.Clear();    // signed out, the publishable key carries it
        Desk.Start();
        var log = Path.Combine(Desk.Dir, "cloud.log");
        // cloud.log keeps lines from earlier runs and tests, so the count taken here lets the
        // check below skip them.
        var before = File.ReadAllLines(log).Count(l => l.StartsWith("feedback: "));
        Feedback("   ");
        Feedback("The pill is lovely");
        Assert.Equal("Your feedback reached the Obmeza team.", Desk.Balloon("Thanks!"));
        var sent = File.ReadAllLines(log).Where(l => l.StartsWith("feedback: ")).Skip(before).ToList();
        // Only one new line is allowed: the blank "   " message must not have been posted.
        Assert.Single(sent);
        Assert.Contains("\"message\":\"The pill is lovely\"", sent[0]);
        Desk.Stop();
    }

    // Fills in the tray's feedback dialog and presses Send.
    static void Feedback(string text)
    {
        Desk.Click("Send feedback");
        Form? form = null;
        Assert.True(Desk.Wait(() => (form = Desk.Ui(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Send feedback to Obmeza"))) != null));
        Desk.Ui(() =>
        {
            form!.Controls.OfType<TextBox>().Single().Text = text;
            form.Controls.OfType<Button>().Single(b => b.Text == "Send").PerformClick();
        });
        // The dialog has to close after both the blank and the real message, or this wait fails.
        Assert.True(Desk.Wait(() => Desk.Ui(() => form!.IsDisposed)));
    }

    [Fact]
    public async Task UsedUpMinutesAreRefusedUntilTheAccountIsDeleted()
    {
        Desk.SignIn();
        await Cloud.PushDictionaryAsync("[{\"Word\":\"Obmeza\"}]");
        var wav = Wav();
        while ((await Cloud.InfoAsync()).UsedSeconds < 6000) await Cloud.TranscribeAsync(wav, true, 600000, "notepad");
        Assert.Equal("quota", (await Assert.ThrowsAsync<Cloud.CloudException>(() => Cloud.TranscribeAsync(wav, true, 1000, "notepad"))).Code);
        using (var live = new LiveStream())
        {
            await live.StartAsync("notepad");
            Assert.Null(await live.FinishAsync());
        }

        // The old refresh token is replayed after the deletion to prove it no longer works.
        var old = Session.Current!;
        Desk.Start();
        Desk.Click("Delete my account");
        // The first box asks for confirmation and is answered OK by default; the second reports
        // the result.
        Assert.StartsWith("This permanently deletes your Obmeza account", Desk.Answer());
        Assert.Equal("Your Obmeza account has been deleted.", Desk.Answer());
        Desk.Stop();
        Assert.False(Session.SignedIn);
        Session.Save(new Session { Refresh = old.Refresh, Email = old.Email });
        // Delete-account cleared every refresh token, so refreshing fails as "sign_in", and
        // Session ends signed out again.
        Assert.Equal("sign_in", (await Assert.ThrowsAsync<Cloud.CloudException>(() => Cloud.TokenAsync())).Code);
        Assert.False(Session.SignedIn);
    }

    [Fact]
    public async Task TooLongClipsAndStaleTokensGetTheirOwnMessages()
    {
        Desk.SignIn();
        var wav = Wav();
        Assert.Equal("too_long", (await Assert.ThrowsAsync<Cloud.CloudException>(() => Cloud.TranscribeAsync(wav, true, 600001, "notepad"))).Code);
        Session.Save(new Session { Access = "stale", Refresh = Session.Current!.Refresh, Email = "you@example.com", ExpiresUtc = DateTime.UtcNow.AddHours(1) });
        Assert.Equal("sign_in", (await Assert.ThrowsAsync<Cloud.CloudException>(() => Cloud.TranscribeAsync(wav, true, 1000, "notepad"))).Code);
        Session.Clear();
    }

    // One second of silence, as the recorder writes it.
    static string Wav()
    {
        var path = Path.Combine(Path.GetTempPath(), "cloud-test.wav");
        // 32000 bytes of 16 kHz, 16-bit mono is 16000 samples of 2 bytes each, which is one
        // second.
        using (var w = new WaveFileWriter(path, new WaveFormat(16000, 16, 1))) w.Write(new byte[32000], 0, 32000);
        return path;
    }
}
