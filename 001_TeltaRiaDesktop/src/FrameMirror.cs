using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TeltaRia.Desktop;

/// <summary>
/// Flips the output left to right as it is shown, into reused pixels or bitmaps.
/// </summary>
internal static class FrameMirror
{
    /// <summary>
    /// The frame is shown turned by RotationDegrees, so its left and right are the ends of each row
    /// at 0 and 180 degrees and the top and bottom rows at 90 and 270.
    /// </summary>
    internal static DecodedVideoFrame Apply(DecodedVideoFrame frame, bool mirrored, ref byte[] pixels)
    {
        if (!mirrored) return frame;
        byte[] source = frame.Nv12;
        int width = frame.Width, height = frame.Height, chroma = width * height;
        if (pixels.Length != source.Length) pixels = new byte[source.Length];
        if (frame.RotationDegrees is 90 or 270)
        {
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(source, (height - 1 - row) * width, pixels, row * width, width);
            for (int row = 0; row < height / 2; row++)
                Buffer.BlockCopy(source, chroma + (height / 2 - 1 - row) * width, pixels, chroma + row * width, width);
        }
        else
        {
            for (int row = 0; row < height; row++)
                for (int x = 0; x < width; x++)
                    pixels[row * width + x] = source[row * width + width - 1 - x];
            // Chroma pairs move whole, so U stays before V.
            for (int offset = chroma; offset < source.Length; offset += width)
                for (int x = 0; x < width; x += 2)
                {
                    pixels[offset + x] = source[offset + width - 2 - x];
                    pixels[offset + x + 1] = source[offset + width - 1 - x];
                }
        }
        return frame with { Nv12 = pixels };
    }

    /// <summary>
    /// Copies the crop of the source pixel for pixel into the reused target, flipped when
    /// mirrored, and returns the target.
    /// </summary>
    internal static Bitmap Render(Bitmap source, RectangleF crop, bool mirrored, ref Bitmap? target)
    {
        var area = Rectangle.Round(crop);
        if (target is null || target.Size != area.Size)
        {
            target?.Dispose();
            target = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        }
        using (var graphics = Graphics.FromImage(target))
        {
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // Mono's RotateFlip leaves a drawn-on bitmap unflipped, so a mirrored crop is drawn flipped:
            // the whole source right to left, placed so that the crop lands on the target.
            if (mirrored) graphics.DrawImage(source, new Rectangle(area.Right, -area.Y, -source.Width, source.Height));
            else graphics.DrawImage(source, new Rectangle(Point.Empty, area.Size), area, GraphicsUnit.Pixel);
        }
        return target;
    }
}
