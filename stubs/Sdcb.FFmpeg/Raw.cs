// Stands in for the Sdcb.FFmpeg package: FFmpeg 5.1's own enums and structs, and its
// functions called through DllImport from Debian 12's libavformat59, libavcodec59 and libavutil57.
using System;
using System.Runtime.InteropServices;

namespace Sdcb.FFmpeg.Raw;

public enum AVMediaType { Audio = 1 }

public enum AVDiscard { All = 48 }

/// <summary>
/// Numbered 0 to 9 as in FFmpeg, whose enum also has None (-1), S64 (10) and S64p (11).
/// </summary>
public enum AVSampleFormat { U8, S16, S32, Flt, Dbl, U8p, S16p, S32p, Fltp, Dblp }

public struct AVRational
{
    public int Num;
    public int Den;
}

/// <summary>
/// Size 24 as in FFmpeg, but only nb_channels is declared; the order and mask fields are not.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct AVChannelLayout
{
    [FieldOffset(4)] public int nb_channels;
}

public static unsafe class LibAv
{
    private const string Format = "libavformat.so.59", Codec = "libavcodec.so.59", Util = "libavutil.so.57";

    public const int AVERROR_EOF = -541478725, AVERROR_EAGAIN = -11;

    [DllImport(Format)] public static extern int avformat_open_input(byte** ps, string url, void* fmt, void* options);
    [DllImport(Format)] public static extern int avformat_find_stream_info(byte* ic, void* options);
    [DllImport(Format)] public static extern int av_find_best_stream(byte* ic, AVMediaType type, int wanted, int related, void* decoder, int flags);
    [DllImport(Format)] public static extern int av_read_frame(byte* s, byte* pkt);
    [DllImport(Format)] public static extern void avformat_close_input(byte** s);
    [DllImport(Codec)] public static extern byte* avcodec_find_decoder(int id);
    [DllImport(Codec)] public static extern byte* avcodec_alloc_context3(byte* codec);
    [DllImport(Codec)] public static extern int avcodec_parameters_to_context(byte* codec, byte* par);
    [DllImport(Codec)] public static extern int avcodec_open2(byte* avctx, byte* codec, void* options);
    [DllImport(Codec)] public static extern int avcodec_send_packet(byte* avctx, byte* avpkt);
    [DllImport(Codec)] public static extern int avcodec_receive_frame(byte* avctx, byte* frame);
    [DllImport(Codec)] public static extern void avcodec_free_context(byte** avctx);
    [DllImport(Codec)] public static extern byte* av_packet_alloc();
    [DllImport(Codec)] public static extern void av_packet_unref(byte* pkt);
    [DllImport(Codec)] public static extern void av_packet_free(byte** pkt);
    [DllImport(Util)] public static extern byte* av_frame_alloc();
    [DllImport(Util)] public static extern void av_frame_free(byte** frame);
    [DllImport(Util)] private static extern int av_strerror(int errnum, byte* buf, nuint size);

    // Throws with FFmpeg's own message for a negative return code.
    public static int ThrowIfError(this int code)
    {
        if (code >= 0) return code;
        byte* buf = stackalloc byte[256];
        av_strerror(code, buf, 256);
        throw new InvalidOperationException(Marshal.PtrToStringUTF8((IntPtr)buf));
    }
}
