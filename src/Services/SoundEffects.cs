using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.Wave;

namespace Mivovo.Services;

/// <summary>
/// The little sounds MIVOVO plays on its own: someone joining the room, someone leaving it, someone
/// @-mentioning you. Built on first use, in memory. Each sound has a short cooldown,
/// so a burst of mentions can't pile up.
/// </summary>
internal static class SoundEffects
{
    /// <summary>
    /// Speech is rendered at this same rate, so the speech bytes and the built tones both fit
    /// ToneFormat and Play needs no format for either.
    /// </summary>
    private const int ToneSampleRate = 16_000;
    private static readonly WaveFormat ToneFormat = new(ToneSampleRate, 16, 1);

    /// <summary>
    /// Lazy's default mode runs each builder at most once, even when Warmup and a first Play ask
    /// for the same sound at the same time.
    /// </summary>
    private static readonly Lazy<byte[]> JoinTone = new(BuildJoinTone);
    private static readonly Lazy<byte[]> LeaveTone = new(BuildLeaveTone);
    private static readonly Lazy<byte[]> MentionTone = new(BuildMentionTone);
    private static readonly Lazy<byte[]> MessageTone = new(BuildMessageTone);
    private static readonly Lazy<byte[]?> SharingSpeech = new(BuildSharingSpeech);
    /// <summary>
    /// MinValue lets the first call of each sound always pass its cooldown.
    /// </summary>
    private static DateTime _lastSharingPlayedUtc = DateTime.MinValue;
    private static readonly Lazy<(byte[] Pcm, WaveFormat Format)?> MessageClip = new(LoadMessageClip);
    private static DateTime _lastJoinPlayedUtc = DateTime.MinValue;
    private static DateTime _lastLeavePlayedUtc = DateTime.MinValue;
    private static DateTime _lastMentionPlayedUtc = DateTime.MinValue;
    private static DateTime _lastMessagePlayedUtc = DateTime.MinValue;

    /// <summary>Warms up the speech and tone voices.</summary>
    public static void Warmup()
    {
        // Builds everything off the caller's thread; speech synthesis in particular can take a
        // while.
        Task.Run(() =>
        {
            _ = JoinTone.Value;
            _ = LeaveTone.Value;
            _ = MentionTone.Value;
            _ = MessageTone.Value;
            _ = MessageClip.Value;
            _ = SharingSpeech.Value;
        });
    }

    /// <summary>Says, out loud, "Sharing is caring!" — instead of playing a tone — when you start sharing a screen.</summary>
    public static void PlaySharing(int outputDeviceNumber)
    {
        if (PlayedTooRecently(ref _lastSharingPlayedUtc))
        {
            return;
        }

        // A null from SharingSpeech means the speech couldn't be built. Lazy keeps that null, so
        // the announcement stays silent until restart.
        Task.Run(() =>
        {
            var pcm = SharingSpeech.Value;
            if (pcm is not null)
            {
                Play(pcm, outputDeviceNumber);
            }
        });
    }

