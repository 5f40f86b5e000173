using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TeltaRia.Desktop;

// The few .NET 5+ members that the code calls and that net48 and Polyfill lack.
internal static class FrameworkCompatibility
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Abs(float value) => Math.Abs(value);
    }

    extension(ValueTask)
    {
        public static ValueTask<T> FromResult<T>(T result) => new(result);
    }

    extension(Marshal)
    {
        public static string PtrToStringUTF8(IntPtr pointer, int byteLength)
        {
            var bytes = new byte[byteLength];
            Marshal.Copy(pointer, bytes, 0, byteLength);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }

    extension(Control control)
    {
        /// <summary>
        /// Control.InvokeAsync of .NET 9: runs the action on the control's thread and completes
        /// with its outcome.
        /// </summary>
        public Task InvokeAsync(Action action)
        {
            var completion = new TaskCompletionSource();
            control.BeginInvoke(new Action(() =>
            {
                try { action(); completion.SetResult(); }
                catch (Exception exception) { completion.SetException(exception); }
            }));
            return completion.Task;
        }

        /// <summary>
        /// DeviceDpi where the runtime has it; Mono's WinForms lacks it and draws at the screen's
        /// DPI.
        /// </summary>
        public int Dpi
        {
            get
            {
                try { return DeviceDpiOf(control); }
                catch (MissingMethodException) { return ScreenDpi.Value; }
            }
        }
    }

    extension(HttpRequestException error)
    {
        /// <summary>
        /// HttpRequestException.StatusCode of .NET 5: the status of a refused request (kept in Data
        /// under "StatusCode" by whoever throws it); null when no answer came.
        /// </summary>
        public System.Net.HttpStatusCode? StatusCode => error.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpiOf(Control control) => control.DeviceDpi;

    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        try { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(graphics.DpiX); }
        catch (Exception) { return 96; }
    });

    extension(string text)
    {
        /// <summary>string.Replace with a comparison, of .NET Core 2.0 and later.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0;
            for (int found; (found = text.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                result.Append(text, start, found - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    // net48 counts neither GC pauses nor allocated bytes: both read as zero.
    extension(GC)
    {
        public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
        public static long GetTotalAllocatedBytes() => 0;
    }

    extension<T>(System.Threading.Channels.ChannelReader<T> reader)
    {
        public async IAsyncEnumerable<T> ReadAllAsync()
        {
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
                while (reader.TryRead(out var item)) yield return item;
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}

// net48 has no MathF, and the internal one inside System.Numerics.Vectors makes the name
// inaccessible (CS0122); this one, in the project's namespace, is found first.
internal static class MathF
{
    public static float Round(float value) => (float)Math.Round(value);
    public static float Exp(float value) => (float)Math.Exp(value);
}
