/*
 * Sine fills every channel of a frame with the same value, and Write stores samples as a
 * 44-byte-header WAV in the temp folder, returning a fresh path that the caller must delete.
 */
using System;
using System.IO;

namespace MediaAudioAnalyzer.Tests;

// Test signals: sines as interleaved samples, and canonical RIFF/WAVE files of them.
internal static class TestWav
{
    // At 48 kHz.
    public static float[] Sine(double frequency, double amplitude, double seconds, int channels = 2, double phase = 0.0)
    {
        // Whole frames times channels: 3 s of stereo is 144000 frames, or 288000 floats.
        var samples = new float[(int)(seconds * 48000) * channels];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * (i / channels) / 48000 + phase));
        return samples;
    }

    // formatTag 1 is integer PCM (8-bit unsigned, 16-, 32- or 64-bit signed), 3 is IEEE float.
    public static string Write(int formatTag, int bits, int channels, int sampleRate, float[] samples)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        using var w = new BinaryWriter(File.Create(path));
        // blockAlign is bytes per frame; 64 samples at 16 bits give dataSize 128.
        int blockAlign = channels * bits / 8, dataSize = samples.Length * bits / 8;
        // The RIFF size counts everything after its own 8 bytes: 4 for WAVE, 24 for the fmt chunk,
        // 8 for the data header, then the data.
        w.Write("RIFF"u8); w.Write(36 + dataSize); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)formatTag); w.Write((short)channels); w.Write(sampleRate); w.Write(sampleRate * blockAlign);
        w.Write((short)blockAlign); w.Write((short)bits); w.Write("data"u8); w.Write(dataSize);
        foreach (float v in samples)
        {
            switch (formatTag, bits)
            {
                // 8-bit PCM is unsigned with 128 as zero, so -0.5 becomes 64.
                case (1, 8): w.Write((byte)(v * 128 + 128)); break;
                case (1, 16): w.Write((short)(v * 32768)); break;
                case (1, 32): w.Write((int)(v * (double)int.MaxValue)); break;
                case (1, 64): w.Write((long)(v * (double)long.MaxValue)); break;
                case (3, 32): w.Write(v); break;
                // Any other pair, such as (3, 64), is written as an 8-byte double.
                default: w.Write((double)v); break;
            }
        }
        return path;
    }
}
