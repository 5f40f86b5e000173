/*
 * Builds a small RGB preview of a background-replacement scene from NV12 frames. The visible frame
 * size is worked out after rotation and scaled so its longer edge is at most 640 pixels. Each
 * preview pixel is then taken by nearest-neighbour sampling: pixels inside the crop come from the
 * camera frame and pixels outside come from the background frame. Outside pixels can also be mixed
 * with the source frame through a bilinearly sampled mask. Sample positions are precomputed per
 * column and per row, and then the locked bitmap is filled row by row. NormalizedCrop gives the
 * crop as fractions of the visible image, with the same rotation and mirroring as the picture.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

/// <summary>
/// Holds a preview image together with its crop rectangle, expressed as 0 to 1 fractions of the
/// image's width and height.
/// </summary>
internal sealed record BackgroundWidePreview(Bitmap Image, RectangleF NormalizedCrop)
{
    internal object? DecisionToken { get; init; }
}

internal static class BackgroundWidePreviewRenderer
{
    internal const int MaximumEdge = 640;

    internal static BackgroundWidePreview RenderSource(
        DecodedVideoFrame source,
        BackgroundGeometry crop,
        bool mirror)
    {
        // Passing the source as both camera and background, with a full-frame crop, puts every
        // pixel inside the crop, so the image is the plain source frame with no mask. Only the
        // reported crop is then replaced by the real one.
        var preview = Render(source, source, source, null, new BackgroundGeometry(0, 0,
            source.Width, source.Height), mirror);
        return preview with { NormalizedCrop = NormalizedCrop(source, crop, mirror) };
    }

    internal static unsafe BackgroundWidePreview Render(
        DecodedVideoFrame source,
        DecodedVideoFrame camera,
        DecodedVideoFrame background,
        BackgroundMask? mask,
        BackgroundGeometry crop,
        bool mirror)
    {
        int rotation = source.RotationDegrees;
        bool quarter = rotation is 90 or 270;
        int visibleWidth = quarter ? source.Height : source.Width;
        int visibleHeight = quarter ? source.Width : source.Height;
        // Frames are only ever scaled down. A 1920x1080 frame gives scale 1/3 and a 640x360
        // preview, while a 300x200 frame keeps scale 1.
        double scale = Math.Min(1.0, 640.0 / Math.Max(visibleWidth, visibleHeight));
        // The & ~1 clears the low bit so both sides are even, and Max keeps each side at least 2.
        // For example, a computed width of 641 becomes 640.
        int width = Math.Max(2, (int)Math.Round(visibleWidth * scale) & ~1);
        int height = Math.Max(2, (int)Math.Round(visibleHeight * scale) & ~1);
        int[] visibleXs = new int[width];
        int[] visibleYs = new int[height];
        int[] lowerXs = new int[width], higherXs = new int[width];
        float[] xWeights = new float[width];
        int[] lowerYs = new int[height], higherYs = new int[height];
        float[] yWeights = new float[height];
        for (int column = 0; column < width; column++)
        {
            // Mirroring reverses which visible column is sampled. With 1920 visible and 640
            // preview columns, column 0 samples x = (0.5 * 1920 / 640) = 1, or 1918 when mirrored.
            // Min keeps the last column in range.
            int displayed = mirror ? width - 1 - column : column;
            visibleXs[column] = Math.Min(visibleWidth - 1, (int)((displayed + 0.5) * visibleWidth / width));
            // The mask is sampled in visible, rotated coordinates, so its width spans the visible
            // width. These lookups are filled only when a mask is given.
            if (mask != null) Map(visibleXs[column], visibleWidth, mask.Width,
                out lowerXs[column], out higherXs[column], out xWeights[column]);
        }
        for (int row = 0; row < height; row++)
        {
            visibleYs[row] = Math.Min(visibleHeight - 1, (int)((row + 0.5) * visibleHeight / height));
            if (mask != null) Map(visibleYs[row], visibleHeight, mask.Height,
                out lowerYs[row], out higherYs[row], out yWeights[row]);
        }

        // The source frame's colour description also drives the conversion of camera and
        // background pixels.
        var coefficients = VideoColorConverter.GetRgbCoefficients(source.ColorInfo);
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            var bits = bitmap.LockBits(new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                for (int row = 0; row < height; row++)
                {
                    // Rows are addressed through Stride because bitmap rows may be padded. The
                    // span covers only the width*4 bytes that are written, and that size is
                    // overflow-checked.
                    var destination = new Span<byte>((void*)(bits.Scan0
                        + (nint)row * bits.Stride), checked(width * 4));
                    for (int column = 0; column < width; column++)
                    {
                        // Turns the visible position back into the frame's stored pixel grid,
                        // which both the crop test and the NV12 indexing use.
                        var (x, y) = BackgroundGeometry.Unoriented(
                            visibleXs[column], visibleYs[row],
                            source.Width, source.Height, source.RotationDegrees);
                        bool inside = x >= crop.X && x < crop.X + crop.Width
                            && y >= crop.Y && y < crop.Y + crop.Height;
                        // These coordinates are relative to the crop and clamped into it, because
                        // camera and background are both read at crop size. For example, a pixel
                        // at x = 50 with crop X = 100 reads column 0.
                        int cameraX = Math.Clamp(x - crop.X, 0, crop.Width - 1);
                        int cameraY = Math.Clamp(y - crop.Y, 0, crop.Height - 1);
                        int offset = column * 4;
                        var selected = inside ? camera : background;
                        // NV12 stores the full Y plane first, then one interleaved U,V row for
                        // every two Y rows at full width, and & ~1 picks the U byte of the pair.
                        // For a 4x2 frame, pixel (3,1) reads Y at index 7 and U,V at 8 + 0 + 2 =
                        // 10 and 11.
                        int selectedUv = selected.Width * selected.Height
                            + cameraY / 2 * selected.Width + (cameraX & ~1);
                        coefficients.ConvertPixel(selected.Nv12[cameraY * selected.Width + cameraX],
                            selected.Nv12[selectedUv], selected.Nv12[selectedUv + 1],
                            out destination[offset], out destination[offset + 1],
                            out destination[offset + 2]);
                        // Outside the crop, the alpha is interpolated from the four nearest mask
                        // samples. It then mixes the source frame's own pixel, read at uncropped
                        // coordinates, with the background colour already written.
                        if (!inside && mask != null)
                        {
                            float alphaTop = mask.Alpha[lowerYs[row] * mask.Width + lowerXs[column]];
                            float alphaBottom = mask.Alpha[lowerYs[row] * mask.Width + higherXs[column]];
                            float lowerAlpha = alphaTop + (alphaBottom - alphaTop) * xWeights[column];
                            float alphaLowerTop = mask.Alpha[higherYs[row] * mask.Width + lowerXs[column]];
                            float alphaLowerBottom = mask.Alpha[higherYs[row] * mask.Width + higherXs[column]];
                            float higherAlpha = alphaLowerTop + (alphaLowerBottom - alphaLowerTop) * xWeights[column];
                            float alpha = lowerAlpha * (1f - yWeights[row]) + higherAlpha * yWeights[row];
                            int sourceUv = source.Width * source.Height + y / 2 * source.Width + (x & ~1);
                            coefficients.ConvertPixel(source.Nv12[y * source.Width + x],
                                source.Nv12[sourceUv], source.Nv12[sourceUv + 1],
                                out byte sourceRed, out byte sourceGreen, out byte sourceBlue);
                            destination[offset] = BackgroundCompositor.Blend(sourceRed, destination[offset], alpha);
                            destination[offset + 1] = BackgroundCompositor.Blend(sourceGreen, destination[offset + 1], alpha);
                            destination[offset + 2] = BackgroundCompositor.Blend(sourceBlue, destination[offset + 2], alpha);
                        }
                        // Alpha is always opaque, so the premultiplied format keeps the colour
                        // bytes as written.
                        destination[offset + 3] = 255;
                    }
                }
            }
            finally { bitmap.UnlockBits(bits); }
        }
        catch
        {
            // The bitmap is disposed only on failure. On success, ownership passes to the returned
            // preview.
            bitmap.Dispose();
            throw;
        }
        return new BackgroundWidePreview(bitmap, NormalizedCrop(source, crop, mirror));
    }

    internal static RectangleF NormalizedCrop(DecodedVideoFrame source, BackgroundGeometry crop, bool mirror)
    {
        // Rotates the crop from stored-frame coordinates into visible coordinates. With a
        // 1920x1080 frame at 90 degrees, crop (100, 200, 800x600) becomes (280, 100, 600x800).
        RectangleF visibleCrop = source.RotationDegrees switch
        {
            90 => new RectangleF(source.Height - crop.Y - crop.Height, crop.X,
                crop.Height, crop.Width),
            180 => new RectangleF(source.Width - crop.X - crop.Width,
                source.Height - crop.Y - crop.Height, crop.Width, crop.Height),
            270 => new RectangleF(crop.Y, source.Width - crop.X - crop.Width,
                crop.Height, crop.Width),
            _ => new RectangleF(crop.X, crop.Y, crop.Width, crop.Height)
        };
        int visibleWidth = source.RotationDegrees is 90 or 270 ? source.Height : source.Width;
        int visibleHeight = source.RotationDegrees is 90 or 270 ? source.Width : source.Height;
        // Dividing by the visible 1080x1920 size gives about (0.259, 0.052, 0.556, 0.417).
        var normalized = new RectangleF(visibleCrop.X / visibleWidth, visibleCrop.Y / visibleHeight,
            visibleCrop.Width / visibleWidth, visibleCrop.Height / visibleHeight);
        // Mirroring flips the rectangle about the vertical centre line, so Right 0.815 becomes X
        // 0.185 and the width is unchanged.
        if (mirror) normalized.X = 1f - normalized.Right;
        return normalized;
    }

    private static void Map(int pixel, int length, int maskLength,
        out int low, out int high, out float weight)
    {
        // Maps a pixel centre to a mask coordinate, clamped into the mask, which gives the two
        // neighbouring samples and the fraction between them. For pixel 1 of 1920 and a 256-wide
        // mask, 1.5 * 256 / 1920 - 0.5 = -0.3, which clamps to 0, giving low 0, high 1 and weight
        // 0.
        double position = Math.Clamp((pixel + 0.5) * maskLength / length - 0.5,
            0, maskLength - 1);
        low = (int)position;
        high = Math.Min(maskLength - 1, low + 1);
        weight = (float)(position - low);
    }
}
