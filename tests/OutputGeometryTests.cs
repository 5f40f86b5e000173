using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class OutputGeometryTests
{
    // Luma 0..n-1 in reading order, then chroma 100.. so every byte tells where it came from.
    private static DecodedVideoFrame Numbered(int width, int height, int rotation = 0) =>
        new([.. Enumerable.Range(0, width * height).Select(i => (byte)i), .. Enumerable.Range(100, width * height / 2).Select(i => (byte)i)],
            width, height, 1, 0, rotation);

    [Fact]
    public void DigitalZoomCutsOutTheBackgroundGeometryCrop()
    {
        byte[] buffer = [];
        var zoomed = DigitalZoom.Apply(Numbered(8, 4), 2, 0.5, 0.5, ref buffer);
        Assert.Equal((4, 2), (zoomed.Width, zoomed.Height));
        Assert.Equal([2, 3, 4, 5, 10, 11, 12, 13, 102, 103, 104, 105], zoomed.Nv12);
        Assert.Same(buffer, zoomed.Nv12);
        Assert.Equal(new RectangleF(2, 0, 4, 2), DigitalZoom.Crop(8, 4, 2, 0.5, 0.5));
    }

    [Fact]
    public void FrameMirrorFlipsTheShownLeftAndRight()
    {
        byte[] pixels = [];
        Assert.Equal([3, 2, 1, 0, 7, 6, 5, 4, 102, 103, 100, 101], FrameMirror.Apply(Numbered(4, 2), true, ref pixels).Nv12);
        // Turned a quarter, the shown left and right are the frame's top and bottom rows.
        Assert.Equal([4, 5, 6, 7, 0, 1, 2, 3, 100, 101, 102, 103], FrameMirror.Apply(Numbered(4, 2, 90), true, ref pixels).Nv12);
    }

    [Fact]
    public void FrameMirrorRendersTheCropFlipped()
    {
        // A drawn-on source and a reused target, as the output path has them.
        using var source = new Bitmap(4, 2);
        using (var graphics = Graphics.FromImage(source)) { graphics.Clear(Color.Blue); graphics.FillRectangle(Brushes.Red, 0, 0, 1, 1); }
        Bitmap? target = null;
        FrameMirror.Render(source, new RectangleF(0, 0, 2, 2), false, ref target);
        using var output = FrameMirror.Render(source, new RectangleF(0, 0, 2, 2), true, ref target);
        Assert.Equal((Color.Blue.ToArgb(), Color.Red.ToArgb()), (output.GetPixel(0, 0).ToArgb(), output.GetPixel(1, 0).ToArgb()));
    }
}