    /// <summary>Speaks "Sharing is caring!" through Windows' own text-to-speech voice, rendered to PCM.</summary>
    private static byte[]? BuildSharingSpeech()
    {
        try
        {
            using var voice = new SpeechSynthesizer();

            // Picks a voice by name first, then any English female voice, then any female voice.
            // With none, the synthesizer's default voice speaks.
            var installed = voice.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
            var picked = installed.FirstOrDefault(v => v.Name.Contains("Zira", StringComparison.OrdinalIgnoreCase))
                ?? installed.FirstOrDefault(v => v.Gender == VoiceGender.Female && v.Culture.TwoLetterISOLanguageName == "en")
                ?? installed.FirstOrDefault(v => v.Gender == VoiceGender.Female);
            if (picked is not null)
            {
                voice.SelectVoice(picked.Name);
            }

            voice.Volume = 90;

            using var output = new MemoryStream();
            voice.SetOutputToAudioStream(output, new SpeechAudioFormatInfo(ToneSampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            voice.Speak("Sharing is caring!");
            voice.SetOutputToNull();
            // An empty render counts as failure, so PlaySharing stays silent rather than playing
            // nothing.
            return output.Length > 0 ? output.ToArray() : null;
        }
        catch (Exception ex)
        {
            AudioDebugLog.Write("[Audio] Couldn't make the screen-share announcement: " + ex.Message);
            return null;
        }
    }

    /// <summary>Plays the "someone joined" cue through the given output device.</summary>
    public static void PlayJoin(int outputDeviceNumber)
    {
        if (PlayedTooRecently(ref _lastJoinPlayedUtc))
        {
            return;
        }

        Task.Run(() => Play(JoinTone.Value, outputDeviceNumber));
    }

    /// <summary>Plays the "someone left" cue through the given output device.</summary>
    public static void PlayLeave(int outputDeviceNumber)
    {
        if (PlayedTooRecently(ref _lastLeavePlayedUtc))
        {
            return;
        }

        Task.Run(() => Play(LeaveTone.Value, outputDeviceNumber));
    }

    /// <summary>Plays the mention ping through the given output device. Two mentions in the same instant make one sound.</summary>
    public static void PlayMention(int outputDeviceNumber)
    {
        if (PlayedTooRecently(ref _lastMentionPlayedUtc))
        {
            return;
        }

        Task.Run(() => Play(MentionTone.Value, outputDeviceNumber));
    }

    /// <summary>
    /// A message landed in a chat you aren't in. Uses the new-message sound if it has been added to
    /// Assets/sounds/new_message.wav, otherwise falls back to the message tone.
    /// </summary>
    public static void PlayMessage(int outputDeviceNumber)
    {
        var now = DateTime.UtcNow;
        if (now - _lastMessagePlayedUtc < TimeSpan.FromSeconds(2))
        {
            return;
        }

        // This sound has its own two-second cooldown, longer than the 700 ms used by the other
        // cues.
        _lastMessagePlayedUtc = now;
        Task.Run(() => PlayMessageSound(outputDeviceNumber));
    }

    /// <summary>Plays the new-message sound with no cooldown, so Settings can audition it as many times as you want.</summary>
    public static void PlayMessagePreview(int outputDeviceNumber)
    {
        Task.Run(() => PlayMessageSound(outputDeviceNumber));
    }

    private static void PlayMessageSound(int outputDeviceNumber)
    {
        // The positional pattern fails on null, so a missing or unreadable clip falls through to
        // the built tone.
        if (MessageClip.Value is var (pcm, format))
        {
            Play(pcm, outputDeviceNumber, format);
        }
        else
        {
            Play(MessageTone.Value, outputDeviceNumber);
        }
    }

    /// <summary>The drop-in new-message sound, or null if there isn't one in Assets/sounds (or it can't be read).</summary>
    private static (byte[] Pcm, WaveFormat Format)? LoadMessageClip()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "sounds", "new_message.wav");
            if (!File.Exists(path))
            {
                return null;
            }

            // WaveFileReader yields only the sample data, so the clip keeps its own format and
            // Play must be given it.
            using var reader = new WaveFileReader(path);
            using var copy = new MemoryStream();
            reader.CopyTo(copy);
            return (copy.ToArray(), reader.WaveFormat);
        }
        catch (Exception ex)
        {
            AudioDebugLog.Write("[Audio] Couldn't read the new-message sound: " + ex.Message);
            return null;
        }
    }

    /// <summary>Plays a short chime so you can check your output sound works.</summary>
    public static void PlayTest(int outputDeviceNumber)
    {
        // Reuses the join tone but skips the cooldown, so repeated tests always sound.
        Task.Run(() => Play(JoinTone.Value, outputDeviceNumber));
    }

    /// <summary>
    /// The timestamp moves only when a sound is let through. Calls at 0, 500 and 1000 ms play at 0
    /// and 1000 ms.
    /// </summary>
    private static bool PlayedTooRecently(ref DateTime lastPlayedUtc)
    {
        var now = DateTime.UtcNow;
        if (now - lastPlayedUtc < TimeSpan.FromMilliseconds(700))
        {
            return true;
        }

        lastPlayedUtc = now;
        return false;
    }

    /// <summary>
    /// Returns while the sound is still playing; the PlaybackStopped handler is what disposes the
    /// player and its source.
    /// </summary>
    private static void Play(byte[] pcm, int outputDeviceNumber, WaveFormat? format = null)
    {
        WaveOutEvent? output = null;
        RawSourceWaveStream? source = null;
        try
        {
            // The bytes must match the format: ToneFormat unless a clip supplies its own.
            source = new RawSourceWaveStream(new MemoryStream(pcm), format ?? ToneFormat);
            output = new WaveOutEvent
            {
                DeviceNumber = outputDeviceNumber,
                DesiredLatency = 100,
            };

            var finishedOutput = output;
            var finishedSource = source;
            // Attached before Play so the stop event can't be missed.
            output.PlaybackStopped += (_, _) =>
            {
                finishedOutput.Dispose();
                finishedSource.Dispose();
            };

            output.Init(source);
            output.Play();
        }
        catch (Exception ex)
        {
            AudioDebugLog.Write("[Audio] Sound cue FAILED: " + ex.Message);
            // Disposes whichever of the two was created before the failure.
            output?.Dispose();
            source?.Dispose();
        }
    }

    /// <summary>
    /// A rising two-note chime: 1,600 + 4,160 samples plus 640 of silence, about 0.4 s.
    /// </summary>
    private static byte[] BuildJoinTone()
    {
        var samples = new List<short>();
        AddNote(samples, 523.25, 0.10);
        AddNote(samples, 783.99, 0.26);
        return ToPcm(samples);
    }

    private static byte[] BuildLeaveTone()
    {
        var samples = new List<short>();
        AddNote(samples, 392.00, 0.10, 0.18);
        // Falls in pitch and glides the last note down to 220 Hz, at 0.18 instead of the default
        // 0.22.
        AddNote(samples, 293.66, 0.30, 0.18, endFrequency: 220);
        return ToPcm(samples);
    }

    private static byte[] BuildMentionTone()
    {
        var samples = new List<short>();
        AddNote(samples, 659.25, 0.06);
        AddNote(samples, 880.00, 0.06);
        AddNote(samples, 1318.51, 0.14);
        return ToPcm(samples);
    }

    private static byte[] BuildMessageTone()
    {
        var samples = new List<short>();
        AddNote(samples, 880.00, 0.055, 0.16);
        AddNote(samples, 1174.66, 0.17, 0.16);
        return ToPcm(samples);
    }

    private static byte[] ToPcm(List<short> samples)
    {
        // Some silence at the end, so the player holds until the chime has fully faded.
        samples.AddRange(new short[(int)(ToneSampleRate * 0.04)]);

        // 16-bit little-endian, low byte first. For example, -2 (0xFFFE) becomes FE then FF.
        var pcm = new byte[samples.Count * 2];
        for (var i = 0; i < samples.Count; i++)
        {
            pcm[i * 2] = (byte)(samples[i] & 0xFF);
            pcm[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xFF);
        }

        return pcm;
    }

    private static void AddNote(List<short> samples, double frequency, double seconds, double volume = 0.22, double? endFrequency = null)
    {
        // Truncated to whole samples: 0.06 s gives 960.
        var count = (int)(ToneSampleRate * seconds);
        var phase = 0.0;

        for (var i = 0; i < count; i++)
        {
            var progress = i / (double)count;
            var time = i / (double)ToneSampleRate;
            var current = frequency + ((endFrequency ?? frequency) - frequency) * progress;
            // Phase is accumulated rather than computed from time, so a glide changes pitch
            // without jumps in the wave.
            phase += 2 * Math.PI * current / ToneSampleRate;

            // Plucked rather than held: a hard attack, then a soft decay.
            var attack = Math.Min(1, time / 0.006);
            var decay = Math.Pow(1 - progress, 1.6);

            // A fundamental plus a touch of second harmonic - rounder and warmer than a pure tone.
            var wave = (Math.Sin(phase) + 0.25 * Math.Sin(2 * phase)) / 1.25;
            // With volume at or below 1 the product stays within short's range. At the default
            // 0.22 the peak is about 7,200.
            samples.Add((short)(wave * attack * decay * volume * short.MaxValue));
        }
    }
}
