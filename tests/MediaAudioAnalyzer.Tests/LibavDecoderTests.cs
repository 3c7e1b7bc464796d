/*
 * Checks that LibavDecoder.Decode returns interleaved float samples with the right rate and
 * channel count for WAVs in five interleaved formats and for a planar MP3, and that it throws for
 * a file with no audio stream, a 64-bit integer WAV and an already cancelled token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MediaAudioAnalyzer.Tests;

public class LibavDecoderTests
{
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    // ── Interleaved formats: U8, S16, S32, Flt and Dbl ───────────────────────

    [Theory]
    [InlineData(1, 8)]
    [InlineData(1, 16)]
    [InlineData(1, 32)]
    [InlineData(3, 32)]
    [InlineData(3, 64)]
    public void DecodesPcmWavAsWritten(int formatTag, int bits)
    {
        // Left and right differ; every value is a multiple of 1/16, exact in every format.
        float[] samples = Enumerable.Range(0, 64).Select(i => i % 2 == 0 ? (i * 7 % 16 - 8) / 16f : -(i % 16) / 16f).ToArray();
        // Two channels at 44100 Hz, so 32 frames; for i = 2 the left value is (14 - 8) / 16 =
        // 0.375, and all values lie between -15/16 and 7/16, inside every format's range.
        string path = TestWav.Write(formatTag, bits, 2, 44100, samples);

        LibavDecoder.DecodedAudio audio = LibavDecoder.Decode(path, 1, CancellationToken.None);
        // Deleted before the asserts, so a failing assert still removes the temp file.
        File.Delete(path);

        Assert.Equal(44100, audio.SampleRate);
        Assert.Equal(2, audio.Channels);
        Assert.Equal(samples.Length, audio.Samples.Length);
        // The tolerance covers 32-bit integers, written scaled by int.MaxValue and truncated: 0.5
        // becomes 1073741823, which reads back as about 0.4999999995.
        for (int i = 0; i < samples.Length; i++)
            Assert.Equal(samples[i], audio.Samples[i], 1e-6f);
    }

    // ── Planar format: MP3 decodes to Fltp ───────────────────────────────────

    [Fact]
    public void InterleavesPlanarChannelsInOrder()
    {
        LibavDecoder.DecodedAudio audio = LibavDecoder.Decode(Data("left-tone.mp3"), 2, CancellationToken.None);

        Assert.Equal(48000, audio.SampleRate);
        Assert.Equal(2, audio.Channels);
        // Even indexes are the first channel and odd ones the second; an exact zero on the second
        // shows the planes were neither swapped nor mixed while interleaving.
        Assert.True(audio.Samples.Where((_, i) => i % 2 == 0).Max(Math.Abs) > 0.1f);
        Assert.Equal(0f, audio.Samples.Where((_, i) => i % 2 == 1).Max(Math.Abs));
    }

    // ── Error paths ──────────────────────────────────────────────────────────

    [Fact]
    public void RejectsNoAudioStreamAnUnsupportedFormatAndACancelledToken()
    {
        var noAudio = Assert.Throws<InvalidOperationException>(
            () => LibavDecoder.Decode(Data("video-only.mkv"), 1, CancellationToken.None));
        Assert.Equal("No audio stream found", noAudio.Message);

        // 64-bit signed integer PCM must give NotSupportedException, a different type from the
        // no-audio case.
        string s64 = TestWav.Write(1, 64, 2, 48000, new float[64]);
        Assert.Throws<NotSupportedException>(() => LibavDecoder.Decode(s64, 1, CancellationToken.None));
        File.Delete(s64);

        // A token cancelled before the call makes Decode throw even for a valid file.
        Assert.Throws<OperationCanceledException>(
            () => LibavDecoder.Decode(Data("left-tone.mp3"), 1, new CancellationToken(true)));
    }
}
