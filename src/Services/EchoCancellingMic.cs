using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Mivovo.Services;

/// <summary>
/// The microphone, run through Windows's voice capture DMO with echo cancellation.
///
/// The output device is passed to the DMO as its reference, so whatever the speakers
/// play and leaks back into the microphone is taken out of the captured signal.
/// </summary>
internal sealed class EchoCancellingMic : IDisposable
{
    public const int Rate = 16000;

    // Property set of the voice capture DMO's settings.
    private static readonly Guid AecProperties = new("6f52c567-0360-4bd2-9617-ccbf1421c939");
    private readonly string _inputName;
    private readonly string _outputName;

    private Thread? _thread;
    private volatile bool _running;

    /// <summary>Called on the capture thread with 16 kHz mono PCM.</summary>
    public event Action<short[], int>? Samples;

    public EchoCancellingMic(string inputDeviceName, string outputDeviceName)
    {
        _inputName = inputDeviceName;
        _outputName = outputDeviceName;
    }

    /// <summary>Starts it. Returns null on success, else what went wrong.</summary>
    public string? Start()
    {
        string? problem = null;
        using var started = new ManualResetEventSlim();

        _running = true;
        _thread = new Thread(() => Run(p =>
        {
            // On a timeout, Start may already have disposed the event, so Set can throw here; a
            // problem set this late never reaches the caller.
            problem = p;
            try { started.Set(); }
            catch (ObjectDisposedException) { }
        }))
        {
            IsBackground = true,
            Name = "MIVOVO echo cancellation",
        };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();

        if (!started.Wait(TimeSpan.FromSeconds(5)))
            problem = "the echo canceller didn't start in time";

        // After a failure or timeout, _running is cleared so a late-starting thread leaves its
        // loop.
        if (problem != null) Dispose();
        return problem;
    }

    public void Dispose()
    {
        _running = false;
        var t = _thread;
        _thread = null;
        // Dispose may run on the capture thread (from a Samples handler), and joining itself would
        // never end. After 1 s it returns even if the thread is still running.
        if (t != null && t != Thread.CurrentThread) t.Join(1000);
    }

    private void Run(Action<string?> started)
    {
        IAecMediaObject? aec = null;
        AecMediaBuffer? buffer = null;
        IntPtr format = IntPtr.Zero;
        var reported = false;
        try
        {
            const int prop_SystemMode = 2;
            const int prop_SourceMode = 3;
            const int prop_DeviceIndexes = 4;
            const int prop_FeatureMode = 5;
            const int prop_EchoLength = 7;
            const int prop_AgcMode = 9;
            const int prop_EchoSuppression = 10;
            const int prop_CentreClip = 12;
            const int prop_NoiseFill = 13;

            var created = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("745057c7-f353-4f2d-a7ee-58434477730e"), throwOnError: true)!)!;
            aec = (IAecMediaObject)created;
            var config = (IAecPropertyStore)created;

            SetInt(config, prop_SystemMode, 0);
            SetBool(config, prop_SourceMode, true);
            // The microphone and the reference have to be pointed at.
            int mic = DeviceIndex(DataFlow.Capture, _inputName);
            int speaker = DeviceIndex(DataFlow.Render, _outputName);
            // DEVICE_INDEXES packs the render index into the high 16 bits and the capture index
            // into the low 16, e.g. speaker 1 and mic 2 give 0x00010002. If both are -1 the result
            // is -1.
            SetInt(config, prop_DeviceIndexes, (speaker << 16) | (mic & 0xffff));

            // Every one of these is allowed to fail; whatever Windows does take is reported.
            if (TrySetBool(config, prop_FeatureMode, true))
            {
                TrySetInt(config, prop_EchoSuppression, 2);
                TrySetInt(config, prop_EchoLength, 512);
                TrySetBool(config, prop_CentreClip, true);
                TrySetBool(config, prop_AgcMode, false);
                TrySetBool(config, prop_NoiseFill, false);
                AudioDebugLog.Write("[Audio] Echo cancellation: strong settings (suppression 2, 512 ms)");
            }

            // A 16-bit mono 16 kHz PCM stream, described by a WAVEFORMATEX.
            format = Marshal.AllocCoTaskMem(18);
            Marshal.WriteInt16(format, 0, 1);                  // wFormatTag
            Marshal.WriteInt16(format, 2, 1);                  // nChannels
            Marshal.WriteInt32(format, 4, Rate);               // nSamplesPerSec
            // 16000 samples × 2 bytes = 32000 bytes per second.
            Marshal.WriteInt32(format, 8, Rate * 2);           // nAvgBytesPerSec
            Marshal.WriteInt16(format, 12, 2);                 // nBlockAlign
            Marshal.WriteInt16(format, 14, 16);                // wBitsPerSample
            Marshal.WriteInt16(format, 16, 0);                 // cbSize

            var type = new AecMediaType
            {
                MajorType = new Guid("73647561-0000-0010-8000-00AA00389B71"),   // audio
                SubType = new Guid("00000001-0000-0010-8000-00AA00389B71"),     // PCM
                FixedSizeSamples = 1,
                SampleSize = 2,
                FormatType = new Guid("05589f81-c356-11ce-bf01-00aa0055595a"),  // WAVEFORMATEX
                FormatSize = 18,
                Format = format,
            };
            Check(aec.SetOutputType(0, ref type, 0), "choosing its sound format");
            Check(aec.AllocateStreamingResources(), "starting it");

            buffer = new AecMediaBuffer(Rate * 2);  // 1s
            // Success is reported only after streaming resources are allocated, so every setup
            // failure reaches Start.
            started(null);
            reported = true;

