/*
 * Turns pause image or video bytes into bitmaps of one output size, scaled to fit and centred on
 * black. Images are decoded, turned or flipped by their 0x112 property, then passed to Fit.
 * LoopingPauseVideo reads frames through PauseVideoReader, fits each one, and hands it to a caller
 * callback on a pool thread. It paces frames against a stopwatch and loops by rewinding the
 * reader. Dispose cancels the token that playback waits on, and Completion exposes the background
 * task.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TeltaRia.Desktop;

/// <summary>Loads pause media and decodes video off the UI thread.</summary>
internal static class PauseMedia
{
    internal static Bitmap LoadImage(byte[] bytes, Size outputSize)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var source = Image.FromStream(stream);
        // The product is taken as long so that 50,000 × 50,000 (2.5 billion) cannot overflow int,
        // and oversized images are rejected before Fit allocates the output.
        if ((long)source.Width * source.Height > 64_000_000) throw new InvalidDataException("Choose an image smaller than 64 megapixels.");
        if (source.PropertyIdList.Contains(0x112))
        {
            // Only the first byte picks the transform: values 2–8 map to a flip and/or rotation,
            // and any other value leaves the image as it is.
            var propertyBytes = source.GetPropertyItem(0x112)?.Value;
            if (propertyBytes is { Length: >= 2 })
                source.RotateFlip(propertyBytes[0] switch
                {
                    2 => RotateFlipType.RotateNoneFlipX,
                    3 => RotateFlipType.RotateNoneFlipXY,
                    4 => RotateFlipType.RotateNoneFlipY,
                    5 => RotateFlipType.Rotate90FlipX,
                    6 => RotateFlipType.Rotate90FlipNone,
                    7 => RotateFlipType.Rotate90FlipY,
                    8 => RotateFlipType.Rotate270FlipNone,
                    _ => RotateFlipType.RotateNoneFlipNone
                });
        }
        // Rotation happens before fitting, so values 5–8 swap width and height and Fit scales the
        // turned image.
        return Fit(source, outputSize);
    }

    internal static Bitmap Fit(Image source, Size outputSize)
    {
        // The caller owns the returned bitmap; on a drawing failure the catch disposes it before
        // rethrowing.
        var result = new Bitmap(outputSize.Width, outputSize.Height, PixelFormat.Format32bppArgb);
        try
        {
            using var graphics = Graphics.FromImage(result);
            graphics.Clear(Color.Black);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The smaller ratio keeps the whole source visible, e.g. 1920×1080 into 800×800 gives
            // scale 0.4167, drawn as 800×450 at y = 175 with black bars above and below.
            var scale = Math.Min((double)outputSize.Width / source.Width, (double)outputSize.Height / source.Height);
            // Max(1, …) stops a very thin source from rounding to a zero-size rectangle.
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));
            graphics.DrawImage(source, new Rectangle((outputSize.Width - width) / 2, (outputSize.Height - height) / 2, width, height));
            return result;
        }
        catch { result.Dispose(); throw; }
    }
}

/// <summary>A background-decoded, letterboxed looping video.</summary>
internal sealed class LoopingPauseVideo : IDisposable
{
    /// <summary>
    /// Shared by the playback task and Dispose; the task disposes it when it ends, which is why
    /// Dispose ignores ObjectDisposedException.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private int stopped;
    internal Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Loops because Read can return no frame before the end; each raw frame is disposed once it
    /// has been fitted.
    /// </summary>
    internal static Bitmap FirstFrame(byte[] bytes, Size size)
    {
        using var reader = new PauseVideoReader(bytes);
        while (true)
        {
            var (frame, _, _, end) = reader.Read();
            using var rawFrame = frame;
            if (rawFrame is not null) return PauseMedia.Fit(rawFrame, size);
            if (end) throw new InvalidDataException("The selected file has no video frames.");
        }
    }

    internal void Start(byte[] bytes, Size outputSize, Action<Bitmap> deliver, Action<Exception> failed) =>
        Completion = Task.Run(() =>
        {
            // Errors reach failed only if cancellation wasn't requested, so errors raised after
            // Dispose are dropped; both callbacks run on the pool thread.
            try { Play(bytes, outputSize, deliver, cancellation.Token); }
            catch (OperationCanceledException) { }
            catch (Exception error) when (!cancellation.IsCancellationRequested) { failed(error); }
            finally { cancellation.Dispose(); }
        });

    private static void Play(byte[] bytes, Size outputSize, Action<Bitmap> deliver, CancellationToken token)
    {
        using var reader = new PauseVideoReader(bytes);
        var start = Stopwatch.GetTimestamp();
        long? firstStart = null;
        var rendered = 0;
        var loopEnd = 0L;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var (frame, frameStart, duration, endOfStream) = reader.Read();
            using (frame)
            {
                if (frame is not null)
                {
                    firstStart ??= frameStart;
                    // Timestamps are made relative to this pass's first frame and compared with
                    // elapsed time; a late frame (due ≤ 0) is delivered at once.
                    var due = TimeSpan.FromTicks(Math.Max(0, frameStart - firstStart.Value)) - Stopwatch.GetElapsedTime(start);
                    // WaitOne returns true when the token is cancelled, so Dispose ends a long
                    // wait immediately.
                    if (due > TimeSpan.Zero && token.WaitHandle.WaitOne(due)) token.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();
                    deliver(PauseMedia.Fit(frame, outputSize));
                    rendered++;
                    // A frame without a positive duration counts as 333,333 ticks (about 33 ms); a
                    // frame at 1,000,000 ticks lasting 400,000 raises loopEnd to 1,400,000.
                    loopEnd = Math.Max(loopEnd, frameStart - firstStart.Value + (duration > 0 ? duration : 333_333));
                    if (token.WaitHandle.WaitOne(1)) token.ThrowIfCancellationRequested();
                }
                if (!endOfStream) continue;
                // A pass with no frames throws instead of rewinding forever.
                if (rendered == 0) throw new InvalidDataException("The selected file has no video frames.");
                // Waits out the last frame's display time, then resets the counters so the next
                // pass times from zero.
                var wait = TimeSpan.FromTicks(loopEnd) - Stopwatch.GetElapsedTime(start);
                if (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait)) token.ThrowIfCancellationRequested();
                reader.Rewind();
                rendered = 0;
                firstStart = null;
                loopEnd = 0;
                start = Stopwatch.GetTimestamp();
            }
        }
    }

    public void Dispose()
    {
        // Only the first call cancels; Dispose does not wait for Completion.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
