// Stands in for the microphone (NAudio.WinMM's WaveInEvent): plays the WAV named by OBMEZA_MIC in real time, then silence.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    static string? Wav => Environment.GetEnvironmentVariable("OBMEZA_MIC");

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public static int DeviceCount => string.IsNullOrEmpty(Wav) ? 0 : 1;
    public int BufferMilliseconds { get; set; } = 100;
    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    volatile bool running;

    public void StartRecording()
    {
        if (running) throw new InvalidOperationException("Already recording");
        // The real one fails in waveInOpen when there is no device or the format is not offered.
        if (DeviceCount == 0) throw new MmException(MmResult.BadDeviceId, "waveInOpen");
        var wav = new WaveFileReader(Wav);
        if (!wav.WaveFormat.Equals(WaveFormat)) { wav.Dispose(); throw new MmException(MmResult.WaveBadFormat, "waveInOpen"); }
        running = true;
        new Thread(() => Play(wav)) { IsBackground = true }.Start();
    }

    void Play(WaveFileReader wav)
    {
        Exception? error = null;
        try
        {
            int size = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
            var clock = Stopwatch.StartNew();
            for (long sent = 0; running; sent += BufferMilliseconds)
            {
                // Each buffer is handed over once its time has passed, as a device fills it.
                int wait = (int)(sent + BufferMilliseconds - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
                if (!running) break;
                var buf = new byte[size];
                int n = 0, r;
                while (n < size && (r = wav.Read(buf, n, size - n)) > 0) n += r;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buf, size));   // past the end: silence
            }
        }
        catch (Exception e) { error = e; }
        finally { wav.Dispose(); }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording() => running = false;

    public void Dispose() => running = false;
}
