/*
 * Checks how words enter and leave the dictionary. A word can be learned from a correction typed
 * after dictation and undone from the balloon, or added, edited and removed in the main window and
 * pulled back from the account on a new sign-in. A device's words are also pushed to an account
 * that has none. Other tests cover the main window's history, minutes and sign-out, which
 * corrections Learner.Corrections accepts, and how Dictionary.Fix rewrites heard phrases. All UI
 * work goes through Desk.Ui on its single UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Obmeza.Tests;

// Learning from corrections, the dictionary and the main window.
public class DictionaryTests
{
    /// <summary>
    /// Depth first: each child is followed by all of its descendants, so nested panels are searched
    /// too.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    static Button Button(Control c, string text) => All(c).OfType<Button>().First(b => b.Text == text);

    static MainWindow Main(string? section)
    {
        Desk.Ui(() => Desk.App!.ShowMain(section));
        // ShowMain leaves the window in TrayApp's private "main" field, which is read back here.
        return Desk.Get<MainWindow>("main");
    }

    // Opens the word dialog with a button of the dictionary section, fills it in and saves.
    static void WordDialog(MainWindow main, string button, string word, string heard)
    {
        // The click runs on a pool thread because the word dialog is modal: Desk.Ui waits until
        // the click returns, which is only after the dialog closes.
        var done = Task.Run(() => Desk.Ui(() => Button(main, button).PerformClick()));
        Form? f = null;
        Assert.True(Desk.Wait(() => (f = Desk.Ui(() => Application.OpenForms.OfType<Form>().FirstOrDefault(x => x.Text.EndsWith(" a word")))) != null));
        Desk.Ui(() =>
        {
            var boxes = All(f!).OfType<TextBox>().ToList();
            // The first box takes the word and the second the heard-as phrases, comma-separated as
            // in the Edit call below.
            boxes[0].Text = word;
            boxes[1].Text = heard;
            Button(f!, "Save").PerformClick();
        });
        Assert.True(done.Wait(15000));
    }

    /// <summary>
    /// The last ListView in the window is taken as the dictionary list; the first one holds the
    /// history.
    /// </summary>
    static void Choose(MainWindow main, string word) =>
        Desk.Ui(() => All(main).OfType<ListView>().Last().Items.Cast<ListViewItem>().First(i => i.Text == word).Selected = true);

    /// <summary>
    /// The account has no list when the pull gives null, and "" stands for that here.
    /// </summary>
    static string Account() => Cloud.PullDictionaryAsync().Result ?? "";

    [Fact]
    public void AWordFixedAfterDictationIsLearnedAndTheBalloonUndoesIt()
    {
        Environment.SetEnvironmentVariable("OBMEZA_MIC", Desk.Speech("learn", "please write the notes for the meeting today"));
        Desk.SignIn();
        Desk.Start();
        // Ctrl (17) and Win (91) are held for three seconds and let go in reverse order.
        Desk.Key(17, true); Desk.Key(91, true);
        System.Threading.Thread.Sleep(3000);
        Desk.Key(91, false); Desk.Key(17, false);
        Assert.True(Desk.Wait(() => Desk.Field.EndsWith(" speech.")), Desk.Field);

        // A moment later (Learner first reads the box 0.7 s after the paste) the user types the name the recogniser can't know.
        System.Threading.Thread.Sleep(1500);
        Desk.Field = Desk.Field.Replace("speech", "SpeechKit");
        // Replacing "speech" with "SpeechKit" should be learned as the word SpeechKit heard as
        // ["speech"].
        Assert.True(Desk.Wait(() => Dictionary.All().Any(e => e.Word == "SpeechKit" && e.HeardAs.SequenceEqual(new[] { "speech" }))));
        Assert.Equal("Next time \"speech\" will be typed as \"SpeechKit\". Click to undo.", Desk.Balloon("Obmeza learned \"SpeechKit\"", click: true));
        // Clicking the balloon undoes the learning, so the entry is gone.
        Assert.DoesNotContain(Dictionary.All(), e => e.Word == "SpeechKit");
        Desk.Stop();
        Environment.SetEnvironmentVariable("OBMEZA_MIC", null);
    }

    [Fact]
    public void DictionarySectionAddsEditsAndRemovesWordsThatComeBackOnANewSignIn()
    {
        Desk.SignIn();
        Desk.Start();
        var main = Main("dictionary");
        WordDialog(main, "Add…", "Kubernetes", "cooper netties");
        WordDialog(main, "Add…", "XGBoost", "ex gee boost");
        Choose(main, "Kubernetes");
        WordDialog(main, "Edit…", "Kubernetes", "cooper netties, cube a net ease");
        Choose(main, "XGBoost");
        Desk.Ui(() => Button(main, "Remove").PerformClick());
        // Polled because the account is updated some time after the clicks; the edited entry's
        // phrases must arrive split at the comma.
        Assert.True(Desk.Wait(() => Account().Contains("\"heard_as\":[\"cooper netties\",\"cube a net ease\"]") && !Account().Contains("XGBoost")), Account());

        // Signed in again on a device without the list.
        Desk.Stop();
        // No session, no dictionary.json and no cached list, as on a device that has never had the
        // list.
        Session.Clear();
        File.Delete(Path.Combine(Settings.DataDir, "dictionary.json"));
        Dictionary.ForgetCache();
        Desk.SignIn();
        Desk.Start();
        // Both heard-as phrases of Kubernetes come back from the account.
        Assert.True(Desk.Wait(() => Dictionary.All().Any(e => e.Word == "Kubernetes" && e.HeardAs.Count == 2)));
        Assert.DoesNotContain(Dictionary.All(), e => e.Word == "XGBoost");
        Desk.Stop();
    }

    [Fact]
    public void MainWindowShowsHistoryAndMinutesAndSignsOut()
    {
        Desk.SignIn();
        var app = Desk.Start();
        History.Add(new History.Entry { At = DateTime.UtcNow, Text = "Ship the report on Friday", App = "notepad" });
        // LimitSeconds turns positive only after usage has arrived, and the minutes line below
        // depends on it.
        Assert.True(Desk.Wait(() => app.LimitSeconds > 0));
        var main = Main(null);
        Assert.Contains(Desk.Ui(() => All(main).Select(c => c.Text).ToList()), t => Regex.IsMatch(t, @"^\d+ of 100 minutes used, \d+ left$"));
        // SubItems[2] is the history row's text column.
        Assert.Equal("Ship the report on Friday", Desk.Ui(() => All(main).OfType<ListView>().First().Items[0].SubItems[2].Text));

        Desk.Ui(() => Button(main, "Account").PerformClick());
        Desk.Ui(() => Button(main, "Sign out").PerformClick());
        Assert.False(Session.SignedIn);
        // After signing out the main window must be closed or hidden.
        Assert.True(Desk.Ui(() => main.IsDisposed || !main.Visible));
        Desk.Stop();
    }

    [Theory]
    [InlineData("we store it as jason files", "we store it as JSON files", "JSON|jason")]   // inner capitals
    [InlineData("jason is handy", "JSON is handy", "JSON|jason")]                         // also at a sentence start
    [InlineData("i met obmaza today", "i met Obmeza today", "Obmeza|obmaza")]             // a capital mid-sentence
    [InlineData("obmaza is great", "Obmeza is great", "")]                                // a sentence start is grammar
    [InlineData("it works. obmaza is great", "it works. Obmeza is great", "")]
    [InlineData("i met obmaza today", "i met obmeza today", "")]                          // lower case is no rule
    [InlineData("we feed cats here", "we feed Dogs here", "")]                            // another word altogether
    public void LearnsOnlyWhatTheRecogniserCouldNotKnow(string inserted, string field, string learned) =>
        Assert.Equal(learned, string.Join(",", Learner.Corrections(Learner.Tokens(inserted), Learner.Tokens(field), field)
            .Select(c => c.Word + "|" + c.HeardAs)));

    [Fact]
    public void FixTypesWholeHeardAsPhrasesInAnyCaseOnce()
    {
        Dictionary.Put("JSON", new[] { "jason" }, null);
        Dictionary.Put("Jason", new[] { "jay son" }, null);
        try
        {
            // Case by case: "jason" and "JASON" become JSON, and "jay son" becomes Jason, which is
            // not then turned into JSON. "Jasonville" and "jasons" stay because only whole phrases
            // match.
            Assert.Equal("JSON, JSON and Jason, not Jasonville or jasons.",
                Dictionary.Fix("jason, JASON and jay son, not Jasonville or jasons."));
        }
        finally
        {
            // Removed in finally so the entries don't reach other tests.
            Dictionary.Remove("JSON");
            Dictionary.Remove("Jason");
        }
    }

    [Fact]
    public async Task AnAccountWithoutAListGetsThisDevicesWords()
    {
        Desk.SignIn();
        await Cloud.DeleteAccountAsync();
        Dictionary.ForgetCache();
        Dictionary.Put("Obmeza", new[] { "ob meza" }, null);
        Desk.SignIn();
        Assert.Null(await Cloud.PullDictionaryAsync());
        await Dictionary.SyncFromAccountAsync();
        // Syncing with an empty account pushed this device's word up to it.
        Assert.Contains("ob meza", await Cloud.PullDictionaryAsync());
    }
}
