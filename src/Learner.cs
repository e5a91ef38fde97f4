using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace Obmeza;

// Passive correction learning: after a dictation lands in a text box, watch
// that box and learn any word the user corrects. No keystrokes are injected —
// polling the UI never disturbs the document's undo history.
static class Learner
{
    const int WatchSeconds = 45;
    const int MaxFieldTokens = 800; // a bigger field means someone scrolled away
    /// <summary>
    /// Each new Watch bumps this. An older loop then sees me != session and stops at its next pass.
    /// </summary>
    static int session;

    public class Learned { public string Word = null!, HeardAs = null!; }

    public static void Watch(nint window, string inserted, Action<Learned> onLearned)
    {
        if (!Settings.Current.LearnCorrections || window == 0 || string.IsNullOrWhiteSpace(inserted)) return;
        var ins = Tokens(inserted);
        // Dictations under 2 or over 200 words are not watched. The cap also bounds the alignment
        // table.
        if (ins.Count < 2 || ins.Count > 200) return;
        int me = Interlocked.Increment(ref session);
        _ = Task.Run(async () =>
        {
            try { await WatchAsync(me, window, ins, onLearned); } catch { }
        });
    }

    static async Task WatchAsync(int me, IntPtr window, List<Token> ins, Action<Learned> onLearned)
    {
        // A read before the text has landed would fail the 0.8 check below and end the watch.
        await Task.Delay(700);
        AutomationElement? box = null;
        var learned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var started = DateTime.UtcNow;
        int misses = 0;
        string? last = null;

        while ((DateTime.UtcNow - started).TotalSeconds < WatchSeconds && me == session)
        {
            if (Native.GetForegroundWindow() != window) break; // user moved on
            if (box == null)
            {
                box = AutomationElement.FocusedElement;
                if (box == null || IsPassword(box)) break;
                var text = ReadText(box);
                // At least 80% of the inserted words must appear in order, e.g. 8 of 10.
                if (text == null || Match(ins, Tokens(text)) < 0.8) break;
                last = text;
            }
            else
            {
                var text = ReadText(box);
                // Three failed reads in total end the watch; misses is never reset.
                if (text == null) { if (++misses >= 3) break; }
                else if (text != last)
                {
                    last = text;
                    var fld = Tokens(text);
                    if (fld.Count > MaxFieldTokens) fld = fld.Skip(fld.Count - MaxFieldTokens).ToList();
                    foreach (var c in Corrections(ins, fld, text))
                        if (learned.Add(c.Word + "|" + c.HeardAs))
                            onLearned(c); // each pair learned once per watch
                    if (learned.Count >= 3) break; // plenty from one dictation
                }
            }
            await Task.Delay(1000);
        }
    }

