/*
 * Converts an NV12 frame into an opaque 32-bit ARGB Bitmap for preview, using nearest-neighbour
 * downscaling to fit 960x540 with even dimensions. Pixels go into a managed buffer first, then are
 * copied into the locked bitmap, row by row when the stride has padding.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal static class Nv12PreviewRenderer
{
    public static Bitmap ToBitmap(DecodedVideoFrame frame) =>
        ToBitmap(frame.Nv12, frame.Width, frame.Height, frame.ColorInfo);

    public static Bitmap ToBitmap(
        byte[] nv12, int width, int height, VideoColorInfo colorInfo = default)
    {
        // NV12 is a full-size Y plane followed by a half-size interleaved UV plane: 1920x1080
        // needs 2073600 + 1036800 = 3110400 bytes.
        int expected = checked(width * height * 3) / 2;
        if (nv12.Length != expected)
        {
            throw new InvalidDataException("Invalid NV12 preview frame.");
        }

        // Scale is capped at 1, so frames are never enlarged. 1920x1080 gives 0.5, so 960x540; &
        // ~1 rounds down to even, with a minimum of 2.
        double scale = Math.Min(1, Math.Min(960d / width, 540d / height));
        int outputWidth = Math.Max(2, (int)Math.Round(width * scale) & ~1);
        int outputHeight = Math.Max(2, (int)Math.Round(height * scale) & ~1);
        byte[] pixels = GC.AllocateUninitializedArray<byte>(
            checked(outputWidth * outputHeight * 4));
        int yPlaneSize = width * height;
        VideoColorConverter.RgbCoefficients coefficients = VideoColorConverter.GetRgbCoefficients(colorInfo);
        for (int y = 0; y < outputHeight; y++)
        {
            int sourceY = Math.Min(height - 1, y * height / outputHeight);
            int uvRow = yPlaneSize + (sourceY / 2) * width;
            for (int x = 0; x < outputWidth; x++)
            {
                int sourceX = Math.Min(width - 1, x * width / outputWidth);
                // Each UV pair serves two horizontal pixels; clamping to width - 2 keeps pair + 1
                // inside the row.
                int pair = Math.Min(width - 2, sourceX & ~1);
                int target = (y * outputWidth + x) * 4;
                // ConvertPixel writes blue, green, red, which matches the B,G,R,A in-memory byte
                // order of Format32bppArgb.
                coefficients.ConvertPixel(
                    nv12[sourceY * width + sourceX],
                    nv12[uvRow + pair],
                    nv12[uvRow + pair + 1],
                    out pixels[target],
                    out pixels[target + 1],
                    out pixels[target + 2]);
                pixels[target + 3] = 255;
            }
        }

        Bitmap bitmap = new(outputWidth, outputHeight, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, outputWidth, outputHeight),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            if (data.Stride == outputWidth * 4)
            {
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            else
            {
                int rowBytes = outputWidth * 4;
                for (int y = 0; y < outputHeight; y++)
                {
                    Marshal.Copy(pixels, y * rowBytes, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
