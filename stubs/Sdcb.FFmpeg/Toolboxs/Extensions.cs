// Stands in for the Sdcb.FFmpeg package: packet reading and decoding loops over FFmpeg 5.1.
using System;
using System.Collections.Generic;
using Sdcb.FFmpeg.Codecs;
using Sdcb.FFmpeg.Formats;
using Sdcb.FFmpeg.Utils;

namespace Sdcb.FFmpeg.Toolboxs.Extensions;

public static class FFmpegExtensions
{
    // Yields the packets of the given streams until the end of the file; each is valid until the next.
    public static IEnumerable<Packet> ReadPackets(this FormatContext format, int[] streamIndexes)
    {
        using var packet = new Packet();
        while (format.ReadFrame(packet))
        {
            if (Array.IndexOf(streamIndexes, packet.StreamIndex) >= 0) yield return packet;
            packet.Unref();
        }
    }

    // Sends one packet and yields the frame once for each frame that the decoder gives for it.
    public static IEnumerable<Frame> DecodePacket(this CodecContext codecContext, Packet packet, Frame frame)
    {
        codecContext.SendPacket(packet);
        while (codecContext.ReceiveFrame(frame)) yield return frame;
    }
}
