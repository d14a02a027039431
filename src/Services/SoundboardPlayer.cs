using System.IO;
using NAudio.Wave;

namespace Mivovo.Services;

/// <summary>
/// Plays one soundboard sound into the pilot's headset.
///
/// Always 48kHz mono, so the format never depends on the clip. Louder sounds are clipped, not
/// scaled down — scaling quiets the whole sound when one part is loud, which is not how a
/// soundboard should behave.
/// </summary>
public static class SoundboardPlayer {
    /// <summary>A few copies of a sound at once are still words; more and they're noise.</summary>
    private const int MostAtOnce = 4;
    /// <summary>
    /// Counts sounds started and not yet stopped; only changed through Interlocked.
    /// </summary>
    private static int _playing;
    /// <summary>
    /// 16-bit mono at SoundClip.SampleRate, the shape SoundClip.Read returns.
    /// </summary>
    private static readonly WaveFormat Format = new(SoundClip.SampleRate, 16, 1);

    /// <param name="volume">
    /// Multiplies the sound; the peak is clipped.
    /// </param>
    public static void Play(short[] sound, float volume, int outputDeviceNumber) {
        if (volume <= 0f || sound.Length == 0) return;
        // The slot is taken first and given back if over the limit, so concurrent callers can
        // never exceed MostAtOnce together.
        if (Interlocked.Increment(ref _playing) > MostAtOnce) {
            Interlocked.Decrement(ref _playing);
            return;
        }

        var bytes = new byte[sound.Length * 2];
        for (var i = 0; i < sound.Length; i++) {
            // Volume above 1 clips peaks. For example, a sample of 20000 at volume 2 becomes
            // 32767, not 40000.
            var s = (short)Math.Clamp((int)(sound[i] * volume), short.MinValue, short.MaxValue);
            // Low byte first: little-endian 16-bit PCM, as Format expects.
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        // Without freeing the audio card, each sound holds one until the program closes — a pilot
        // sitting in a fight runs out, and sounds stop playing entirely.
        WaveOutEvent? output = null;
        RawSourceWaveStream? source = null;
        try {
            source = new RawSourceWaveStream(new MemoryStream(bytes), Format);
            output = new WaveOutEvent { DeviceNumber = outputDeviceNumber, DesiredLatency = 100 };
            // Copied to locals so the handler disposes exactly this playback's objects.
            var finishedOutput = output;
            var finishedSource = source;
            // Attached before Play, so the slot and device are released however playback ends.
            output.PlaybackStopped += (_, _) => {
                finishedOutput.Dispose();
                finishedSource.Dispose();
                Interlocked.Decrement(ref _playing);
            };
            output.Init(source);
            output.Play();
        } catch (Exception ex) {
            AudioDebugLog.Write("[Audio] Soundboard sound FAILED: " + ex.Message);
            output?.Dispose();
            source?.Dispose();
            // Failure before playback starts returns the slot here, because PlaybackStopped will
            // not do it.
            Interlocked.Decrement(ref _playing);
        }
    }
}
