/*
 * Captures everything the machine plays except this process and its child processes, and delivers
 * it as 48 kHz 16-bit stereo PCM byte arrays through the Chunk event. Start creates a dedicated
 * MTA thread that runs Run. It then blocks until Run either reports a failure through a callback
 * or signals that the stream has started. Run gets a loopback IAudioClient from Activate,
 * initializes it with a hand-built wave format, and drains packets whenever its event handle fires
 * or 100 ms pass. Dispose sets the volatile stop flag that the capture loops check, then waits for
 * the thread to end.
 */
using System.Runtime.InteropServices;

namespace Mivovo.Services;

/// <summary>
/// Process-loopback capture (Windows 10 2004+): take the sound of the machine while leaving out
/// MIVOVO and everything it spawns. An AUDIOCLIENT activation on VAD\Process_Loopback with
/// exclude-tree, 48 kHz 16-bit stereo PCM, surfaced as raw chunks.
/// </summary>
public sealed partial class AppSoundCapture : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    private Thread? _thread;
    private volatile bool _stopping;

    /// <summary>
    /// Raised on the capture thread with one packet of interleaved samples; exceptions thrown by
    /// handlers are swallowed, so a failing subscriber does not end the capture.
    /// </summary>
    public event Action<byte[]>? Chunk;

    /// <summary>Whether this Windows has process loopback at all (build 19041 / Windows 10 2004).</summary>
    public static bool LikelySupported => OperatingSystem.IsWindows() && Environment.OSVersion.Version.Build >= 19041;

    /// <summary>Start capturing the sound; null on success, else why not.</summary>
    public string? Start()
    {
        if (!LikelySupported) return "this version of Windows can't leave MIVOVO out of the sound (Windows 10 version 2004 or later can)";
        // Run's failure callback writes this before Run sets the event, so reading it after Wait
        // returns sees the reason.
        string? problem = null;
        var started = new ManualResetEventSlim();
        _thread = new Thread(() => Run(started, p => problem = p))
        {
            IsBackground = true,
            Name = "MIVOVO screen-share sound",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        // Returns null when Run set the event without failing; after 5 seconds it returns a
        // message even though the thread may still be starting, and Dispose can still stop it.
        return started.Wait(TimeSpan.FromSeconds(5)) ? problem : "Windows didn't start the sound capture in time";
    }

    public void Dispose()
    {
        _stopping = true;
        // The capture loop rechecks the flag at least every 100 ms, so two seconds normally covers
        // the thread's exit.
        _thread?.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(ManualResetEventSlim started, Action<string> failed)
    {
        IAudioClient? audioClient = null;
        IAudioCaptureClient? captureClient = null;
        IntPtr format = IntPtr.Zero;
        using var wakeup = new AutoResetEvent(false);
        try
        {
            audioClient = Activate(Environment.ProcessId, out var problem);
            // Each failure path calls failed before started.Set so Start sees the reason, then
            // returns through finally to release what was acquired.
            if (audioClient is null) { failed(problem ?? "Windows wouldn't start it"); started.Set(); return; }

            // 48 kHz 16-bit stereo PCM.
            format = Marshal.AllocHGlobal(18);
            // WAVEFORMATEX layout, 18 bytes: tag, channels, rate, average bytes per second (48000
            // × 2 × 2 = 192000), block align (4 bytes per frame), bits per sample, and zero extra
            // bytes.
            Marshal.WriteInt16(format, 0, (short)NAudio.Wave.WaveFormatEncoding.Pcm);
            Marshal.WriteInt16(format, 2, Channels);
            Marshal.WriteInt32(format, 4, SampleRate);
            Marshal.WriteInt32(format, 8, SampleRate * Channels * 2);
            Marshal.WriteInt16(format, 12, Channels * 2);
            Marshal.WriteInt16(format, 14, 16);
            Marshal.WriteInt16(format, 16, 0);

            const uint FlagsLoopback = 0x00020000, FlagsEventCallback = 0x00040000, FlagsDefaultQuality = 0x08000000, FlagsAutoConvert = 0x80000000;
            // Shared mode (0) with a buffer of 200000 × 100 ns = 20 ms; auto-convert lets the
            // engine resample into the requested format, and the event-callback flag makes it
            // signal the handle set below.
            var hr = audioClient.Initialize(0, FlagsLoopback | FlagsEventCallback | FlagsDefaultQuality | FlagsAutoConvert, 200000, 0, format, IntPtr.Zero);
            if (hr < 0) { failed($"Windows refused the sound format (0x{hr:X8})"); started.Set(); return; }

            var service = typeof(IAudioCaptureClient).GUID;
            hr = audioClient.GetService(ref service, out object captureObj);
            if (hr < 0 || captureObj is not IAudioCaptureClient cap) { failed($"no capture client (0x{hr:X8})"); started.Set(); return; }
            captureClient = cap;

            // The engine signals this event when data is ready, and it has to be set before Start
            // is called.
            hr = audioClient.SetEventHandle(wakeup.SafeWaitHandle.DangerousGetHandle());
            if (hr < 0) { failed($"couldn't set up the capture's signal (0x{hr:X8})"); started.Set(); return; }
            hr = audioClient.Start();
            if (hr < 0) { failed($"Windows wouldn't start the capture (0x{hr:X8})"); started.Set(); return; }

            started.Set();
            const uint BufFlagSilent = 0x2;
            while (!_stopping)
            {
                // The 100 ms timeout keeps the stop flag checked even if no signal arrives.
                wakeup.WaitOne(100);
                // Drains all queued packets on each wakeup; a failing call or a packet of zero
                // frames ends the inner loop.
                while (!_stopping && captureClient.GetNextPacketSize(out uint frames) >= 0 && frames > 0)
                {
                    if (captureClient.GetBuffer(out IntPtr data, out uint got, out uint flags, out _, out _) < 0) break;
                    // Four bytes per frame: for example, 480 frames give 1920 bytes, which is 10
                    // ms at 48 kHz.
                    int bytes = (int)got * Channels * 2;
                    var samples = new byte[bytes];
                    // Silent packets are delivered as zero-filled arrays of the same length
                    // instead of being copied.
                    if ((flags & BufFlagSilent) == 0 && data != IntPtr.Zero) Marshal.Copy(data, samples, 0, bytes);
                    // The buffer is released before handlers run, so slow subscribers do not hold
                    // the engine's buffer.
                    captureClient.ReleaseBuffer(got);
                    try { Chunk?.Invoke(samples); } catch { }
                }
            }
            audioClient.Stop();
        }
        catch (Exception ex)
        {
            // Setting started here lets Start return if an exception happens before the stream has
            // started.
            failed(ex.Message);
            started.Set();
        }
        finally
        {
            // Releases the COM objects and the format block whether the loop ended normally or
            // through a failure.
            if (captureClient is not null) Marshal.ReleaseComObject(captureClient);
            if (audioClient is not null) Marshal.ReleaseComObject(audioClient);
            if (format != IntPtr.Zero) Marshal.FreeHGlobal(format);
        }
    }

    /// <summary>
    /// Activates an IAudioClient on the process-loopback virtual device, excluding the given
    /// process tree; it returns null with problem set on any failure or after waiting 3 seconds.
    /// </summary>
    private static IAudioClient? Activate(int processId, out string? problem)
    {
        problem = null;
        // AUDIOCLIENT_ACTIVATION_PARAMS: activation type = process loopback, target = our pid tree, left out.
        IntPtr pparams = Marshal.AllocHGlobal(12);
        Marshal.WriteInt32(pparams, 0, 1); // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
        Marshal.WriteInt32(pparams, 4, processId);
        Marshal.WriteInt32(pparams, 8, 1); // PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE
        // PROPVARIANT {VT_BLOB}: size + pointer, the rest zero.
        IntPtr propvariant = Marshal.AllocHGlobal(24);
        // Zeroes all 24 bytes so every field other than type, size and pointer is zero.
        for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(propvariant, i, 0);
        Marshal.WriteInt16(propvariant, 0, 65); // VT_BLOB
        // The blob size is the 12-byte parameter block, and the pointer follows at offset 8 +
        // pointer size, which is 16 on 64-bit.
        Marshal.WriteInt32(propvariant, 8, 12);
        Marshal.WriteIntPtr(propvariant, 8 + IntPtr.Size, pparams);
        try
        {
            var waiter = new Completion();
            var iid = typeof(IAudioClient).GUID;
            var hr = ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid, propvariant, waiter, out var op);
            if (hr < 0) { problem = $"Windows can't capture sound this way here (0x{hr:X8})"; return null; }
            // Completion sets Done from the activation callback, and only after that is the result
            // ready to read.
            if (!waiter.Done.Wait(TimeSpan.FromSeconds(3))) { problem = "Windows didn't answer in time"; return null; }
            // hr reports the call itself and result the activation outcome; the message shows hr
            // if it failed, otherwise result.
            hr = op.GetActivateResult(out int result, out object activated);
            Marshal.ReleaseComObject(op);
            if (hr < 0 || result < 0 || activated is not IAudioClient client)
            { problem = $"Windows wouldn't capture the sound (0x{(hr < 0 ? hr : result):X8})"; return null; }
            return client;
        }
        finally
        {
            // Both blocks are freed only after activation has completed, failed or timed out.
            Marshal.FreeHGlobal(propvariant);
            Marshal.FreeHGlobal(pparams);
        }
    }

    [DllImport("Mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Implements the callback that sets Done, and is marked agile as the activation call requires.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation) { Done.Set(); return 0; }
    }

    /// <summary>Marks the completion handler as callable from any thread, as ActivateAudioInterfaceAsync requires.</summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig] int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// Methods are declared in the interface's vtable order, including the unused ones, because COM
    /// calls go by slot position.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr audioSessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr eventHandle);
        [PreserveSig] int GetService(ref Guid interfaceId, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
}