    static bool IsPassword(AutomationElement e)
    {
        // If the property can't be read, the box is treated as a password field and never read.
        try { return (bool)e.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty); }
        catch { return true; }
    }

    static string? ReadText(AutomationElement e)
    {
        try
        {
            if (e.TryGetCurrentPattern(TextPattern.Pattern, out var tp))
                return ((TextPattern)tp).DocumentRange.GetText(20000);
            if (e.TryGetCurrentPattern(ValuePattern.Pattern, out var vp))
                return ((ValuePattern)vp).Current.Value;
        }
        catch { }
        return null;
    }

    // ---- tokenising + alignment ------------------------------------------

    static readonly Regex WordRx = new(@"[\p{L}\p{N}][\p{L}\p{N}'’\-]*", RegexOptions.Compiled);

    public struct Token { public string Text, Key; public int Start; }

    public static List<Token> Tokens(string s) =>
        WordRx.Matches(s ?? "").Cast<Match>()
              .Select(m => new Token { Text = m.Value, Key = m.Value.ToLowerInvariant().Replace('’', '\''), Start = m.Index })
              .ToList();

    // Standard longest-common-subsequence DP over normalised words.
    static List<(int i, int j)> Lcs(List<Token> a, List<Token> b)
    {
        // dp[i, j] holds the LCS length of the suffixes a[i..] and b[j..]. The table is at most
        // 201 by 801 here.
        var dp = new int[a.Count + 1, b.Count + 1];
        for (int i = a.Count - 1; i >= 0; i--)
            for (int j = b.Count - 1; j >= 0; j--)
                dp[i, j] = a[i].Key == b[j].Key ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var p = new List<(int, int)>();
        int x = 0, y = 0;
        // Pairs come out in increasing order in both lists; on a tie the walk advances in a.
        while (x < a.Count && y < b.Count)
        {
            if (a[x].Key == b[y].Key) { p.Add((x, y)); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) x++;
            else y++;
        }
        return p;
    }

    static double Match(List<Token> ins, List<Token> fld)
    {
        if (fld.Count > MaxFieldTokens) fld = fld.Skip(fld.Count - MaxFieldTokens).ToList();
        return ins.Count == 0 ? 0 : (double)Lcs(ins, fld).Count / ins.Count;
    }

    // Walk the alignment between consecutive anchor words (plus virtual
    // anchors at the two ends). A mismatched run of 1–3 inserted words
    // against 1–2 field words is a correction candidate, gated by Accept.
    public static IEnumerable<Learned> Corrections(List<Token> ins, List<Token> fld, string fieldText)
    {
        var lcs = Lcs(ins, fld);
        // At least half the inserted words (minimum 1) must align, or nothing is learned.
        if (lcs.Count < Math.Max(1, ins.Count / 2)) yield break;
        // The virtual anchors sit two field words out, so an edge gap always has m = 1. E.g.
        // inserted "teh cat", field "the cat": anchors (-1,-1),(1,1) give n = 1, m = 1 and fld[0]
        // as the candidate.
        var anchors = new List<(int i, int j)> { (-1, lcs[0].j - 2) };
        anchors.AddRange(lcs);
        anchors.Add((ins.Count, lcs[lcs.Count - 1].j + 2));

        for (int a = 0; a + 1 < anchors.Count; a++)
        {
            var (i0, j0) = anchors[a];
            var (i1, j1) = anchors[a + 1];
            int n = i1 - i0 - 1, m = j1 - j0 - 1;
            // Against a virtual end anchor only a one-for-one swap counts.
            bool edge = a == 0 || a + 2 == anchors.Count;
            if (edge && !(n == 1 && m == 1)) continue;
            // j0 + 1 < 0 happens when the first match is field word 0, which puts the virtual
            // anchor at -2.
            if (n < 1 || n > 3 || m < 1 || m > 2 || j0 + 1 < 0 || j1 - 1 >= fld.Count) continue;
            var wrong = string.Join(" ", ins.Skip(i0 + 1).Take(n).Select(t => t.Text));
            var fr0 = fld[j0 + 1];
            var fr1 = fld[j1 - 1];
            // The span runs from the first to the last field word and keeps the punctuation and
            // spacing between them.
            var right = fieldText.Substring(fr0.Start, fr1.Start + fr1.Text.Length - fr0.Start);
            if (Regex.IsMatch(right, "[\\r\\n]") || right.Length > 40) continue;
            if (Accept(wrong, right, fieldText, fr0.Start))
                yield return new Learned { Word = right, HeardAs = wrong };
        }
    }

    static bool Accept(string wrong, string right, string fieldText, int at)
    {
        if (wrong == right) return false;
        var lw = Letters(wrong); var lr = Letters(right);
        // Example: "jason" against "json" is distance 1, within half of 5.
        if (lr.Length < 2 || lw.Length < 2) return false;
        // Edit distance bounds how unrelated the two spellings may be.
        if (lw != lr && Distance(lw, lr) > Math.Max(lw.Length, lr.Length) * 0.5) return false;
        // What the user fixed is something the generic model can't know:
        // inner capitals / digits ("XGBoost"), or a capital where the model
        // wrote lower case. A differing lower-case word is a casing/grammar
        // edit, so it must never become a blind dictionary rule ("good"→"Good"
        // mid-sentence would capitalise it everywhere).
        bool special = right.Skip(1).Any(char.IsUpper) || right.Any(char.IsDigit);
        bool capsWord = char.IsUpper(right[0]) && !SentenceStart(fieldText, at);
        if (!special && !capsWord) return false;
        // Same spelling, nothing clever about it, case only: see above.
        if (lw == lr && !special && char.IsUpper(wrong[0]) == char.IsUpper(right[0])) return false;
        return true;
    }

    static bool SentenceStart(string text, int at)
    {
        // Walks back past whitespace other than a line break, and past opening quotes or brackets.
        // The start of the text counts as a sentence start, and so do a colon and a new line.
        for (int k = at - 1; k >= 0; k--)
        {
            char c = text[k];
            if (c != '\n' && char.IsWhiteSpace(c) || c == '"' || c == '\'' || c == '(' || c == '“') continue;
            return c == '.' || c == '!' || c == '?' || c == ':' || c == '\n';
        }
        return true;
    }

    /// <summary>
    /// Lower-cased letters and digits only, so "X-Ray" becomes "xray".
    /// </summary>
    static string Letters(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    static int Distance(string a, string b)
    {
        var d = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) d[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            // Single-row edit distance: prev carries the diagonal value from the row before.
            int prev = d[0];
            d[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cur = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = cur;
            }
        }
        return d[b.Length];
    }
}
