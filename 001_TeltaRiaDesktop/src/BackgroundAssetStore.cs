using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TeltaRia.Desktop;

/// <summary>
/// Keeps the imported background images in one folder, each under the SHA-256 of its bytes as its
/// asset id.
/// </summary>
internal sealed class BackgroundAssetStore
{
    private static readonly string[] Extensions = [".png", ".jpg"];
    private readonly string directory;

    /// <summary>
    /// Null means the Backgrounds folder beside the default settings file.
    /// </summary>
    internal BackgroundAssetStore(string? directory) =>
        this.directory = directory ?? Path.Combine(AppSettings.DirectoryPath, "Backgrounds");

    /// <summary>
    /// Copies a PNG or JPEG into the store and deletes every other asset that is not in
    /// keepAssetIds; the result carries the new asset id and the file's name.
    /// </summary>
    internal Task<BackgroundSettings> ImportAsync(string path, CancellationToken cancellationToken, IReadOnlyCollection<string> keepAssetIds) => Task.Run(() =>
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The format comes from the signature, not the file name.
        string extension = bytes.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? ".png"
            : bytes.Take(3).SequenceEqual(new byte[] { 0xFF, 0xD8, 0xFF }) ? ".jpg"
            : throw new InvalidDataException("Choose a PNG or JPEG image.");
        // The limits that the Background page names: 20 MB, and 16 megapixels of an image that decodes.
        if (bytes.Length > 20 * 1024 * 1024) throw new InvalidDataException("Choose an image of up to 20 MB.");
        Size size;
        try { using var image = Image.FromStream(new MemoryStream(bytes)); size = image.Size; }
        catch (Exception error) when (error is ArgumentException or ExternalException or OutOfMemoryException) { throw new InvalidDataException("The image could not be read.", error); }
        if ((long)size.Width * size.Height > 16_000_000) throw new InvalidDataException("Choose an image of up to 16 megapixels.");
        string id = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, id + extension);
        if (!File.Exists(target))
        {
            // Written beside and moved into place, so an asset file is never half written.
            string temporary = $"{target}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, target, true);
        }
        foreach (string file in Directory.GetFiles(directory))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (BackgroundSettings.IsAssetId(name) && name != id && !keepAssetIds.Contains(name)) File.Delete(file);
        }
        return new BackgroundSettings(AssetId: id, DisplayName: Path.GetFileName(path));
    }, cancellationToken);

    /// <summary>
    /// A copy at most 320x180, or null when the asset is not in the store.
    /// </summary>
    internal Bitmap? LoadThumbnail(string assetId)
    {
        if (Find(assetId) is null) return null;
        using Bitmap image = LoadImage(assetId);
        double scale = Math.Min(1, Math.Min(320d / image.Width, 180d / image.Height));
        var thumbnail = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
        using var graphics = Graphics.FromImage(thumbnail);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(image, new Rectangle(Point.Empty, thumbnail.Size));
        return thumbnail;
    }

    /// <summary>
    /// The asset's image, read fully so the file stays free.
    /// </summary>
    internal Bitmap LoadImage(string assetId)
    {
        string file = Find(assetId) ?? throw new FileNotFoundException("The background image is missing.", assetId);
        using var stream = new MemoryStream(File.ReadAllBytes(file));
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    // Only a well-formed id reaches the file system, so an id read from settings cannot name
    // another folder.
    private string? Find(string assetId) => BackgroundSettings.IsAssetId(assetId)
        ? Extensions.Select(extension => Path.Combine(directory, assetId + extension)).FirstOrDefault(File.Exists)
        : null;
}
