using System;
using System.Runtime.InteropServices;

namespace Mivovo.Services;

/// <summary>Media type handed to the Windows echo-cancellation DSP object.</summary>
public struct AecMediaType
{
    public Guid MajorType;
    public Guid SubType;
    public int FixedSizeSamples;
    public int TemporalCompression;
    public int SampleSize;
    public Guid FormatType;
    public nint Unknown;
    public int FormatSize;
    public nint Format;
}

/// <summary>One output buffer the DSP object fills.</summary>
public struct AecOutputBuffer
{
    [MarshalAs(UnmanagedType.Interface)]
    public IAecMediaBuffer Buffer;
    public int Status;
    public long TimeStamp;
    public long TimeLength;
}

/// <summary>A property value holding a 32-bit integer.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct AecPropVariant
{
    [FieldOffset(0)]
    public ushort Type;
    [FieldOffset(8)]
    public int Value;
}

public struct AecPropertyKey
{
    public Guid FormatId;
    public int PropertyId;
}

/// <summary>The media buffer interface the DSP object reads from and writes to.</summary>
[ComImport]
[ComVisible(true)]
[Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAecMediaBuffer
{
    [PreserveSig]
    int SetLength(int length);
    [PreserveSig]
    int GetMaxLength(out int maxLength);
    [PreserveSig]
    int GetBufferAndLength(nint buffer, nint length);
}
