using System.Drawing;

namespace TeltaRia.Desktop;

/// <summary>
/// Crop zoom on the PC: cuts out the part of the picture that the zoom and focus point select,
/// without scaling it back up.
/// </summary>
internal static class DigitalZoom
{
    /// <summary>
    /// Cuts out exactly BackgroundGeometry.Crop into the reused buffer; at zoom 1 the frame itself
    /// comes back.
    /// </summary>
    internal static DecodedVideoFrame Apply(DecodedVideoFrame frame, double zoom, double focusX, double focusY, ref byte[] buffer)
    {
        var crop = BackgroundGeometry.Crop(frame, zoom, focusX, focusY);
        if (crop.Width == frame.Width && crop.Height == frame.Height) return frame;
        if (buffer.Length != crop.Width * crop.Height * 3 / 2) buffer = new byte[crop.Width * crop.Height * 3 / 2];
        // Luma rows first, then the half-height interleaved chroma rows; X and Y are even, so every
        // chroma pair stays whole.
        for (int row = 0; row < crop.Height; row++)
            Buffer.BlockCopy(frame.Nv12, (crop.Y + row) * frame.Width + crop.X, buffer, row * crop.Width, crop.Width);
        int sourceChroma = frame.Width * frame.Height, chroma = crop.Width * crop.Height;
        for (int row = 0; row < crop.Height / 2; row++)
            Buffer.BlockCopy(frame.Nv12, sourceChroma + (crop.Y / 2 + row) * frame.Width + crop.X, buffer, chroma + row * crop.Width, crop.Width);
        return frame with { Nv12 = buffer, Width = crop.Width, Height = crop.Height };
    }

    /// <summary>
    /// The bitmap's crop; at zoom 1 the bitmap itself comes back.
    /// </summary>
    internal static Bitmap Apply(Bitmap source, double zoom, double focusX, double focusY)
    {
        var crop = Rectangle.Round(Crop(source.Width, source.Height, zoom, focusX, focusY));
        return crop.Size == source.Size ? source : source.Clone(crop, source.PixelFormat);
    }

    /// <summary>
    /// The same rules as BackgroundGeometry.Crop for an upright picture of this size.
    /// </summary>
    internal static RectangleF Crop(float width, float height, double zoom, double focusX, double focusY)
    {
        var crop = BackgroundGeometry.Crop(new DecodedVideoFrame([], (int)width, (int)height, 0, 0, 0), zoom, focusX, focusY);
        return new RectangleF(crop.X, crop.Y, crop.Width, crop.Height);
    }
}
