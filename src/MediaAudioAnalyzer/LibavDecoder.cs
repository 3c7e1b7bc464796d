/*
 * Decodes the best audio stream of a media file into one interleaved float array, along with its
 * sample rate and channel count. Decode opens the container, discards every other stream, and
 * configures and opens a decoder. Each packet's frames then go to AppendFrame, which converts the
 * frame's sample format to floats written straight into a SampleBuffer. ConvertS16 and ConvertS32
 * handle the interleaved integer formats with 256-bit vectors when the hardware accelerates them.
 * The buffer is pre-sized from a duration estimate and doubles on demand. Cancellation is checked
 * once per packet.
 */
using System;
using System.Runtime.Intrinsics;
using System.Threading;
using Sdcb.FFmpeg.Codecs;
using Sdcb.FFmpeg.Formats;
using Sdcb.FFmpeg.Raw;
using Sdcb.FFmpeg.Toolboxs.Extensions;
using Sdcb.FFmpeg.Utils;

namespace MediaAudioAnalyzer;

public static class LibavDecoder
{
    /// <summary>
    /// Samples is interleaved, so frame i of channel c sits at index i * Channels + c, and its
    /// length is frames times Channels.
    /// </summary>
    public sealed record DecodedAudio(float[] Samples, int SampleRate, int Channels);

    public static DecodedAudio Decode(string filePath, int threadCount, CancellationToken ct)
    {
        using FormatContext format = FormatContext.OpenInputUrl(filePath);
        format.LoadStreamInfo();

        MediaStream audioStream = format.FindBestStreamOrNull(AVMediaType.Audio)
                                  ?? throw new InvalidOperationException("No audio stream found");
        int audioIndex = audioStream.Index;

        // Skip every non-audio stream at demux level.
        for (int i = 0; i < format.Streams.Count; i++)
        {
            if (i != audioIndex)
            {
                MediaStream stream = format.Streams[i];
                stream.Discard = AVDiscard.All;
            }
        }

        Codec codec = Codec.FindDecoderById(audioStream.Codecpar.CodecId);
        using var codecContext = new CodecContext(codec);

        // Parameters and ThreadCount are set before Open so the opened decoder uses them; a
        // threadCount of zero or less becomes 1.
        codecContext.FillParameters(audioStream.Codecpar);
        codecContext.ThreadCount = Math.Max(1, threadCount);

        codecContext.Open(codec);

        // These values are read once; every later frame must keep this channel count, which
        // AppendFrame enforces.
        int sampleRate = codecContext.SampleRate;
        int channels = codecContext.ChLayout.nb_channels;
        if (sampleRate <= 0 || channels <= 0)
            throw new InvalidOperationException("Invalid audio parameters");

        // Pre-allocate best-effort from stream duration; grows by doubling if wrong.
        // Planar formats pay a per-channel interleave cost inside AppendFrame.
        long estFrames = EstimateSampleCount(audioStream, sampleRate);
        // A 3-minute stereo stream at 48 kHz estimates 8,640,000 frames, so this reserves
        // 8,640,000 × 2 × 1.25 = 21,600,000 floats. The cap keeps the int cast in range.
        var output = new SampleBuffer((int)Math.Min((long)(estFrames * channels * 1.25), 1073741823L));

        using Frame frame = new();

        // Only the audio index is requested, and the check below also skips any packet from
        // another stream.
        foreach (Packet packet in format.ReadPackets(new[] { audioIndex }))
        {
            // Checked per packet, so the frames of the current packet are appended before a
            // cancellation throws.
            ct.ThrowIfCancellationRequested();

            if (packet.StreamIndex != audioIndex)
                continue;

            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (Frame f in codecContext.DecodePacket(packet, frame))
                AppendFrame(f, channels, output);
        }

        // The result is the buffer itself when it is exactly full, otherwise a copy trimmed to the
        // written count.
        return new DecodedAudio(output.ToArray(), sampleRate, channels);
    }

