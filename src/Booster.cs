using System;

namespace Obmeza
{
    /// <summary>
    /// Automatic gain for speech. Level is measured over short frames, and only frames that rise above the
    /// measured noise floor count as speech. The speech level is tracked quickly upward and slowly downward,
    /// and the gain lifts quiet speech toward a target level while falling fast when the level rises.
    /// </summary>
    internal sealed class Booster
    {
        /// <summary>
        /// Frames never carry over between calls; each call flushes its partial frame, so a short
        /// buffer is still measured and boosted on its own.
        /// </summary>
        private const int Frame = 320;           // 20 ms at 16 kHz mono
        private const double TargetDb = -22.0;
        private const double MaxBoostDb = 24.0;
        private const double SpeechOverFloor = 6.0;
        private readonly Func<double> floorDb;   // measured noise floor, dB below full scale
        private readonly short[] frame = new short[Frame];
        private int len, start;
        private double speechDb = double.NaN;
        private double gain = 1.0;

        public Booster(Func<double> floorDb) { this.floorDb = floorDb; }

        public void Process(byte[] buf, int count)
        {
            for (int off = 0; off + 1 < count; off += 2)   // whole samples only
            {
                // start marks the frame's first byte, so Apply rewrites exactly the bytes that
                // were measured.
                if (len == 0) start = off;
                frame[len++] = BitConverter.ToInt16(buf, off);
                if (len == Frame) { Apply(buf, start, off + 2); len = 0; }
            }
            if (len > 0) { Apply(buf, start, count - count % 2); len = 0; }   // ragged tail of the buffer
        }

        private void Apply(byte[] buf, int from, int to)
        {
            double sum = 0;
            for (int i = 0; i < len; i++) sum += (double)frame[i] * frame[i];
            // RMS is floored at 1, so silence reads about -90.3 dB instead of the log of zero.
            double db = 20 * Math.Log10(Math.Max(Math.Sqrt(sum / len), 1.0) / 32768.0);

            if (db > floorDb() + SpeechOverFloor)   // only frames that clear the noise bed are voiced
                speechDb = double.IsNaN(speechDb) ? db
                         : (db > speechDb ? speechDb * 0.6 + db * 0.4 : speechDb * 0.98 + db * 0.02);
            if (double.IsNaN(speechDb)) return;     // nothing voiced yet, leave it untouched

            // Boost is clamped to 0..24 dB, so gain never drops below unity. Speech at -40 dB asks
            // for 18 dB, a factor of about 7.94.
            double want = Math.Max(0, Math.Min(MaxBoostDb, TargetDb - speechDb));
            double target = Math.Pow(10, want / 20.0);
            gain = target < gain ? target : gain * 0.9 + target * 0.1;   // fall fast, rise slower
            if (gain < 1.05) return;   // at unity, leave the samples untouched

            for (int i = from; i + 1 < to; i += 2)
            {
                double v = BitConverter.ToInt16(buf, i) * gain;
                // With slope 0.2 past 24000, an input of 30000 comes out as 25200.
                if (v > 24000) v = 24000 + (v - 24000) * 0.2;        // soft knee below the clip rails
                else if (v < -24000) v = -24000 + (v + 24000) * 0.2;
                short s = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
                buf[i] = (byte)(s & 0xff);
                buf[i + 1] = (byte)(s >> 8);
            }
        }
    }
}
