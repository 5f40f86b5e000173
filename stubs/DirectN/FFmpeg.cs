// Part of the DirectN stand-in: P/Invokes into Debian's FFmpeg 5.1 (libavcodec59, libavformat59, libavutil57, libswscale6), which decode for it.
using System.Runtime.InteropServices;

namespace DirectN;

/// <summary>
/// Only the calls the decoder and the source reader use. Struct fields are read at their FFmpeg 5.1
/// x86-64 offsets (checked against the libav*-dev 5.1 headers).
/// </summary>
internal static unsafe class FFmpeg
{
    private const string Codec = "libavcodec.so.59", Format = "libavformat.so.59", Util = "libavutil.so.57", Scale = "libswscale.so.6";
    internal const int CodecH264 = 27, PixelYuv420 = 0, PixelYuvj420 = 12, PixelBgr0 = 121, MediaVideo = 0, FlagLowDelay = 1 << 19;
    internal const int ErrorAgain = -11, ErrorInvalidData = -1094995529, ErrorEof = -541478725, SeekSize = 0x10000, SeekForce = 0x20000;
    internal const long NoTime = long.MinValue;

    // AVFrame: data[8] at 0, linesize[8] at 64, width 104, height 108, format 116, pts 136,
    // color_range 320, colorspace 332, best_effort_timestamp 344, pkt_duration 360.
    internal static byte** Planes(IntPtr frame) => (byte**)frame;
    internal static int* Strides(IntPtr frame) => (int*)(frame + 64);
    internal static int Width(IntPtr frame) => *(int*)(frame + 104);
    internal static int Height(IntPtr frame) => *(int*)(frame + 108);
    internal static int PixelFormat(IntPtr frame) => *(int*)(frame + 116);
    internal static long Time(IntPtr frame) => *(long*)(frame + 136) is var pts and not NoTime ? pts : *(long*)(frame + 344);
    internal static int ColorRange(IntPtr frame) => *(int*)(frame + 320);
    internal static int ColorSpace(IntPtr frame) => *(int*)(frame + 332);
    internal static long Duration(IntPtr frame) => *(long*)(frame + 360);
    // AVPacket: pts 8, data 24, stream_index 36, duration 64. AVCodecContext: flags 76.
    internal static void SetPacket(IntPtr packet, long pts, long duration) { *(long*)(packet + 8) = pts; *(long*)(packet + 64) = duration; }
    internal static byte* PacketData(IntPtr packet) => *(byte**)(packet + 24);
    internal static int PacketStream(IntPtr packet) => *(int*)(packet + 36);
    internal static void AddFlags(IntPtr context, int flags) => *(int*)(context + 76) |= flags;
    // AVFormatContext: pb 32, streams 48. AVStream: time_base 16, start_time 24, codecpar 208.
    // AVCodecParameters: width 56, height 60. AVIOContext: buffer 8.
    internal static void SetIo(IntPtr format, IntPtr io) => *(IntPtr*)(format + 32) = io;
    internal static IntPtr Stream(IntPtr format, int index) => (*(IntPtr**)(format + 48))[index];
    internal static Rational TimeBase(IntPtr stream) => *(Rational*)(stream + 16);
    internal static long StartTime(IntPtr stream) => *(long*)(stream + 24);
    internal static IntPtr Parameters(IntPtr stream) => *(IntPtr*)(stream + 208);
    internal static (int Width, int Height) Size(IntPtr parameters) => (*(int*)(parameters + 56), *(int*)(parameters + 60));
    internal static IntPtr IoBuffer(IntPtr io) => *(IntPtr*)(io + 8);

    [StructLayout(LayoutKind.Sequential)]
    internal readonly record struct Rational(int Numerator, int Denominator);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadCallback(IntPtr opaque, IntPtr buffer, int size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate long SeekCallback(IntPtr opaque, long offset, int whence);

    [DllImport(Codec)] internal static extern IntPtr avcodec_find_decoder(int id);
    [DllImport(Codec)] internal static extern IntPtr avcodec_alloc_context3(IntPtr codec);
    [DllImport(Codec)] internal static extern int avcodec_parameters_to_context(IntPtr context, IntPtr parameters);
    [DllImport(Codec)] internal static extern int avcodec_open2(IntPtr context, IntPtr codec, IntPtr options);
    [DllImport(Codec)] internal static extern void avcodec_free_context(ref IntPtr context);
    [DllImport(Codec)] internal static extern void avcodec_flush_buffers(IntPtr context);
    [DllImport(Codec)] internal static extern int avcodec_send_packet(IntPtr context, IntPtr packet);
    [DllImport(Codec)] internal static extern int avcodec_receive_frame(IntPtr context, IntPtr frame);
    [DllImport(Codec)] internal static extern IntPtr av_packet_alloc();
    [DllImport(Codec)] internal static extern int av_new_packet(IntPtr packet, int size);
    [DllImport(Codec)] internal static extern void av_packet_unref(IntPtr packet);
    [DllImport(Codec)] internal static extern void av_packet_free(ref IntPtr packet);
    [DllImport(Util)] internal static extern IntPtr av_frame_alloc();
    [DllImport(Util)] internal static extern void av_frame_unref(IntPtr frame);
    [DllImport(Util)] internal static extern void av_frame_free(ref IntPtr frame);
    [DllImport(Util)] internal static extern IntPtr av_malloc(UIntPtr size);
    [DllImport(Util)] internal static extern void av_free(IntPtr pointer);
    [DllImport(Util)] internal static extern void av_log_set_level(int level);
    [DllImport(Util)] internal static extern long av_rescale_q(long value, Rational from, Rational to);
    [DllImport(Format)] internal static extern IntPtr avio_alloc_context(IntPtr buffer, int size, int writable, IntPtr opaque, ReadCallback read, IntPtr write, SeekCallback seek);
    [DllImport(Format)] internal static extern void avio_context_free(ref IntPtr io);
    [DllImport(Format)] internal static extern IntPtr avformat_alloc_context();
    [DllImport(Format)] internal static extern int avformat_open_input(ref IntPtr format, string? url, IntPtr inputFormat, IntPtr options);
    [DllImport(Format)] internal static extern int avformat_find_stream_info(IntPtr format, IntPtr options);
    [DllImport(Format)] internal static extern int av_find_best_stream(IntPtr format, int type, int wanted, int related, out IntPtr decoder, int flags);
    [DllImport(Format)] internal static extern int av_read_frame(IntPtr format, IntPtr packet);
    [DllImport(Format)] internal static extern int av_seek_frame(IntPtr format, int stream, long timestamp, int flags);
    [DllImport(Format)] internal static extern void avformat_close_input(ref IntPtr format);
    [DllImport(Scale)] internal static extern IntPtr sws_getCachedContext(IntPtr context, int sourceWidth, int sourceHeight, int sourceFormat, int width, int height, int format, int flags, IntPtr sourceFilter, IntPtr filter, IntPtr parameters);
    [DllImport(Scale)] internal static extern int sws_scale(IntPtr context, byte** source, int* sourceStrides, int top, int height, byte** destination, int* strides);
    [DllImport(Scale)] internal static extern void sws_freeContext(IntPtr context);
}
