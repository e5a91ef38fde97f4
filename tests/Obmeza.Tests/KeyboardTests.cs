/*
 * Drives the talk shortcut, typed snippets and the rewrite key through the desktop harness,
 * feeding key codes into the keys FIFO and checking the hook's events and the text that reaches
 * the field. Start returns a log that the HoldStart, HoldEnd and HandsFree handlers fill on the UI
 * thread, so Log reads it there too. The last test checks the Shortcut helpers on their own, with
 * no app running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Obmeza.Tests;

// The jobs that start from the keyboard, typed into the desktop stand-in's keys FIFO.
public class KeyboardTests
{
    // Starts the app and records the hook's talk events, in order, on the UI thread.
    static List<string> Start()
    {
        var log = new List<string>();
        var keys = Desk.Start().Keys;
        keys.HoldStart += () => log.Add("start");
        keys.HoldEnd += () => log.Add("end");
        keys.HandsFree += () => log.Add("free");
        return log;
    }

    /// <summary>
    /// Joined on the UI thread, so a wait compares the log with a space-separated string such as
    /// "start end".
    /// </summary>
    static string Log(List<string> log) => Desk.Ui(() => string.Join(" ", log));

    static void Type(string text)
    {
        // Letter key codes equal the upper-case ASCII codes, so 'b' is sent as 66, and a space is
        // sent as 32.
        foreach (var c in text) Desk.Tap(char.ToUpperInvariant(c));
    }

    [Fact]
    public void TalkShortcutChangesThroughTheTrayPresetsAndTheCaptureWindow()
    {
        Session.Clear();
        var log = Start();
        Desk.Ui(Desk.Item("Hold Right Alt").PerformClick);
        Desk.Tap(17, 91);       // the old shortcut starts nothing now
        Desk.Tap(165);
        // Right Alt (165) alone gives one start and one end, so the preset took effect.
        Assert.True(Desk.Wait(() => Log(log) == "start end"));

        // The click only returns once the capture window closes, so it runs on another task and is
        // waited on after Save.
        var choose = Task.Run(() => Desk.Ui(Desk.Item("Choose my own").PerformClick));
        ShortcutForm? form = null;
        Assert.True(Desk.Wait(() => (form = Desk.Ui(() => Application.OpenForms.OfType<ShortcutForm>().FirstOrDefault(f => f.Visible))) != null));
        Desk.Tap(0xA3, 0xA0, 75);        // Right Ctrl + Left Shift + K
        // Save stays disabled until a combination has been captured, hence the wait on Enabled
        // below.
        var save = form!.Controls.OfType<Button>().Single(b => b.Text == "Save");
        Assert.True(Desk.Wait(() => Desk.Ui(() => save.Enabled)));
        Desk.Ui(() => save.PerformClick());
        choose.Wait();
        // Right Ctrl and Left Shift are stored as the side-free tokens Ctrl and Shift, so the
        // generic codes 17 and 16 below match them.
        Assert.Equal("Ctrl + Shift + K", Shortcut.Describe(Shortcut.Current));

        Desk.Tap(17, 16, 75);
        Assert.True(Desk.Wait(() => Log(log) == "start end start end"));
        // K went nowhere: swallowed while captured and while it completed the shortcut.
        Assert.Equal("", Desk.Field);

        Desk.Ui(Desk.Item("Hold Ctrl + Win").PerformClick);
        Assert.True(Shortcut.Same(Shortcut.CtrlWin, Shortcut.Current));
        Desk.Stop();
    }

    [Fact]
    public void TypedSnippetFromTheAccountExpandsOnlyAsAWholeWord()
    {
        Desk.SignIn();
        var put = new HttpRequestMessage(HttpMethod.Post, Cloud.Base + "/rest/v1/user_snippets") { Content = new StringContent(
            "{\"entries\":[{\"kind\":\"type\",\"trigger\":\"brb\",\"text\":\"be right back\"}]}", Encoding.UTF8, "application/json") };
        put.Headers.Add("apikey", Cloud.PublicKey);
        put.Headers.Add("Authorization", "Bearer " + Session.Current.Access);
        new HttpClient().SendAsync(put).Result.EnsureSuccessStatusCode();
        Desk.Start();
        Assert.True(Desk.Wait(() => UserConfig.TypedSnippets.ContainsKey("brb")));

        Type("xbrb brb ");
        Assert.True(Desk.Wait(() => Desk.Field == "xbrb be right back "), Desk.Field);
        Desk.Stop();
    }

    [Fact]
    public void MagicKeyRewritesTheSelectedText()
    {
        Desk.SignIn();
        Desk.Start();
        Desk.Field = "the pill is lovely. it floats";
        Desk.Tap(91, 164, 49);      // Win + Alt + 1: Polish
        Assert.True(Desk.Wait(() => Desk.Field == "The pill is lovely. It floats."), Desk.Field);
        Desk.Stop();
    }

    [Fact]
    public void ShortcutMatchesExactlyAndSpaceTurnsItHandsFree()
    {
        Session.Clear();
        var log = Start();
        Desk.Tap(17, 16, 91);       // Ctrl + Shift + Win is not Ctrl + Win
        Desk.Key(0xA2, true); Desk.Key(0x5C, true);
        Desk.Tap(32);
        Desk.Key(0x5C, false); Desk.Key(0xA2, false);
        // Ctrl + Shift + Win logs nothing, because the shortcut must match exactly; Left Ctrl with
        // Right Win then starts it, and Space switches it to hands-free before the keys go up.
        Assert.True(Desk.Wait(() => Log(log) == "start free end"), Log(log));
        Assert.Equal("", Desk.Field);       // the Space was the app's
        Desk.Stop();
    }

    [Fact]
    public void ShortcutTokensAreTheSameInAnyOrderAndReadAsKeys()
    {
        // Right Ctrl, Right Shift and Left Alt lose their side, Right Alt keeps it, and any other
        // key becomes "K" plus its decimal code.
        Assert.Equal(new[] { "Ctrl", "Shift", "Alt", "RightAlt", "Win", "K49" }, new[] { 0xA3, 0xA1, 0xA4, 0xA5, 0x5C, 0x31 }.Select(Shortcut.Token));
        Assert.True(Shortcut.Same(new() { "Win", "Ctrl" }, Shortcut.CtrlWin));
        Assert.False(Shortcut.Same(new() { "Ctrl", "Win", "Shift" }, Shortcut.CtrlWin));
        Assert.False(Shortcut.Same(new() { "Ctrl" }, Shortcut.CtrlWin));
        // Modifiers are named first whatever the list order, and K32 reads as Space.
        Assert.Equal("Ctrl + Win + Space", Shortcut.Describe(new() { "K32", "Win", "Ctrl" }));
        Assert.Equal("Right Alt + 1", Shortcut.Describe(new() { "K49", "RightAlt" }));
    }
}
