using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obmeza.Tests;

// Dictation as a user does it: the talk shortcut (Ctrl + Win) through the keys FIFO, the
// microphone stand-in playing OBMEZA_MIC; then the sound rules a recording rests on.
public class RecordingTests
{
    static readonly string Speech = Desk.Speech("speech", "Please write this down for me");
    /// <summary>
    /// Three seconds of 16 kHz, 16-bit mono silence, written by sox in the static constructor.
    /// </summary>
    static readonly string Silent = Path.Combine(Path.GetTempPath(), "obmeza-silent.wav");
    /// <summary>
    /// A transcript of the form "Heard N seconds of ...." filling the whole field, so two typed
    /// transcripts would fail the match.
    /// </summary>
    const string Typed = "^Heard [0-9.]+ seconds of [^.]+\\.$";

    static RecordingTests() => Desk.Run("sox", $"-n -r 16000 -c 1 -b 16 {Silent} trim 0 3");

    static void Mic(string? wav) => Environment.SetEnvironmentVariable("OBMEZA_MIC", wav);
    /// <summary>
    /// Reads a private instance field of the running pill by reflection, such as its "text" label,
    /// "fill" panel or "done" button.
    /// </summary>
    static T Part<T>(string name) => (T)typeof(Pill).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Desk.Get<Pill>("pill"));
    /// <summary>
    /// Empty unless the pill and its label are both visible, so a message that has already hidden
    /// reads as "".
    /// </summary>
    static string Said() => Desk.Ui(() => Desk.Get<Pill>("pill").Visible && Part<Label>("text").Visible ? Part<Label>("text").Text : "");

    static void Hold(int ms)
    {
        Desk.Key(17, true); Desk.Key(91, true);
        Thread.Sleep(ms);
        Desk.Key(91, false); Desk.Key(17, false);
    }

    [Fact]
    public void HoldToTalkShowsTheLevelThenTypesTheFixedTranscriptAndKeepsIt()
    {
        Desk.SignIn();
        Mic(Speech);
        Desk.Start();
        Assert.True(Desk.Wait(() => Desk.Ui(() => Desk.Get<NotifyIcon>("tray").Text).EndsWith("min left")));   // account synced
        Dictionary.Put("voice", new[] { "speech" }, null);
        int before = History.All().Count;
        try
        {
            Desk.Key(17, true); Desk.Key(91, true);
            var levels = new HashSet<int>();
            // Add is true only for a width not yet seen, so the wait passes once the level fill
            // has shown four different widths within 3 s.
            Assert.True(Desk.Wait(() => levels.Add(Desk.Ui(() => Part<Panel>("fill").Width)) && levels.Count >= 4, 3000));
            Thread.Sleep(1000);
            Desk.Key(91, false); Desk.Key(17, false);

            // The dictionary entry from above turns the heard "speech" into "voice".
            Assert.True(Desk.Wait(() => Desk.Field.EndsWith(" voice.")), Desk.Field);
            Assert.Equal(before + 1, History.All().Count);
            // The newest entry sits at index 0 and holds exactly the typed text.
            Assert.Equal(Desk.Field, History.All()[0].Text);
        }
        finally { Dictionary.Remove("voice"); Desk.Stop(); }
    }

    [Fact]
    public void TooShortSilentAndNoMicrophoneEachSayWhy()
    {
        Desk.SignIn();
        Desk.Start();
        Mic(Speech);
        Hold(480);
        // Held for 480 ms, so the recording is rejected as too short before any transcript is
        // typed.
        Assert.True(Desk.Wait(() => Said() == "Too short. Hold the keys while you speak."), Said());
        Mic(Silent);
        Hold(1500);
        Assert.True(Desk.Wait(() => Said() == "Didn't hear anything. Is the right mic selected?"), Said());
        Mic(null);
        Hold(600);
        Assert.True(Desk.Wait(() => Said() == "No microphone found. Check your mic and try again."), Said());
        Assert.Equal("", Desk.Field);
        Desk.Stop();
    }

    [Fact]
    public void HandsFreeEndsWithTheShortcutOrDoneAndEscCancels()
    {
        Desk.SignIn();
        Mic(Speech);
        Desk.Start();
        var pill = Desk.Get<Pill>("pill");
        // Space inside the shortcut switches to hands-free, so recording goes on after the keys
        // are released.
        Desk.Tap(17, 91, 32);
        Thread.Sleep(2000);
        Assert.True(Desk.Ui(() => pill.Visible && Part<Button>("done").Visible));   // still listening with the keys up
        Desk.Tap(17, 91);
        Assert.True(Desk.Wait(() => Desk.Field.StartsWith("Heard ")), Desk.Field);

        Desk.Field = "";
        Desk.Tap(17, 91, 32);
        Thread.Sleep(1000);
        // Esc cancels while listening; the pill then hides.
        Desk.Tap(27);
        Assert.True(Desk.Wait(() => !Desk.Ui(() => pill.Visible)));
        Desk.Tap(17, 91, 32);
        Thread.Sleep(1000);
        Desk.Ui(() => Part<Button>("done").PerformClick());
        // Only the one Done finished is typed: Esc dropped its recording.
        Assert.True(Desk.Wait(() => Desk.Field.Length > 0));
        Assert.Matches(Typed, Desk.Field);
        Desk.Stop();
    }

    static byte[] Pcm(int n, Func<int, double> f)
    {
        var b = new byte[2 * n];
        // Each sample is written little-endian, low byte first, which is the order S reads back.
        for (int i = 0; i < n; i++) { short s = (short)f(i); b[2 * i] = (byte)s; b[2 * i + 1] = (byte)(s >> 8); }
        return b;
    }

    static short S(byte[] b, int i) => BitConverter.ToInt16(b, 2 * i);

    // As the Recorder hands them over: 40 ms buffers.
    static byte[] Run(byte[] input, Action<byte[], int> process)
    {
        // Works on a copy, so the caller's input stays intact for comparing.
        var b = (byte[])input.Clone();
        for (int o = 0; o < b.Length; o += 1280)
        {
            // 1280 bytes are 640 samples, or 40 ms at 16 kHz; the last chunk can be shorter.
            var c = new byte[Math.Min(1280, b.Length - o)];
            Array.Copy(b, o, c, 0, c.Length);
            process(c, c.Length);
            Array.Copy(c, 0, b, o, c.Length);
        }
        return b;
    }

    /// <summary>
    /// At 16 kHz a 1000 Hz sine repeats every 16 samples.
    /// </summary>
    static double Tone(int i, double amp) => amp * Math.Sin(2 * Math.PI * 1000 * i / 16000);

    [Fact]
    public void GateKeepsYourVoiceAndDropsAQuieterOneOnceTheRoomIsMeasured()
    {
        // 300 ms of quiet room, 600 ms of you at -15 dB, 1.2 s of someone at -53 dB.
        var input = Pcm(4800 + 9600 + 19200, i => i < 4800 ? 0 : Tone(i, i < 14400 ? 8000 : 100));
        var gate = new VoiceGate();
        var output = Run(input, gate.Process);
        Assert.True(gate.Calibrated);
        // The first 14400 samples plus 15 frames of 320 (4800 samples, 300 ms) must come out
        // unchanged.
        Assert.Equal(input.Take(2 * 14400 + 2 * 320 * 15), output.Take(2 * 14400 + 2 * 320 * 15));   // you, and the 300 ms hold
        // From one frame later, sample 14400 + 5120 to the end, the quieter voice is muted to
        // zero.
        Assert.All(Enumerable.Range(14400 + 320 * 16, 19200 - 320 * 16), i => Assert.Equal(0, S(output, i)));
        Assert.True(gate.Busy);     // 200 ms of another voice marks the room busy
    }

    [Fact]
    public void BoosterLeavesTheRoomAloneAndLiftsQuietSpeech()
    {
        var noise = new Random(1);
        var input = Pcm(32000, i => i < 8000 ? noise.Next(-10, 11) : Tone(i, 300));
        var output = Run(input, new Booster(() => -60).Process);
        // 16000 bytes are the first 8000 samples of small noise, which must pass through
        // untouched.
        Assert.Equal(input.Take(16000), output.Take(16000));
        // The peak over the last 8000 samples, once the gain has settled on the tone of amplitude
        // 300.
        int peak = Enumerable.Range(24000, 8000).Max(i => (int)S(output, i));
        // 300 × 8 to 300 × 16 is a gain of about 18 to 24 dB.
        Assert.InRange(peak, 300 * 8, 300 * 16);     // about 21.8 dB up, towards -22 dB
    }

    [Fact]
    public void DenoiserLowersSteadyHissAndPassesAToneAtUnity()
    {
        var noise = new Random(1);
        var input = Pcm(16000, i => noise.Next(-2000, 2001) + (i < 8000 ? 0 : Tone(i, 10000)));
        var output = Run(input, new Denoiser().Process);
        double Rms(byte[] b, int from, int to) => Math.Sqrt(Enumerable.Range(from, to - from).Average(i => (double)S(b, i) * S(b, i)));
        // Samples 4000 to 8000 are noise only, and their RMS must fall below 60% of the input's.
        Assert.True(Rms(output, 4000, 8000) < 0.6 * Rms(input, 4000, 8000));
        // A stream that opens with digital silence still learns the hiss that follows it.
        var late = Pcm(16000, i => i < 3072 ? 0 : noise.Next(-2000, 2001));
        var cleaned = Run(late, new Denoiser().Process);
        // The first 3072 samples are zero, and the hiss after them must still be reduced.
        Assert.True(Rms(cleaned, 12000, 16000) < 0.6 * Rms(late, 12000, 16000));
        // The tone's amplitude, whatever its phase, past the latency and the gain's smoothing.
        double re = 0, im = 0;
        // Correlates with a sine and a cosine at one cycle per 16 samples, picking out the 1000 Hz
        // tone whatever its phase; 9024 is 1024 samples after the tone starts.
        for (int i = 9024; i < 16000; i++) { re += S(output, i) * Math.Cos(2 * Math.PI * i / 16); im += S(output, i) * Math.Sin(2 * Math.PI * i / 16); }
        // Twice the magnitude divided by the sample count gives the amplitude, which must stay
        // within 10% of 10000.
        Assert.InRange(2 * Math.Sqrt(re * re + im * im) / (16000 - 9024), 9000, 11000);
    }
}
