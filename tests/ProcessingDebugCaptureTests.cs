/*
 * Exercises ProcessingDebugCapture, which writes one JSON object per line to a file in the given
 * directory. The file holds a Start line, the recorded samples, then an End line whose Stop field
 * names why the capture ended. One test ends on the time limit and the other on the byte limit.
 * Dispose removes the directory if it exists.
 */
using System.Text.Json;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class ProcessingDebugCaptureTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "teltaria-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    private static JsonElement[] Lines(ProcessingDebugCapture capture) =>
        [.. File.ReadAllLines(capture.FilePath).Select(line => JsonDocument.Parse(line).RootElement)];

    [Fact]
    public async Task WritesJsonLinesUntilItsTimeIsUp()
    {
        // After 300 ms the capture stops by itself, so Completion finishes and any later Record
        // call returns false.
        var capture = new ProcessingDebugCapture(directory, duration: TimeSpan.FromMilliseconds(300));
        Assert.True(capture.Record(new ProcessingDebugSample(ProcessingDebugKind.Inference, Width: 256, Height: 256)));
        await capture.Completion;
        Assert.False(capture.Record(new ProcessingDebugSample(ProcessingDebugKind.Inference)));
        var lines = Lines(capture);
        Assert.Equal(["Start", "End"], [lines[0].GetProperty("Kind").GetString(), lines[^1].GetProperty("Kind").GetString()]);
        Assert.Equal("Inference", lines[1].GetProperty("Record").GetProperty("Kind").GetString());
        Assert.Equal(256, lines[1].GetProperty("Record").GetProperty("Width").GetInt32());
        Assert.Equal("Automatic", lines[^1].GetProperty("Stop").GetString());
    }

    [Fact]
    public async Task StopsAtItsSizeLimit()
    {
        var capture = new ProcessingDebugCapture(directory, maximumBytes: 1024);
        // Each Anomaly sample grows the file. The loop stops early once IsRunning turns false, and
        // runs at most 100 times.
        for (int i = 0; i < 100 && capture.IsRunning; i++)
        {
            capture.Record(new ProcessingDebugSample(ProcessingDebugKind.Anomaly, Failure: ProcessingDebugFailure.Io));
            await Task.Delay(5);
        }
        await capture.Completion;
        Assert.Equal("ByteLimit", Lines(capture)[^1].GetProperty("Stop").GetString());
        // The whole file, End line included, must stay within the 1024-byte limit.
        Assert.True(new FileInfo(capture.FilePath).Length <= 1024);
    }
}
