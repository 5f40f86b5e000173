using TeltaRia.Video;

namespace TeltaRia.Tests;

public sealed class Nv12ResamplerTests
{
    // A 4x2 frame, luma 10..80 and chroma pairs (100,200) (110,210), turned and centred on black
    // (16) and neutral chroma (128) at its own scale; each row of the expected target is one group.
    [Theory]
    [InlineData(0, 4, 6, "16 16 16 16|16 16 16 16|10 20 30 40|50 60 70 80|16 16 16 16|16 16 16 16|128 128 128 128|100 200 110 210|128 128 128 128")]
    [InlineData(180, 4, 6, "16 16 16 16|16 16 16 16|80 70 60 50|40 30 20 10|16 16 16 16|16 16 16 16|128 128 128 128|110 210 100 200|128 128 128 128")]
    [InlineData(90, 6, 4, "16 16 50 10 16 16|16 16 60 20 16 16|16 16 70 30 16 16|16 16 80 40 16 16|128 128 100 200 128 128|128 128 110 210 128 128")]
    [InlineData(270, 6, 4, "16 16 40 80 16 16|16 16 30 70 16 16|16 16 20 60 16 16|16 16 10 50 16 16|128 128 110 210 128 128|128 128 100 200 128 128")]
    public void FrameIsTurnedAndLetterboxed(int rotation, int width, int height, string expected)
    {
        var target = new byte[width * height * 3 / 2];
        new Nv12Resampler().ResizeToFit([10, 20, 30, 40, 50, 60, 70, 80, 100, 200, 110, 210], 4, 2, target, width, height, rotation);
        Assert.Equal(expected.Split(' ', '|').Select(byte.Parse), target);
    }
}
