// Stands in for DirectN's HRESULT and HRESULTS.
using System.Runtime.InteropServices;

namespace DirectN;

public readonly struct HRESULT(int value)
{
    public int Value { get; } = value;
    public uint UValue => unchecked((uint)Value);
    public bool IsError => Value < 0;
    public bool IsSuccess => Value >= 0;

    public static implicit operator HRESULT(int value) => new(value);
    public static implicit operator HRESULT(uint value) => new(unchecked((int)value));

    /// <summary>Throws a COMException carrying the code when the call failed (and throwOnError is true).</summary>
    public void ThrowOnError(bool throwOnError = true)
    {
        if (throwOnError && IsError) throw new COMException($"The call failed with HRESULT {this}.", Value);
    }

    public override string ToString() => $"0x{UValue:X8}";
}

public static class HRESULTS
{
    public const int S_OK = 0;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_POINTER = unchecked((int)0x80004003);
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_INVALIDARG = unchecked((int)0x80070057);
}