    /// <summary>
    /// Duration in time-base units times Num/Den gives seconds, and multiplying by sampleRate gives
    /// frames. For example, 441000 units at 1/44100 and 44100 Hz give 441000 frames. Without a
    /// usable duration or denominator it assumes 60 seconds.
    /// </summary>
    private static long EstimateSampleCount(MediaStream stream, int sampleRate)
    {
        long dur = stream.Duration;
        AVRational tb = stream.TimeBase;
        if (dur > 0 && tb.Den > 0)
            return (long)((double)dur * tb.Num / tb.Den * sampleRate);
        return sampleRate * 60;
    }

    private static unsafe void AppendFrame(Frame f, int channels, SampleBuffer output)
    {
        int nb = f.NbSamples;
        // Empty frames leave the buffer untouched.
        if (nb <= 0) return;

        if (f.ChLayout.nb_channels != channels)
            throw new InvalidOperationException(
                $"Channel count changed mid-stream: expected {channels}, got {f.ChLayout.nb_channels}");

        var fmt = (AVSampleFormat)f.Format;
        int total = nb * channels;
        // Space is reserved before conversion and committed only by AdvanceWrite at the end, so an
        // unsupported format throws without counting the reserved floats.
        Span<float> dst = output.GetWriteSpan(total);

        switch (fmt)
        {
            // ── 32-bit float ──────────────────────────────────────────────────
            case AVSampleFormat.Flt:
                new ReadOnlySpan<float>((void*)f.Data[0], total).CopyTo(dst);
                break;
            // Each planar channel has its own plane of nb samples, interleaved by stride. In
            // stereo, left sample 3 lands at index 6 and right sample 3 at index 7.
            case AVSampleFormat.Fltp:
                for (int ch = 0; ch < channels; ch++)
                {
                    var src = new ReadOnlySpan<float>((void*)f.Data[ch], nb);
                    for (int i = 0; i < nb; i++)
                        dst[i * channels + ch] = src[i];
                }
                break;

            // ── 16-bit ────────────────────────────────────────────────────────
            case AVSampleFormat.S16:
                ConvertS16((byte*)f.Data[0], dst);
                break;
            // Scaling by 1/32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
            case AVSampleFormat.S16p:
                for (int ch = 0; ch < channels; ch++)
                {
                    var src = new ReadOnlySpan<short>((void*)f.Data[ch], nb);
                    for (int i = 0; i < nb; i++)
                        dst[i * channels + ch] = src[i] * (1f / 32768f);
                }
                break;

            // ── 32-bit integer ────────────────────────────────────────────────
            case AVSampleFormat.S32:
                ConvertS32((byte*)f.Data[0], dst);
                break;
            // Scaling by 1/int.MaxValue maps int.MaxValue to 1.0.
            case AVSampleFormat.S32p:
                for (int ch = 0; ch < channels; ch++)
                {
                    var src = new ReadOnlySpan<int>((void*)f.Data[ch], nb);
                    for (int i = 0; i < nb; i++)
                        dst[i * channels + ch] = src[i] * (1f / int.MaxValue);
                }
                break;

            // ── Double ────────────────────────────────────────────────────────
            case AVSampleFormat.Dbl:
            {
                var src = new ReadOnlySpan<double>((void*)f.Data[0], total);
                for (int i = 0; i < total; i++) dst[i] = (float)src[i];
                break;
            }
            case AVSampleFormat.Dblp:
                for (int ch = 0; ch < channels; ch++)
                {
                    var src = new ReadOnlySpan<double>((void*)f.Data[ch], nb);
                    for (int i = 0; i < nb; i++)
                        dst[i * channels + ch] = (float)src[i];
                }
                break;

            // ── Unsigned 8-bit PCM ────────────────────────────────────────────
            case AVSampleFormat.U8:
            {
                var src = new ReadOnlySpan<byte>((void*)f.Data[0], total);
                for (int i = 0; i < total; i++)
                    dst[i] = (src[i] - 128) * (1f / 128f);
                break;
            }
            case AVSampleFormat.U8p:
                for (int ch = 0; ch < channels; ch++)
                {
                    var src = new ReadOnlySpan<byte>((void*)f.Data[ch], nb);
                    for (int i = 0; i < nb; i++)
                        dst[i * channels + ch] = (src[i] - 128) * (1f / 128f);
                }
                break;

            // Any other format, such as 64-bit integer, stops decoding.
            default:
                throw new NotSupportedException($"Unsupported sample format: {fmt}");
        }

        output.AdvanceWrite(total);
    }

