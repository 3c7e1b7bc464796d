/*
 * Checks LoudnessMeter.Measure on synthetic 48 kHz sines: integrated loudness and its absolute and
 * relative gates, true peak between samples, loudness range, a frame window including an empty
 * one, and the per-channel weights of six-channel input.
 */
using System;
using System.Linq;
using Xunit;

namespace MediaAudioAnalyzer.Tests;

public class LoudnessMeterTests
{
    private static float[] Concat(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    // ── Integrated loudness and its gates ────────────────────────────────────

    [Fact]
    public void MeasuresA997HzSineAtMinus20Lufs()
    {
        // Each channel's mean square is 0.1² / 2 = 0.005, so the two sum to 0.01, or -20 dB; at
        // 997 Hz the K-weighting gain and the -0.691 offset cancel to within the 0.1 tolerance.
        Assert.Equal(-20.0, LoudnessMeter.Measure(TestWav.Sine(997, 0.1, 3), 48000, 2).IntegratedLufs, 0.1);
    }

    [Fact]
    public void GatesDropSilenceAndQuietStretches()
    {
        float[] tone = TestWav.Sine(997, 0.1, 10);
        // Ten seconds at -20 LUFS, two seconds of stereo silence (2 * 48000 frames of 2 floats),
        // then four seconds at 0.003, about 30.5 dB lower, near -50.5 LUFS.
        float[] samples = Concat(tone, new float[2 * 48000 * 2], TestWav.Sine(997, 0.003, 4));
        // Silence falls under the absolute gate and the quiet sine under the relative gate, about
        // 10 LU below the result, so only the tone counts; by the same scaling the 0.0001 sine
        // below sits near -80 LUFS.
        Assert.Equal(LoudnessMeter.Measure(tone, 48000, 2).IntegratedLufs,
            LoudnessMeter.Measure(samples, 48000, 2).IntegratedLufs, 0.1);

        // Every block under the absolute gate (-70 LUFS).
        Assert.Equal(double.NegativeInfinity, LoudnessMeter.Measure(TestWav.Sine(997, 0.0001, 3), 48000, 2).IntegratedLufs);
    }

    // ── True peak ────────────────────────────────────────────────────────────

    [Fact]
    public void TruePeakFindsThePeakBetweenSamples()
    {
        // A quarter of the sample rate at 45 degrees: every sample is ±0.354 (-9.0 dBFS), the wave peaks at 0.5.
        float[] samples = TestWav.Sine(12000, 0.5, 1, phase: Math.PI / 4);
        // The true peak 0.5 is -6.02 dBTP; the 0.5 dB tolerance lets the oversampled estimate land
        // near it, well above the -9.0 dB of the samples themselves.
        Assert.Equal(-6.0, LoudnessMeter.Measure(samples, 48000, 2).TruePeakDbtp, 0.5);
    }

    // ── Loudness range ───────────────────────────────────────────────────────

    [Fact]
    public void LoudnessRangeSpansTwoLevels10DbApart()
    {
        // Ten seconds near -20 LUFS then ten seconds 10 dB lower, since dividing the amplitude by
        // √10 takes 10 dB; both halves count, so the range is about their 10 LU gap.
        float[] samples = Concat(TestWav.Sine(997, 0.1, 10), TestWav.Sine(997, 0.1 / Math.Sqrt(10), 10));
        Assert.Equal(10.0, LoudnessMeter.Measure(samples, 48000, 2).Lra, 1.0);
    }

    // ── Window ───────────────────────────────────────────────────────────────

    [Fact]
    public void WindowMeasuresOnlyItsPart()
    {
        float[] samples = Concat(TestWav.Sine(997, 0.1, 2), TestWav.Sine(997, 0.01, 2));
        // The bounds count frames, not array elements: 2 * 48000 is the 2 s mark of this stereo
        // buffer, so the window holds just the 0.01 sine, 20 dB under -20 LUFS.
        Assert.Equal(-40.0, LoudnessMeter.Measure(samples, 48000, 2, 2 * 48000, 4 * 48000).IntegratedLufs, 0.1);

        // Equal start and end give an empty window, which yields -∞ loudness, -∞ true peak and a
        // range of 0.
        var empty = LoudnessMeter.Measure(samples, 48000, 2, 48000, 48000);
        Assert.Equal((double.NegativeInfinity, double.NegativeInfinity, 0.0), (empty.IntegratedLufs, empty.TruePeakDbtp, empty.Lra));
    }

    // ── Channel weights ──────────────────────────────────────────────────────

    [Fact]
    public void SurroundChannelsWeighMoreAndLfeNothing()
    {
        float[] tone = TestWav.Sine(997, 0.1, 3, channels: 1);
        // Places the mono tone in channel ch of six and leaves the other five at zero.
        double InChannel(int ch)
        {
            var samples = new float[tone.Length * 6];
            for (int i = 0; i < tone.Length; i++) samples[i * 6 + ch] = tone[i];
            return LoudnessMeter.Measure(samples, 48000, 6).IntegratedLufs;
        }

        // Channel 4 carries the surround weight 1.41 against 1.0 for channel 0, and 10 ·
        // log10(1.41) ≈ 1.49 dB.
        Assert.Equal(1.5, InChannel(4) - InChannel(0), 0.05);
        // Channel 3 has weight zero, so a tone there alone measures like silence.
        Assert.Equal(double.NegativeInfinity, InChannel(3));
    }
}
