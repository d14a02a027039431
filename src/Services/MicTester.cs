using Mivovo.Services.Denoise;
using NAudio.Wave;

namespace Mivovo.Services;

/// <summary>
/// Listening back to the microphone, so a person can hear what they actually sound like
/// and tell whether the noise filter is eating their voice.
///
/// Playing it back is its own switch: pointing a microphone at a speaker that is playing it
/// produces a howl.
/// </summary>
public sealed class MicTester : IDisposable
{
    private WaveInEvent? _waveIn;
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _playback;
    private MicDenoiser? _denoiser;
    private MicGain? _gain;
    /// <summary>
    /// OnData writes the peak on the capture thread while TakeLevel reads it from elsewhere.
    /// </summary>
    private readonly object _peakLock = new();
    private float _peak;

    public bool Running => _waveIn is not null;
    /// <summary>Whether the person is talking right now, as the gain judged the last buffer.</summary>
    public bool Speaking { get; private set; }
    /// <summary>The gain the test runs the microphone through, if any.</summary>
    public MicGain? Gain => _gain;

    /// <summary>Starts the test, with the microphone run through the given gain if there is one.
    /// Returns null, or the reason it failed.</summary>
    public string? Start(int inputDeviceNumber, int outputDeviceNumber, bool noiseReduction, bool playBack, MicGain? gain)
    {
        // Stopping first means a second Start never leaves an earlier device capturing or a second
        // handler attached.
        Stop();
        try
        {
            _gain = gain;
            _denoiser = noiseReduction ? new MicDenoiser() : null;
            // The filter works on 48 kHz 16-bit mono; without it the microphone is opened in the
            // client's own format.
            var format = _denoiser is not null ? new WaveFormat(48000, 16, 1) : AudioClient.Format;

            if (playBack)
            {
                // big enough to smooth over the gaps the captured frames leave when the filter is
                // busy, small enough that a slider moved now is heard within a few tenths of a
                // second rather than seconds - and discard on overflow, so it never gets behind:
                _playback = new BufferedWaveProvider(AudioClient.Format)
                {
                    BufferDuration = TimeSpan.FromSeconds(1),
                    DiscardOnBufferOverflow = true
                };
                _waveOut = new WaveOutEvent
                {
                    DeviceNumber = outputDeviceNumber,
                    DesiredLatency = 120
                };
                _waveOut.Init(_playback);
                _waveOut.Play();
            }

            // A negative device number falls back to device 0.
            _waveIn = new WaveInEvent
            {
                WaveFormat = format,
                BufferMilliseconds = 20,
                DeviceNumber = Math.Max(inputDeviceNumber, 0)
            };
            // The handler is attached before recording starts, so the first buffer is not missed.
            _waveIn.DataAvailable += OnData;
            _waveIn.StartRecording();
            return null;
        }
        catch (Exception ex)
        {
            AudioDebugLog.Write("[Audio] Mic test FAILED: " + ex.Message);
            // This releases whatever was opened before the failure, so an output that already
            // started does not keep playing.
            Stop();
            return ex.Message;
        }
    }

    public void Stop()
    {
        if (_waveIn is not null)
        {
            _waveIn.DataAvailable -= OnData;
            try { _waveIn.StopRecording(); } catch { }
            _waveIn.Dispose();
            _waveIn = null;
        }
        if (_waveOut is not null)
        {
            try { _waveOut.Stop(); } catch { }
            _waveOut.Dispose();
            _waveOut = null;
        }
        _playback = null;
        _denoiser = null;
        _gain = null;
        Speaking = false;
        lock (_peakLock) _peak = 0;
    }

    /// <summary>The loudest sample since the last time this was asked, on a scale of 0 to 1
    /// with -60 dBFS at 0. Zero until something has come in.</summary>
    public float TakeLevel()
    {
        float peak;
        // Reading and resetting under one lock means a peak that lands in between is not lost.
        lock (_peakLock) { peak = _peak; _peak = 0; }
        // This guards Log10 of zero, which is negative infinity.
        if (peak <= 0) return 0;
        // 32768 is 16-bit full scale. A peak of 3277 is -20 dB and reads as 0.67, and a peak of 32
        // is below -60 dB and reads as 0.
        var db = 20 * Math.Log10(peak / 32768.0);
        return (float)Math.Clamp((db + 60) / 60, 0, 1);   // -60 dB is the floor
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var samples = new List<short>(e.BytesRecorded / 2);
        // The fields are copied to locals because Stop can clear them from another thread while
        // this handler is still running.
        var denoiser = _denoiser;
        if (denoiser is not null)
        {
            denoiser.Process(e.Buffer, e.BytesRecorded, samples);
        }
        else
        {
            // Samples are little-endian, low byte first, and an odd trailing byte is skipped.
            for (var i = 0; i < e.BytesRecorded / 2; i++)
                samples.Add((short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8)));
        }
        // The filter can give back nothing for a buffer, and then neither the level nor the
        // playback changes.
        if (samples.Count == 0) return;

        // What ends up on the speakers is what the microphone actually sounds like, gain and
        // all - so the dial is heard on this same path:
        var frame = samples.ToArray();
        var gain = _gain;
        if (gain is not null)
        {
            // the filter's own judgement of talking, when there is a filter, rather than the
            // level test alone:
            gain.Process(frame, frame.Length, denoiser?.TalkingNow);
            Speaking = gain.LastWasSpeech;
        }
        samples = new List<short>(frame);

        var peak = 0;
        // The sample is widened before Abs, because Math.Abs(short.MinValue) throws, while as an
        // int it gives 32768.
        foreach (var s in samples) { var a = Math.Abs((int)s); if (a > peak) peak = a; }
        lock (_peakLock) { if (peak > _peak) _peak = peak; }

        var playback = _playback;
        if (playback is not null)
        {
            var bytes = new byte[samples.Count * 2];
            for (var i = 0; i < samples.Count; i++)
            {
                bytes[i * 2] = (byte)samples[i];
                bytes[i * 2 + 1] = (byte)(samples[i] >> 8);
            }
            // The buffer drops what overflows, so the test keeps up with the microphone.
            playback.AddSamples(bytes, 0, bytes.Length);
        }
    }

    public void Dispose() => Stop();
}
