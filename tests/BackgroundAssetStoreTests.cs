/*
 * Tests importing background images into a BackgroundAssetStore kept in a temporary folder. Image
 * writes a solid-colour bitmap in a chosen format. An import returns an asset ID and a display
 * name, after which the store serves a thumbnail and the full image for that ID. The keep list
 * passed to each import decides which earlier assets survive. A refused import throws
 * InvalidDataException and leaves the stored files as they were.
 */
using System.Drawing.Imaging;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class BackgroundAssetStoreTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "teltaria-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    /// <summary>
    /// Creates the folder on first use and returns the path of the saved file; the defaults of
    /// 640×360 give a thumbnail of exactly half size.
    /// </summary>
    private string Image(string name, Color color, ImageFormat format, int width = 640, int height = 360)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        using var image = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(image)) graphics.Clear(color);
        image.Save(path, format);
        return path;
    }

    [Fact]
    public async Task ImportGivesAnAssetIdAThumbnailAndTheImageAndPrunesWhatIsNotKept()
    {
        var store = new BackgroundAssetStore(Path.Combine(directory, "Backgrounds"));
        var first = await store.ImportAsync(Image("beach.png", Color.Blue, ImageFormat.Png), CancellationToken.None, []);
        Assert.True(BackgroundSettings.IsAssetId(first.AssetId));
        Assert.Equal("beach.png", first.DisplayName);
        // 640×360 comes back as a 320×180 thumbnail, keeping the 16:9 shape.
        using (var thumbnail = store.LoadThumbnail(first.AssetId!)) Assert.Equal(new Size(320, 180), thumbnail!.Size);
        using (var image = store.LoadImage(first.AssetId!)) Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(10, 10).ToArgb());

        // First is in the keep list, so importing second must not prune it.
        var second = await store.ImportAsync(Image("forest.jpg", Color.Green, ImageFormat.Jpeg), CancellationToken.None, [first.AssetId!]);
        Assert.NotNull(store.LoadThumbnail(first.AssetId!));
        // This import keeps only second, so first is pruned and LoadThumbnail then returns null
        // for it rather than throwing.
        await store.ImportAsync(Image("city.png", Color.Gray, ImageFormat.Png), CancellationToken.None, [second.AssetId!]);
        Assert.Null(store.LoadThumbnail(first.AssetId!));
        Assert.NotNull(store.LoadThumbnail(second.AssetId!));
        // A GIF is refused even though it decodes as an image.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportAsync(Image("notes.gif", Color.Red, ImageFormat.Gif), CancellationToken.None, []));
    }

    [Fact]
    public async Task ImportRefusesTooManyPixelsTooManyBytesAndWhatDoesNotDecodeAndKeepsTheStore()
    {
        var store = new BackgroundAssetStore(Path.Combine(directory, "Backgrounds"));
        // This asset must survive every refused import below, even though each of them passes an
        // empty keep list, so a refusal happens before any pruning.
        var kept = await store.ImportAsync(Image("beach.png", Color.Blue, ImageFormat.Png), CancellationToken.None, []);
        var small = File.ReadAllBytes(Image("small.png", Color.Green, ImageFormat.Png));
        // Writes raw bytes so that files can be built which are not valid bitmaps.
        string Write(string name, byte[] bytes) { var path = Path.Combine(directory, name); File.WriteAllBytes(path, bytes); return path; }
        // 20 megapixels; a decodable image padded past 20 MB after its end; a PNG signature on nothing.
        foreach (var refused in new[] { Image("wide.png", Color.Red, ImageFormat.Png, 5000, 4000), Write("padded.png", [.. small, .. new byte[20 * 1024 * 1024]]), Write("broken.png", [.. small.Take(8), .. new byte[64]]) })
        {
            // 5000×4000 is exactly 20,000,000 pixels, so that many pixels is already too many; the
            // padded file is refused on size alone although its image would decode.
            await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportAsync(refused, CancellationToken.None, []));
            // Stored files are named by asset ID with a .png extension, and nothing else may be
            // left in the folder, not even a partial file from the refused import.
            Assert.Equal([kept.AssetId + ".png"], Directory.GetFiles(Path.Combine(directory, "Backgrounds")).Select(Path.GetFileName));
        }
    }
}