    // ── Vectorized converters ─────────────────────────────────────────────────

    private static unsafe void ConvertS16(byte* src, Span<float> dst)
    {
        // Converts dst.Length samples, so the source must hold at least that many shorts.
        int total = dst.Length;
        short* s = (short*)src;
        fixed (float* d = dst)
        {
            int i = 0;

            if (Vector256.IsHardwareAccelerated)
            {
                // Rounds down to a multiple of 8. With 1027 samples, 1024 go through vectors and
                // the last 3 through the scalar tail.
                int end256 = total - (total % 8);
                Vector256<float> scale = Vector256.Create(1f / 32768f);

                // Each step loads 8 shorts (128 bits), widens them into two 4-int halves, joins
                // them into 8 ints, and converts and scales them into 8 floats.
                for (; i < end256; i += 8)
                {
                    (Vector128<int> lo, Vector128<int> hi) = Vector128.Widen(Vector128.Load(s + i));
                    Vector256.Store(
                        Vector256.ConvertToSingle(Vector256.Create(lo, hi)) * scale,
                        d + i);
                }
            }

            for (; i < total; i++) d[i] = s[i] * (1f / 32768f);
        }
    }

    private static unsafe void ConvertS32(byte* src, Span<float> dst)
    {
        int total = dst.Length;
        int* s = (int*)src;
        fixed (float* d = dst)
        {
            int i = 0;

            // Each 256-bit load reads 8 ints directly, with no widening step needed.
            if (Vector256.IsHardwareAccelerated)
            {
                int end256 = total - (total % 8);
                Vector256<float> scale = Vector256.Create(1f / int.MaxValue);

                for (; i < end256; i += 8)
                    Vector256.Store(
                        Vector256.ConvertToSingle(Vector256.Load(s + i)) * scale,
                        d + i);
            }

            for (; i < total; i++) d[i] = s[i] * (1f / int.MaxValue);
        }
    }

    // ── Amortised doubling float buffer ──────────────────────────────────────
    // GetWriteSpan lets callers write directly into the buffer.

    private sealed class SampleBuffer
    {
        private float[] _buffer;
        /// <summary>
        /// _count holds the floats committed so far; space handed out by GetWriteSpan is not
        /// counted until AdvanceWrite.
        /// </summary>
        private int _count;

        public SampleBuffer(int initialCapacity)
        {
            // The buffer never starts below 1024 floats, even when the estimate is smaller.
            _buffer = new float[Math.Max(1024, initialCapacity)];
        }

        public Span<float> GetWriteSpan(int needed)
        {
            EnsureCapacity(_count + needed);
            // The span points into the current array, so the caller must finish writing before the
            // next GetWriteSpan, because a resize moves the data to a new array.
            return _buffer.AsSpan(_count, needed);
        }

        /// <summary>
        /// n is expected not to exceed the needed count passed to the preceding GetWriteSpan; no
        /// check is made.
        /// </summary>
        public void AdvanceWrite(int n) => _count += n;

        private void EnsureCapacity(int required)
        {
            if (_buffer.Length >= required) return;
            // Capacity doubles until it fits, so 1024 needing 5000 grows to 8192. Array.Resize
            // copies the existing samples across.
            int cap = _buffer.Length;
            while (cap < required) cap *= 2;
            Array.Resize(ref _buffer, cap);
        }

        public float[] ToArray() => _count == _buffer.Length ? _buffer : _buffer[.._count];
    }
}
