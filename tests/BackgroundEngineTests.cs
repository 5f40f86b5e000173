/*
 * Tests segmentation engines, which map a decoded NV12 frame to a float mask of the engine's own
 * size. The placeholder ONNX model is checked for the shape and range of its mask. The chair
 * engine is given two FixedEngine inputs to show how a coarse chair mask is scaled up and combined
 * with the person mask.
 */
using TeltaRia.Desktop;
using TeltaRia.Video;

namespace TeltaRia.Tests;

public sealed class BackgroundEngineTests
{
    /// <summary>
    /// Builds a flat grey NV12 frame: width·height luma bytes, then width·height/2 chroma bytes at
    /// 128, which is neutral.
    /// </summary>
    internal static DecodedVideoFrame Frame(int width, int height, byte luma = 120) =>
        new(Enumerable.Repeat(luma, width * height).Concat(Enumerable.Repeat((byte)128, width * height / 2)).ToArray(),
            width, height, 1, 0, 0, VideoColorInfo.Bt709Limited);

    [Fact]
    public void PlaceholderModelSegmentsAFrame()
    {
        using var engine = new OnnxBackgroundSegmentationEngine();
        var mask = engine.Segment(Frame(64, 48), CancellationToken.None);
        // The mask is 256×256 whatever the frame size; the frame here is only 64×48.
        Assert.Equal((256, 256), (engine.MaskWidth, engine.MaskHeight));
        Assert.Equal(256 * 256, mask.Length);
        Assert.All(mask, value => Assert.InRange(value, 0f, 1f));
    }

    [Fact]
    public void ChairMaskIsScaledAndKeptWherePersonDropsIt()
    {
        using var engine = new ChairBackgroundSegmentationEngine(
            new FixedEngine(4, 4, [.. Enumerable.Repeat(0.5f, 16)]), new FixedEngine(2, 2, [0, 1, 0, 0]));
        // The result has the person engine's 16 values (4×4), not the frame's 256.
        var mask = engine.Segment(Frame(16, 16), CancellationToken.None);
        // Chair column 1 of row 0 covers the right half of the top rows, blended toward its neighbours.
        Assert.Equal([0.5f, 0.5f, 0.75f, 1f], mask.Take(4));
        // The expected values fit half-pixel bilinear scaling of the 2×2 chair mask, giving row 0
        // as 0, 0.25, 0.75, 1, followed by taking the larger of that and the person's 0.5. On the
        // bottom row the chair is 0, so 0.5 is left.
        Assert.Equal([0.5f, 0.5f, 0.5f, 0.5f], mask.Skip(12));
    }

    internal sealed class FixedEngine(int width, int height, float[] mask) : IBackgroundSegmentationEngine
    {
        public bool Optimized => true;
        public int MaskWidth => width;
        public int MaskHeight => height;
        public string ProcessingDescription => "fixed";
        public BackgroundEngineDebugMetrics DebugMetrics => new(ProcessingDebugProvider.Cpu);
        /// <summary>
        /// Returns a copy on every call, so a caller that writes into the mask cannot change what
        /// the next call returns.
        /// </summary>
        public float[] Segment(DecodedVideoFrame frame, CancellationToken cancellationToken) => (float[])mask.Clone();
        public void Dispose() { }
    }
}
