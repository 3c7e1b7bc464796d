// Stands in for the Sdcb.FFmpeg package: demuxing through FFmpeg 5.1's libavformat.
using System;
using System.Collections.Generic;
using System.Linq;
using Sdcb.FFmpeg.Codecs;
using Sdcb.FFmpeg.Raw;

namespace Sdcb.FFmpeg.Formats;

public sealed unsafe class FormatContext : IDisposable
{
    internal byte* Pointer;

    private FormatContext(byte* pointer) => Pointer = pointer;

    public static FormatContext OpenInputUrl(string url)
    {
        byte* pointer = null;
        LibAv.avformat_open_input(&pointer, url, null, null).ThrowIfError();
        return new FormatContext(pointer);
    }

    public void LoadStreamInfo() => LibAv.avformat_find_stream_info(Pointer, null).ThrowIfError();

    // AVFormatContext: nb_streams at 44, streams at 48.
    public IReadOnlyList<MediaStream> Streams =>
        Enumerable.Range(0, *(int*)(Pointer + 44)).Select(i => new MediaStream((*(byte***)(Pointer + 48))[i])).ToArray();

    public MediaStream? FindBestStreamOrNull(AVMediaType type)
    {
        int index = LibAv.av_find_best_stream(Pointer, type, -1, -1, null, 0);
        return index < 0 ? null : Streams[index];
    }

    // False at the end of the file.
    internal bool ReadFrame(Packet packet)
    {
        int code = LibAv.av_read_frame(Pointer, packet.Pointer);
        return code != LibAv.AVERROR_EOF && code.ThrowIfError() >= 0;
    }

    public void Dispose()
    {
        fixed (byte** pointer = &Pointer) LibAv.avformat_close_input(pointer);
    }
}

// AVStream: index at 0, time_base at 16, duration at 32, discard at 52, codecpar at 208.
public sealed unsafe class MediaStream(byte* pointer)
{
    public int Index => *(int*)pointer;
    public AVRational TimeBase => *(AVRational*)(pointer + 16);
    public long Duration => *(long*)(pointer + 32);
    public AVDiscard Discard { set => *(int*)(pointer + 52) = (int)value; }
    public CodecParameters Codecpar => new(*(byte**)(pointer + 208));
}
