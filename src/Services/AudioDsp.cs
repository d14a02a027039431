/*
 * Declares the COM interop shapes for driving the Windows voice capture DSP object: structs for
 * its media type, output buffer, property key and integer property value, and interfaces for the
 * media buffer, the processing object and its property store. A caller supplies buffers
 * implementing IAecMediaBuffer, sets types and processes audio through IAecMediaObject, and
 * changes settings through IAecPropertyStore. Every method returns the native result code as an
 * int instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace Mivovo.Services;

/// <summary>Media type handed to the Windows echo-cancellation DSP object.</summary>
public struct AecMediaType
{
    /// <summary>
    /// Fields follow the native media type's order under sequential layout, so adding, removing or
    /// reordering any of them shifts every later offset.
    /// </summary>
    public Guid MajorType;
    public Guid SubType;
    public int FixedSizeSamples;
    public int TemporalCompression;
    public int SampleSize;
    public Guid FormatType;
    /// <summary>
    /// Pointer-sized fields use nint so the struct matches the native size in both 32-bit and
    /// 64-bit processes.
    /// </summary>
    public nint Unknown;
    public int FormatSize;
    public nint Format;
}

/// <summary>One output buffer the DSP object fills.</summary>
public struct AecOutputBuffer
{
    /// <summary>
    /// Marshalled as an interface pointer so the DSP object can call into the managed buffer it
    /// writes output to.
    /// </summary>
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
    /// <summary>
    /// The type tag sits at offset 0 and the value at offset 8 inside a 24-byte block, matching the
    /// native property variant; only a 32-bit integer payload is exposed.
    /// </summary>
    [FieldOffset(0)]
    public ushort Type;
    [FieldOffset(8)]
    public int Value;
}

/// <summary>
/// A property is named by a format GUID plus a numeric id, passed by reference to GetValue and
/// SetValue.
/// </summary>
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
    /// <summary>
    /// PreserveSig keeps the native result as the int return, so a failure shows up as a negative
    /// value rather than an exception.
    /// </summary>
    [PreserveSig]
    int SetLength(int length);
    [PreserveSig]
    int GetMaxLength(out int maxLength);
    /// <summary>
    /// Both arguments are raw addresses, so the callee writes the buffer pointer and length into
    /// memory the caller provides.
    /// </summary>
    [PreserveSig]
    int GetBufferAndLength(nint buffer, nint length);
}

/// <summary>The voice capture DSP object's IMediaObject, every method in vtable order.</summary>
[ComImport]
[Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAecMediaObject
{
    /// <summary>
    /// COM dispatches by vtable slot, so these methods must stay in this order; dropping an unused
    /// one would send every later call to the wrong method.
    /// </summary>
    [PreserveSig]
    int GetStreamCount(out int inputStreams, out int outputStreams);
    [PreserveSig]
    int GetInputStreamInfo(int inputStream, out int flags);
    [PreserveSig]
    int GetOutputStreamInfo(int outputStream, out int flags);
    [PreserveSig]
    int GetInputType(int inputStream, int typeIndex, out AecMediaType type);
    [PreserveSig]
    int GetOutputType(int outputStream, int typeIndex, out AecMediaType type);
    [PreserveSig]
    int SetInputType(int inputStream, ref AecMediaType type, int flags);
    [PreserveSig]
    int SetOutputType(int outputStream, ref AecMediaType type, int flags);
    [PreserveSig]
    int GetInputCurrentType(int inputStream, out AecMediaType type);
    [PreserveSig]
    int GetOutputCurrentType(int outputStream, out AecMediaType type);
    [PreserveSig]
    int GetInputSizeInfo(int inputStream, out int size, out int maxLookahead, out int alignment);
    [PreserveSig]
    int GetOutputSizeInfo(int outputStream, out int size, out int alignment);
    [PreserveSig]
    int GetInputMaxLatency(int inputStream, out long maxLatency);
    [PreserveSig]
    int SetInputMaxLatency(int inputStream, long maxLatency);
    [PreserveSig]
    int Flush();
    [PreserveSig]
    int Discontinuity(int inputStream);
    [PreserveSig]
    int AllocateStreamingResources();
    [PreserveSig]
    int FreeStreamingResources();
    [PreserveSig]
    int GetInputStatus(int inputStream, out int flags);
    [PreserveSig]
    int ProcessInput(int inputStream, IAecMediaBuffer buffer, int flags, long timeStamp, long timeLength);
    /// <summary>
    /// With an outputBufferCount of one, a single AecOutputBuffer is passed by reference and its
    /// Status is filled in on return.
    /// </summary>
    [PreserveSig]
    int ProcessOutput(int flags, int outputBufferCount, ref AecOutputBuffer outputBuffers, out int status);
    [PreserveSig]
    int Lock(int lockIt);
}

/// <summary>The voice capture DSP object's IPropertyStore, where its settings are made.</summary>
[ComImport]
[Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAecPropertyStore
{
    [PreserveSig]
    int GetCount(out int count);
    [PreserveSig]
    int GetAt(int index, out AecPropertyKey key);
    [PreserveSig]
    int GetValue(ref AecPropertyKey key, out AecPropVariant value);
    /// <summary>
    /// Key and value go by reference because the native store takes pointers to both.
    /// </summary>
    [PreserveSig]
    int SetValue(ref AecPropertyKey key, ref AecPropVariant value);
    [PreserveSig]
    int Commit();
}
