using System;

namespace Obmeza;

/// <summary>
/// Keeps your own speech and drops other loud voices from the room, using nothing but volume.
///
/// Audio is judged in 20ms frames. The room floor is learned from the first frames; your voice
/// level is taken from the first frame clearly above that floor and then tracked. Frames close
/// enough to your level are kept, as is a short hold after them; everything else is zeroed.
/// In a quiet room the keep-window widens to 32dB. A floor that is already loud, or a run of
/// dropped speech frames from someone else, sets Busy.
/// </summary>
internal sealed class VoiceGate
{
  // 320 samples = 20ms at 16kHz.
  private const int Frame = 320;
  private const int CalibrateFrames = 15;
  private const int HoldFrames = 15;       // 300ms after your voice before anything else is dropped
  private const double SpeechOverFloor = 12;
  private const double KeepWithin = 18;    // other people in a busy room
  private const double BusyFloorDb = -48;  // floor this loud means the room is not quiet
  private const double QuietRoomDb = -55;
  private const double QuietKeepWithin = 32;

  private double floorDb = -70;
  private double voiceDb = double.NaN;
  private int frames;
  private int hold;
  private int otherVoiceFrames;
  private readonly short[] carry = new short[Frame];
  private int carryLen;
  private double calibSum;

  // Set when the room floor is loud or another voice has been dropped for a while.
  public volatile bool Busy;

  // -70 until calibration has measured the room.
  public double FloorDb { get { return floorDb; } }
  public bool Calibrated { get { return frames >= CalibrateFrames; } }

  /// <summary>
  /// int16 mono 16kHz in place. Samples are gathered into 20ms frames; a frame that is not
  /// judged to be you is zeroed in the part of it that lies in this buffer. A leftover odd
  /// byte passes through untouched.
  /// </summary>
  public void Process(byte[] buf, int len)
  {
    for (int i = 0; i + 1 < len; i += 2)
    {
      carry[carryLen++] = BitConverter.ToInt16(buf, i);
      if (carryLen == Frame)
      {
        // The frame ended at byte i+2. Its start is 640 bytes back, clipped to 0 when earlier
        // samples came in the previous buffer and have already passed through. With 100 samples
        // carried over, the frame ends at i=438 and bytes 0 to 439 are zeroed.
        if (!KeepFrame()) Array.Clear(buf, Math.Max(0, i + 2 - 2 * Frame), i + 2 - Math.Max(0, i + 2 - 2 * Frame));
        carryLen = 0;
      }
    }
  }

  private bool KeepFrame()
  {
    double sum = 0;
    foreach (short v in carry) sum += (double)v * v;
    // RMS is clamped to 1 so a silent frame gives about -90.3dB instead of the log of zero. Full
    // scale is near 0dB.
    double db = 20 * Math.Log10(Math.Max(Math.Sqrt(sum / Frame), 1.0) / 32768.0);
    frames++;

    // The first 15 frames (300ms) only feed calibration and are always kept.
    if (frames <= CalibrateFrames)
    {
      calibSum += db;
      if (frames == CalibrateFrames)
      {
        // The floor is the mean of the dB values, not of the power.
        floorDb = calibSum / CalibrateFrames;
        if (floorDb > BusyFloorDb) Busy = true;
      }
      return true;
    }
    // The floor only follows frames near or below it, so sustained speech is not taken for the floor.
    if (db < floorDb + 3) floorDb = floorDb * 0.98 + db * 0.02;

    bool speech = db > floorDb + SpeechOverFloor;
    // NaN compares false with everything, so voiceDb must be set before any test below. Until the
    // first speech frame, every frame is kept.
    if (double.IsNaN(voiceDb))
    {
      if (speech) voiceDb = db;
      return true;
    }
    // Speech no more than 6dB under your level counts as you and moves the level. Quieter speech
    // falls through to the window test.
    if (speech && db > voiceDb - 6)
    {
      // Rise fast, fall slowly, so a quiet trough mid-sentence doesn't open the window on other voices.
      voiceDb = db > voiceDb ? voiceDb * 0.7 + db * 0.3 : voiceDb * 0.97 + db * 0.03;
      hold = HoldFrames; otherVoiceFrames = 0;
      return true;
    }
    // In a quiet room the keep-window is wider.
    double keep = floorDb < QuietRoomDb && !Busy ? QuietKeepWithin : KeepWithin;
    // Kept but not tracked. With your level at -30dB, frames down to -48dB pass, or down to -62dB
    // in a quiet room.
    if (db >= voiceDb - keep)
    {
      hold = HoldFrames; otherVoiceFrames = 0;
      return true;
    }
    if (hold > 0)
    {
      hold--;
      return true;
    }
    // A run of ten dropped speech frames (200ms) of someone else marks the room as busy. Your voice
    // or a dropped quiet frame ends the run.
    otherVoiceFrames = speech ? otherVoiceFrames + 1 : 0;
    if (otherVoiceFrames >= 10) Busy = true;
    return false;
  }
}
