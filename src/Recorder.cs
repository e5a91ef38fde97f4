using System;
using System.IO;
using NAudio.Wave;

namespace Obmeza;

// Records the microphone at 16 kHz mono 16-bit into a temp WAV, each buffer cleaned by the
// Denoiser, VoiceGate and Booster before it is written and raised.
sealed class Recorder : IDisposable
{
    public event Action<float>? Level;
    public event Action<byte[]>? Audio;
    public VoiceGate Gate = new VoiceGate();
    public string? AudioFile;
    // Peak of the raw input: a dead mic's hiss stays low here, where the Booster could lift it.
    public int Loudest;
    readonly object sync = new object();
    WaveInEvent? mic;
    WaveFileWriter? writer;
    long bytes;

    public bool Start()
    {
        if (WaveInEvent.DeviceCount == 0) return false;
        // A fresh device each time: the last one may still be stopping on its own thread. 40 ms
        // buffers hold whole 20 ms gate frames, so a frame the gate drops is zeroed entirely.
        var m = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 40 };
        var gate = new VoiceGate();
        var denoiser = new Denoiser();
        var booster = new Booster(() => gate.FloorDb);
        lock (sync)
        {
            Gate = gate;
            Loudest = 0;
            bytes = 0;
            AudioFile = Path.Combine(Path.GetTempPath(), "obmeza-" + Guid.NewGuid().ToString("N") + ".wav");
            writer = new WaveFileWriter(AudioFile, m.WaveFormat);
            mic = m;
        }
        m.DataAvailable += (s, e) =>
        {
            byte[] chunk;
            lock (sync)
            {
                if (mic != m) return;   // a late buffer after Stop
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    Loudest = Math.Max(Loudest, Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)));
                chunk = new byte[e.BytesRecorded];
                Array.Copy(e.Buffer, chunk, chunk.Length);
                denoiser.Process(chunk, chunk.Length);
                gate.Process(chunk, chunk.Length);
                booster.Process(chunk, chunk.Length);
                writer!.Write(chunk, 0, chunk.Length);
                bytes += chunk.Length;
            }
            Audio?.Invoke(chunk);
            double sum = 0;
            for (int i = 0; i + 1 < chunk.Length; i += 2) { double v = BitConverter.ToInt16(chunk, i); sum += v * v; }
            // -60 dBFS and below is an empty bar, 0 dBFS a full one.
            double db = 10 * Math.Log10(Math.Max(sum / Math.Max(1, chunk.Length / 2), 1) / (32768.0 * 32768.0));
            Level?.Invoke((float)Math.Max(0, Math.Min(1, (db + 60) / 60)));
        };
        m.RecordingStopped += (s, e) => m.Dispose();
        try { m.StartRecording(); return true; }
        catch
        {
            Stop();
            DeleteFiles();
            m.Dispose();
            return false;
        }
    }

    // The recording's length in ms (32 bytes a ms at 16 kHz 16-bit); the file is closed.
    public long Stop()
    {
        WaveInEvent? m;
        lock (sync)
        {
            m = mic;
            mic = null;
            writer?.Dispose();
            writer = null;
        }
        m?.StopRecording();
        return bytes / 32;
    }

    public void DeleteFiles()
    {
        if (AudioFile != null) try { File.Delete(AudioFile); } catch { }
        AudioFile = null;
    }

    public void Dispose()
    {
        Stop();
        DeleteFiles();
    }
}
