// Stands in for the Sdcb.FFmpeg package: an AVFrame of FFmpeg 5.1's libavutil.
using System;
using Sdcb.FFmpeg.Raw;

namespace Sdcb.FFmpeg.Utils;

// AVFrame: data at 0 (8 plane pointers), nb_samples at 112, format at 116, ch_layout at 448.
public sealed unsafe class Frame : IDisposable
{
    internal byte* Pointer = LibAv.av_frame_alloc();

    public ReadOnlySpan<IntPtr> Data => new(Pointer, 8);
    public int NbSamples => *(int*)(Pointer + 112);
    public int Format => *(int*)(Pointer + 116);
    public AVChannelLayout ChLayout => *(AVChannelLayout*)(Pointer + 448);

    public void Dispose()
    {
        fixed (byte** pointer = &Pointer) LibAv.av_frame_free(pointer);
    }
}