            var pcm = new short[Rate];
            while (_running)
            {
                Thread.Sleep(10);

                // Keep taking output for as long as the DMO flags that more is waiting.
                int status;
                do
                {
                    // Length goes back to zero so the DMO writes from the start, and a length
                    // still zero afterwards means nothing arrived.
                    buffer.Length = 0;
                    var output = new AecOutputBuffer { Buffer = buffer };
                    int hr = aec.ProcessOutput(0, 1, ref output, out _);
                    status = output.Status;
                    if (hr < 0) throw new COMException("the echo canceller stopped", hr);
                    // S_FALSE (1) means no output this round; nothing is copied.
                    if (hr == 1 || buffer.Length == 0) break;

                    // The buffer holds Rate * 2 bytes, so the count never passes pcm.Length; 320
                    // bytes give 160 samples, i.e. 10 ms.
                    int count = Math.Min(buffer.Length / 2, pcm.Length);
                    Marshal.Copy(buffer.Data, pcm, 0, count);
                    // The same pcm array is refilled on every pass. Handlers must copy any samples
                    // they keep after returning.
                    Samples?.Invoke(pcm, count);
                }
                while ((status & 0x01000000) != 0 && _running);
            }
        }
        catch (Exception ex)
        {
            AudioDebugLog.Write($"[Audio] Echo cancellation FAILED: {ex.Message}");
            // Once success has been reported, a failure only ends capture: Samples stops firing
            // and Start's caller is not told.
            if (!reported) started(ex.Message); // else the thread just stops taking audio
        }
        finally
        {
            // The DMO is released before its buffer and format block are freed, so it never holds
            // a pointer to freed memory.
            try { aec?.FreeStreamingResources(); } catch { }
            if (aec != null) try { Marshal.ReleaseComObject(aec); } catch { }
            buffer?.Dispose();
            if (format != IntPtr.Zero) Marshal.FreeCoTaskMem(format);
        }
    }

    private static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException($"the echo canceller failed {what} (0x{hr:X8})", hr);
    }

    /// <summary>An endpoint's index in MMDevice enumeration order - what DEVICE_INDEXES wants.</summary>
    private static int DeviceIndex(DataFlow flow, string? name)
    {
        // With no name, or if enumeration throws, -1 is passed and that endpoint is left
        // unselected.
        if (string.IsNullOrEmpty(name)) return -1;
        try
        {
            var all = new MMDeviceEnumerator().EnumerateAudioEndPoints(flow, DeviceState.Active);
            for (int i = 0; i < all.Count; i++)
            {
                var fn = all[i].FriendlyName ?? "";
                // A wanted name of 31 or more characters also matches any friendly name that
                // starts with it. The first match in enumeration order wins.
                if (fn == name || (name.Length >= 31 && fn.StartsWith(name, StringComparison.Ordinal)))
                    return i;
            }
        }
        catch { }
        return -1;
    }

    private static void SetInt(IAecPropertyStore store, int id, int value)
    {
        var key = new AecPropertyKey { FormatId = AecProperties, PropertyId = id };
        var variant = new AecPropVariant { Type = 3, Value = value };  // VT_I4
        Check(store.SetValue(ref key, ref variant), $"setting property {id}");
    }

    /// <summary>Sets an int the Windows build might not take. On a refusal the property
    /// just holds the canceller's own default - nothing strictly needs these.</summary>
    private static bool TrySetInt(IAecPropertyStore store, int id, int value)
    {
        try { SetInt(store, id, value); return true; }
        catch (Exception ex) { AudioDebugLog.Write($"[Audio] Echo cancellation: setting {id} not taken ({ex.Message}) - carrying on without it"); return false; }
    }

    private static bool TrySetBool(IAecPropertyStore store, int id, bool value)
    {
        try { SetBool(store, id, value); return true; }
        catch (Exception ex) { AudioDebugLog.Write($"[Audio] Echo cancellation: setting {id} not taken ({ex.Message}) - carrying on without it"); return false; }
    }

    private static void SetBool(IAecPropertyStore store, int id, bool value)
    {
        var key = new AecPropertyKey { FormatId = AecProperties, PropertyId = id };
        // VARIANT_TRUE is all bits set in 16 bits, i.e. 65535.
        var variant = new AecPropVariant { Type = 11, Value = value ? 65535 : 0 };  // VT_BOOL
        Check(store.SetValue(ref key, ref variant), $"setting property {id}");
    }
}

/// <summary>
/// A plain byte buffer for the DMO to write into. `GetBufferAndLength` writes a pointer
/// to the block into its first argument; `GetMaxLength` hands back the size it was given,
/// which is how the DMO finds out how much room there is to write into.
/// </summary>
[ComVisible(true)]
public sealed class AecMediaBuffer : IAecMediaBuffer, IDisposable
{
    private readonly int _max;

    public IntPtr Data { get; private set; }
    public int Length { get; set; }

    public AecMediaBuffer(int maxLength)
    {
        _max = maxLength;
        Data = Marshal.AllocCoTaskMem(maxLength);
    }

    public int SetLength(int length)
    {
        // Lengths outside 0.._max are refused, so Length never runs past the allocated block.
        if (length < 0 || length > _max) return unchecked((int)0x80070057); // E_INVALIDARG
        Length = length;
        return 0;
    }

    public int GetMaxLength(out int maxLength)
    {
        maxLength = _max;
        return 0;
    }

    public int GetBufferAndLength(IntPtr buffer, IntPtr length)
    {
        // Either pointer may be null when the caller wants only one of the two.
        if (buffer != IntPtr.Zero) Marshal.WriteIntPtr(buffer, Data);
        if (length != IntPtr.Zero) Marshal.WriteInt32(length, Length);
        return 0;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (Data == IntPtr.Zero) return;
        Marshal.FreeCoTaskMem(Data);
        Data = IntPtr.Zero;
    }
}
