/*
 * Streams recorded audio over a WebSocket and collects the transcripts. StartAsync gets a token,
 * builds the URL and connects within 5 seconds, then starts SendLoop and ReceiveLoop. Send queues
 * audio chunks in outbox. FinishAsync queues a null sentinel, which SendLoop turns into a stop
 * message, and then waits for the done message or a timeout. Every failure goes through Fail,
 * which also completes done with null so that any waiter returns.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Obmeza;

// Holds one Realtime connection: audio goes out as it's recorded, partial
// transcripts stream back. No local fallback path — if the cloud is
// unreachable, StartAsync simply marks the stream failed.
sealed class LiveStream : IDisposable
{
    readonly ClientWebSocket ws = new();
    readonly BlockingCollection<byte[]> outbox = new();
    readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Completed once, by the first of a done message or Fail; later TrySetResult calls have no
    /// effect.
    /// </summary>
    readonly TaskCompletionSource<JObject?> done = new();
    public volatile bool Failed = false;
    public event Action<string>? Partial;
    public string LastPartial = "";

    /// <summary>
    /// Example: with a UTC+5:30 offset, hours is 5.5, which lies in 5–6.5, so "ap-south-1" is
    /// returned. UTC+1 with an Id containing "Europe" gives "eu-central-1". Only the base offset is
    /// used, not daylight saving time.
    /// </summary>
    public static string RegionForUser()
    {
        if (Settings.Current.Language == "hi-IN") return "ap-south-1";
        var tz = System.TimeZoneInfo.Local;
        double hours = tz.BaseUtcOffset.TotalHours;
        if (tz.Id is "India Standard Time" or "Sri Lanka Standard Time" || (hours >= 5.0 && hours <= 6.5))
            return "ap-south-1";

        // Only EU if timezone implies n. Europe
        if ((hours >= -1.0 && hours <= 3.0) && (tz.Id.Contains("Europe") || tz.Id.Contains("GMT") || tz.Id.Contains("Romance") || tz.Id.Contains("FLE")))
            return "eu-central-1";

        return "us-east-1";
    }

    public async Task StartAsync(string app, string title = "", bool busy = false)
    {
        try
        {
            var t = await Cloud.TokenAsync();
            string lang = string.IsNullOrEmpty(Settings.Current.Language) ? "en-IN" : Settings.Current.Language;
            string vocab = Dictionary.Vocab();
            // Vocab is cut to 900 characters and title to 120 before escaping, which keeps the
            // query string bounded.
            if (vocab.Length > 900) vocab = vocab.Substring(0, 900);
            // Replacing "http" maps http to ws and https to wss.
            var url = (Cloud.Override?.Replace("http", "ws") ?? "wss://project.example") + "/functions/v1/stream?lang=" + Uri.EscapeDataString(lang)
                + "&app=" + Uri.EscapeDataString(app ?? "")
                + "&title=" + Uri.EscapeDataString((title ?? "").Length <= 120 ? title ?? "" : title!.Substring(0, 120))
                + "&vocab=" + Uri.EscapeDataString(vocab)
                + (busy ? "&busy=1" : "");
            ws.Options.SetRequestHeader("Authorization", "Bearer " + t);
            ws.Options.SetRequestHeader("apikey", Cloud.PublicKey);
            ws.Options.SetRequestHeader("x-region", RegionForUser());
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                // Linked to cts, so Dispose also aborts a connect that is still pending.
                cancellation.CancelAfter(5000);
                await ws.ConnectAsync(new Uri(url), cancellation.Token);
            }
            // Both loops start only after a successful connect. Any earlier exception marks the
            // stream failed.
            _ = Task.Run(SendLoop);
            _ = Task.Run(ReceiveLoop);
        }
        catch { Fail(); }
    }

    /// <summary>
    /// Chunks are silently dropped once the stream has failed or FinishAsync has closed the queue,
    /// also when another thread closes it between the check and the Add.
    /// </summary>
    public void Send(byte[] chunk) { if (!Failed && !outbox.IsAddingCompleted) try { outbox.Add(chunk); } catch (InvalidOperationException) { } }

    async Task SendLoop()
    {
        try
        {
            // Blocks between chunks rather than polling a queue.
            foreach (var chunk in outbox.GetConsumingEnumerable(cts.Token))
            {
                // A null chunk is the end sentinel from FinishAsync.
                if (chunk == null)
                {
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"type\":\"stop\"}")),
                        WebSocketMessageType.Text, true, cts.Token);
                }
                else await ws.SendAsync(new ArraySegment<byte>(chunk), WebSocketMessageType.Binary, true, cts.Token);
            }
        }
        catch { Fail(); }
    }

    async Task ReceiveLoop()
    {
        // A message larger than this arrives in several reads, and sb accumulates them until
        // EndOfMessage.
        var buffer = new byte[16384];
        var sb = new StringBuilder();
        // One decoder for the whole stream keeps a character that is split across frames whole.
        var utf8 = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                sb.Append(chars, 0, utf8.GetChars(buffer, 0, r.Count, chars, 0));
                if (!r.EndOfMessage) continue;
                // A malformed message throws, which exits the loop and fails the stream.
                var obj = JObject.Parse(sb.ToString());
                sb.Clear();
                // Message types other than these three are ignored.
                switch ((string?)obj["type"])
                {
                    case "partial":
                        LastPartial = (string?)obj["text"] ?? "";
                        Partial?.Invoke(LastPartial);
                        break;
                    case "done":
                        done.TrySetResult(obj);
                        // Returns without calling Fail, so Failed stays false after a normal
                        // finish.
                        return;
                    case "error": Fail(); return;
                }
            }
        }
        catch { }
        // Reached on a close frame, a dropped socket, cancellation or an exception.
        Fail();
    }

    void Fail() { Failed = true; done.TrySetResult(null); }

    public async Task<JObject?> FinishAsync(int timeoutMs = 8000)
    {
        // Once the stream failed there's nothing to flush: don't wait out
        // the timeout, fail fast and let the caller fall back or report.
        if (Failed) return null;
        // The sentinel goes in before CompleteAdding, so SendLoop sends stop and then ends. If
        // adding is already closed, Add throws and the exception is swallowed.
        try { outbox.Add(null!); outbox.CompleteAdding(); } catch { }
        var completed = await Task.WhenAny(done.Task, Task.Delay(timeoutMs));
        // Returns null on timeout, while done stays pending.
        return completed == done.Task ? done.Task.Result : null;
    }

    public void Cancel()
    {
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                var msg = Encoding.UTF8.GetBytes("{\"type\":\"cancel\"}");
                // Waits at most 300 ms for the cancel message before tearing down.
                ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait(300);
            }
        }
        catch { }
        Dispose();
    }

    public void Dispose()
    {
        // Cancels the loops, then closes the queue, then aborts the socket; each step tolerates an
        // earlier dispose.
        try { cts.Cancel(); } catch { }
        try { outbox.CompleteAdding(); } catch { }
        try { ws.Abort(); ws.Dispose(); } catch { }
    }
}
