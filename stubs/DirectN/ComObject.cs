// Stands in for DirectN's COM object wrappers and for COM activation by CLSID.
using System.Runtime.InteropServices;

namespace DirectN;

public interface IComObject<out T> : IDisposable
{
    T Object { get; }
}

/// <summary>
/// The objects behind these wrappers are managed, so releasing one means disposing it when it
/// holds native state (a decoder or a source reader); the rest is left to the collector.
/// </summary>
public class ComObject<T>(T comObject, bool dispose = true) : IComObject<T>
{
    private int disposed;
    public T Object { get; } = comObject;

    public void Dispose()
    {
        if (dispose && Interlocked.Exchange(ref disposed, 1) == 0) (Object as IDisposable)?.Dispose();
    }
}

public static class ComObjectExtensions
{
    /// <summary>The pointer handed out names the object while the action runs (see ComPointer).</summary>
    public static void WithComPointer<T>(this IComObject<T> comObject, Action<IntPtr> action)
    {
        var handle = GCHandle.Alloc(comObject.Object);
        try { action(GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }
    }
}

internal static class ComPointer
{
    internal static T? Get<T>(IntPtr pointer) where T : class => pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target as T;
}

/// <summary>There is no COM registry here: CoCreateInstance's classes are found by their CLSID.</summary>
public static class ComClasses
{
    public static Type? GetTypeFromCLSID(Guid clsid) => clsid == MFConstants.CLSID_CMSH264DecoderMFT ? typeof(H264DecoderTransform) : null;
}
