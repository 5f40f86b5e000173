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

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            var length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpiOf(Control control) => control.DeviceDpi;

    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        try { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(graphics.DpiX); }
        catch (Exception) { return 96; }
    });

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
}

// net48 has no MathF, and the internal one inside System.Numerics.Vectors makes the name
// inaccessible (CS0122); this one, in the project's namespace, is found first.
internal static class MathF
{
    public static float Round(float value) => (float)Math.Round(value);
    public static float Exp(float value) => (float)Math.Exp(value);
}
