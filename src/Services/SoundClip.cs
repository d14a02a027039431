using System.IO;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Mivovo.Services;

/// <summary>
/// Turns a sound file into a soundboard clip.
///
/// Read with NAudio, mixed down to 48kHz mono, trimmed of silence, held to five seconds, and
/// packed as Opus 20ms at a time.
/// </summary>
public static class SoundClip {
    /// <summary>
    /// Both the Opus encoder and decoder and the player run at this rate; a clip carries no rate of
    /// its own.
    /// </summary>
    public const int SampleRate = 48000;

    /// <summary>A longer sound is cut off at this point and faded out.</summary>
    public const double MaxSeconds = 5.0;

    /// <summary>
    /// 20ms at 48kHz, the Opus frame size used for both encoding and decoding.
    /// </summary>
    private const int FrameSamples = 960;
    /// <summary>
    /// 250 × 960 = 240000 samples, exactly MaxSeconds at SampleRate.
    /// </summary>
    private const int MostFrames = 250;   // 5 seconds, in whole 20ms frames
    private const int Bitrate = 64_000;

    /// <summary>The most of a file that is read, so a long file doesn't fill memory.</summary>
    private const double MostReadSeconds = 60;

    public sealed record Made(byte[] Clip, double Seconds, bool Cut);

    /// <summary>
    /// Reads the file in as a clip, or says what is wrong with it.
    /// </summary>
    public static (Made?, string? Refused) Make(string path) {
        float[] mono;
        int rate;
        try {
            // AudioFileReader yields float samples in the file's own rate and channel count,
            // converted to mono and 48kHz below.
            using var reader = new AudioFileReader(path);
            rate = reader.WaveFormat.SampleRate;
            var channels = Math.Max(1, reader.WaveFormat.Channels);
            mono = ReadMono(reader, channels, rate);
        } catch {
            return (null, "That file couldn't be read as a sound. Try an MP3 or WAV file.");
        }

        // Cut what carries no sound at either end, keeping 10ms before the first sound, and stop
        // after five seconds.
        var lost = 0;
        while (lost < mono.Length && Math.Abs(mono[lost]) < Quiet) lost++;
        // Only reached when every sample is below Quiet, including an empty read.
        if (lost >= mono.Length) return (null, "That file is silent.");
        // Steps back rate/100 samples (10ms; 441 at 44.1kHz), stopping at 0.
        lost = Math.Max(0, lost - rate / 100);

        var end = mono.Length;
        while (end > lost && Math.Abs(mono[end - 1]) < Quiet) end--;
        // Counted at the source rate. For example, at 44.1kHz the limit is 220500 samples, before
        // resampling.
        var most = (int)(MaxSeconds * rate);
        var cut = end - lost > most;
        if (cut) end = lost + most;

        var sound = Resample(mono[lost..end], rate);

        // Resampling can leave a few samples over; the clip is held to its whole frames.
        if (sound.Length > FrameSamples * MostFrames) Array.Resize(ref sound, FrameSamples * MostFrames);
        // SampleRate/30 is 1600 samples. The fade only runs on cut clips; a sound that ends
        // naturally is left as is.
        if (cut) FadeOut(sound, SampleRate / 30); // about 33ms, so a cut sound doesn't end on a click

        // Seconds is rounded to hundredths and excludes the silent padding Encode adds to the last
        // frame.
        return (new Made(Encode(sound), Math.Round(sound.Length / (double)SampleRate, 2), cut), null);
    }

    /// <summary>Back again, or null for something that is not a clip one of us made.</summary>
    public static short[]? Read(byte[] clip) {
        try {
            // The header is the 4-byte "KSB1" tag, then the frame count; the first frame's length
            // makes 8 bytes the minimum.
            if (clip.Length < 8 || clip[0] != 'K' || clip[1] != 'S' || clip[2] != 'B' || clip[3] != '1') return null;
            // Two-byte counts are little-endian, matching how Encode writes them.
            var frames = clip[4] | clip[5] << 8;
            // Ten frames of slack beyond MostFrames are still accepted.
            if (frames is < 1 or > MostFrames + 10) return null;
            var decoder = new OpusDecoder(SampleRate, 1);
            var sound = new short[frames * FrameSamples];
            var at = 0;
            var offset = 6;
            for (var f = 0; f < frames; f++) {
                var bytes = clip[offset] | clip[offset + 1] << 8;
                offset += 2;
                if (bytes < 1 || offset + bytes > clip.Length) return null;
                // Decode returns the number of samples produced; a short frame leaves the buffer
                // partly unused, which is trimmed below.
                at += decoder.Decode(clip, offset, bytes, sound, at, FrameSamples, false);
                offset += bytes;
            }
            if (at < sound.Length) Array.Resize(ref sound, at);
            return sound;
        } catch { return null; }
    }

