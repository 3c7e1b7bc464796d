// Stands in for the Sdcb.FFmpeg package: decoding through FFmpeg 5.1's libavcodec.
using System;
using Sdcb.FFmpeg.Raw;
using Sdcb.FFmpeg.Utils;

namespace Sdcb.FFmpeg.Codecs;

public sealed unsafe class Codec
{
    internal readonly byte* Pointer;

    private Codec(byte* pointer) => Pointer = pointer;

    public static Codec FindDecoderById(int codecId)
    {
        byte* pointer = LibAv.avcodec_find_decoder(codecId);
        if (pointer == null) throw new InvalidOperationException($"No decoder for codec id {codecId}");
        return new Codec(pointer);
    }
}

// AVCodecParameters: codec_id at 4.
public sealed unsafe class CodecParameters(byte* pointer)
{
    internal readonly byte* Pointer = pointer;

    public int CodecId => *(int*)(Pointer + 4);
}

// AVCodecContext: sample_rate at 352, thread_count at 636, ch_layout at 920.
public sealed unsafe class CodecContext : IDisposable
{
    internal byte* Pointer;

    public CodecContext(Codec codec) => Pointer = LibAv.avcodec_alloc_context3(codec.Pointer);

    public int SampleRate => *(int*)(Pointer + 352);
    public int ThreadCount { set => *(int*)(Pointer + 636) = value; }
    public AVChannelLayout ChLayout => *(AVChannelLayout*)(Pointer + 920);

    public void FillParameters(CodecParameters parameters) =>
        LibAv.avcodec_parameters_to_context(Pointer, parameters.Pointer).ThrowIfError();

    public void Open(Codec codec) => LibAv.avcodec_open2(Pointer, codec.Pointer, null).ThrowIfError();

    internal void SendPacket(Packet packet) => LibAv.avcodec_send_packet(Pointer, packet.Pointer).ThrowIfError();

    // False once the decoder needs another packet or has no more frames.
    internal bool ReceiveFrame(Frame frame)
    {
        int code = LibAv.avcodec_receive_frame(Pointer, frame.Pointer);
        return code != LibAv.AVERROR_EAGAIN && code != LibAv.AVERROR_EOF && code.ThrowIfError() >= 0;
    }

    public void Dispose()
    {
        fixed (byte** pointer = &Pointer) LibAv.avcodec_free_context(pointer);
    }
}

// AVPacket: stream_index at 36.
public sealed unsafe class Packet : IDisposable
{
    internal byte* Pointer = LibAv.av_packet_alloc();

    public int StreamIndex => *(int*)(Pointer + 36);

    internal void Unref() => LibAv.av_packet_unref(Pointer);

    public void Dispose()
    {
        fixed (byte** pointer = &Pointer) LibAv.av_packet_free(pointer);
    }
}
