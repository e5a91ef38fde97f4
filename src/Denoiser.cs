using System;
using System.Collections.Generic;
using NAudio.Dsp;

namespace Obmeza
{
    /// <summary>
    /// Spectral subtraction for the hiss under the voice. The first frames seed a noise estimate, which is
    /// then refreshed only from quiet frames. Each bin's gain is held at least at 0.35 and smoothed across
    /// frames, and the output is rebuilt by overlap-add with one hop of latency.
    /// </summary>
    internal sealed class Denoiser
    {
        private const int N = 512;          // 32 ms frames at 16 kHz, 16 ms hop
        private const int H = 256;
        /// <summary>
        /// 2^9 = 512 points. Bins = N/2 + 1 = 257 for real input.
        /// </summary>
        private const int M = 9;
        private const int Bins = 257;
        private const float Alpha = 1.1f;   // subtraction factor
        private const float Floor = 0.35f;  // never gate a bin lower than this
        private readonly float[] window = new float[N];
        private readonly NAudio.Dsp.Complex[] fft = new NAudio.Dsp.Complex[N];
        private readonly float[] frame = new float[N]; // [0,256) carried over, [256,512) fresh
        private readonly float[] ola = new float[N];   // synthesis accumulator for the next hop
        private readonly float[] noise = new float[Bins];
        private readonly float[] gain = new float[Bins];
        private int fill, learned;
        private readonly Queue<short> output = new Queue<short>();

        public Denoiser()
        {
            // Square-root periodic Hann is used on analysis and synthesis. The product is Hann,
            // which sums to 1 at 50% overlap, so untouched audio returns at unity.
            for (int i = 0; i < N; i++) window[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N));
            for (int i = 0; i < Bins; i++) gain[i] = 1f;
            for (int i = 0; i < H; i++) output.Enqueue(0);   // one hop of latency
        }

        public void Process(byte[] buf, int len)
        {
            // An odd trailing byte is neither read nor rewritten.
            int samples = len / 2;
            for (int i = 0; i < samples; i++)
            {
                frame[H + fill] = BitConverter.ToInt16(buf, i * 2);
                if (++fill == H) { Step(); Array.Copy(frame, H, frame, 0, H); fill = 0; }
            }
            for (int i = 0; i < samples; i++)
            {
                // The primed hop keeps the queue ahead of input, since each full hop adds 256
                // samples.
                short v = output.Count > 0 ? output.Dequeue() : (short)0;
                buf[i * 2] = (byte)(v & 0xff);
                buf[i * 2 + 1] = (byte)(v >> 8);
            }
        }

        private void Step()
        {
            for (int i = 0; i < N; i++) { fft[i].X = frame[i] * window[i]; fft[i].Y = 0; }
            FastFourierTransform.FFT(true, M, fft);

            float total = 0, noiseTotal = 0;
            var power = new float[Bins];
            for (int k = 0; k < Bins; k++)
            {
                power[k] = fft[k].X * fft[k].X + fft[k].Y * fft[k].Y;
                total += power[k]; noiseTotal += noise[k];
            }
            if (learned < 10)   // the first ten frames with any sound seed the noise estimate
            {
                // Dividing by 10 makes the seed the mean of those ten frames. Digital silence, as at the
                // start of many capture streams, holds no noise to learn and doesn't count.
                if (total > 0) { for (int k = 0; k < Bins; k++) noise[k] += power[k] / 10; learned++; }
            }
            else if (total < noiseTotal * 2.5f)   // only quiet frames refresh the noise estimate
            {
                for (int k = 0; k < Bins; k++) noise[k] = noise[k] * 0.95f + power[k] * 0.05f;
            }
            for (int k = 0; k < Bins; k++)
            {
                // With power at twice the noise, g = sqrt(1 - 0.55) ≈ 0.67. At 1.1 times the noise
                // or less it reaches 0 and is floored to 0.35.
                float g = power[k] > 0 ? (float)Math.Sqrt(Math.Max(0, 1 - Alpha * noise[k] / power[k])) : 0;
                g = Math.Max(g, Floor);
                gain[k] = gain[k] * 0.5f + g * 0.5f;   // smooth the gain across frames
                fft[k].X *= gain[k]; fft[k].Y *= gain[k];
                // Bins 1..255 are mirrored as conjugates so the inverse is real. Bins 0 and 256
                // are their own mirrors.
                if (k > 0 && k < H) { fft[N - k].X = fft[k].X; fft[N - k].Y = -fft[k].Y; }
            }
            FastFourierTransform.FFT(false, M, fft);
            // Only the real part is kept.
            for (int i = 0; i < N; i++) ola[i] += fft[i].X * window[i];
            for (int i = 0; i < H; i++)
            {
                // Clamp before the cast, since converting an out-of-range float to short does not
                // saturate.
                float v = Math.Max(short.MinValue, Math.Min(short.MaxValue, ola[i]));
                output.Enqueue((short)v);
            }
            Array.Copy(ola, H, ola, 0, H);     // shift the accumulator by one hop, zero the tail
            Array.Clear(ola, H, H);
        }
    }
}