    /// <summary>Below this, a sample counts as silence.</summary>
    private const float Quiet = 0.004f;

    /// <summary>Averages all channels into one.</summary>
    private static float[] ReadMono(ISampleProvider reader, int channels, int rate) {
        // The check runs per buffer, so up to one buffer past MostReadSeconds can be read.
        var most = (int)(MostReadSeconds * rate);
        var heard = new List<float>(Math.Min(most, rate * 10));
        // 4096 frames of interleaved samples per read.
        var raw = new float[4096 * channels];
        int read;
        while (heard.Count < most && (read = reader.Read(raw, 0, raw.Length)) > 0) {
            // An incomplete trailing frame of channels is dropped rather than averaged with
            // missing values.
            for (var i = 0; i + channels <= read; i += channels) {
                var sum = 0f;
                for (var c = 0; c < channels; c++) sum += raw[i + c];
                heard.Add(sum / channels);
            }
        }
        return heard.ToArray();
    }

    private static float[] Resample(float[] mono, int rate) {
        if (rate == SampleRate) return mono;
        // NAudio's WDL resampler.
        var resampler = new WdlResamplingSampleProvider(new ArraySamples(mono, rate), SampleRate);
        // The capacity is the expected output length plus one frame of slack.
        var taken = new List<float>((int)(mono.Length * (double)SampleRate / rate) + FrameSamples);
        var buffer = new float[8192];
        int read;
        // The loop ends when ArraySamples runs dry and the resampler has flushed, which happens
        // when Read returns 0.
        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
            for (var i = 0; i < read; i++) taken.Add(buffer[i]);
        return taken.ToArray();
    }

    private static void FadeOut(float[] sound, int samples) {
        samples = Math.Min(samples, sound.Length);
        for (var i = 0; i < samples; i++)
            sound[^(i + 1)] *= i / (float)samples;
    }

    private static byte[] Encode(float[] sound) {
        // Rounded up. For example, 1000 samples make 2 frames, with 920 zero samples at the end;
        // an empty sound still makes one frame.
        var frames = Math.Max(1, (sound.Length + FrameSamples - 1) / FrameSamples);
        var pcm = new short[frames * FrameSamples];   // the tail of the last frame is silence
        for (var i = 0; i < sound.Length; i++)
            pcm[i] = (short)Math.Clamp((int)Math.Round(sound[i] * 32767), short.MinValue, short.MaxValue);

        var encoder = new OpusEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO) { Bitrate = Bitrate };
        using var output = new MemoryStream();
        output.Write("KSB1"u8);
        output.WriteByte((byte)(frames & 0xFF));
        output.WriteByte((byte)(frames >> 8));
        // 1275 bytes is the largest packet Opus produces for one frame, so Encode can never
        // overrun this buffer.
        var packet = new byte[1275];
        for (var f = 0; f < frames; f++) {
            var bytes = encoder.Encode(pcm, f * FrameSamples, FrameSamples, packet, 0, packet.Length);
            // Each packet is preceded by its length as two little-endian bytes, which is what Read
            // walks.
            output.WriteByte((byte)(bytes & 0xFF));
            output.WriteByte((byte)(bytes >> 8));
            output.Write(packet, 0, bytes);
        }
        return output.ToArray();
    }

    private sealed class ArraySamples : ISampleProvider {
        private readonly float[] _samples;
        private int _at;
        public ArraySamples(float[] samples, int rate) {
            _samples = samples;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
        }
        public WaveFormat WaveFormat { get; }
        /// <summary>
        /// Returns 0 once every sample has been handed out, which ends the resampler's input.
        /// </summary>
        public int Read(float[] buffer, int offset, int count) {
            var copied = Math.Min(count, _samples.Length - _at);
            Array.Copy(_samples, _at, buffer, offset, copied);
            _at += copied;
            return copied;
        }
    }
}
