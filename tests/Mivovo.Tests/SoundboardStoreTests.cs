/*
 * Checks SoundClip and SoundboardStore together. SoundClip.Make reads a sound file and returns
 * either a clip or a refusal reason; the clip's bytes are stored under an id and read back through
 * GetSound. SaveBoard records each account's boards per server in the store's folder, so a new
 * SoundboardStore on the same folder sees them again.
 */
using System.Security.Cryptography;
using Mivovo.Models;
using Mivovo.Services;
using NAudio.Wave;

namespace Mivovo.Tests;

/// <summary>The soundboard: a sound file made into a clip, kept by its id, and each account's saved boards.</summary>
public class SoundboardStoreTests
{
    /// <summary>
    /// Each test instance gets a fresh folder under TestSetup.Root, so clips and boards from other
    /// tests never show up.
    /// </summary>
    private readonly string _folder = Path.Combine(TestSetup.Root, "soundboard-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void A_sound_file_becomes_a_clip_trimmed_of_silence_that_plays_back_from_the_store()
    {
        var wav = Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
        {
            // Half a second of silence, one second of a 440 Hz tone on both channels, silence again.
            for (var i = 0; i < 44100 * 2; i++)
            {
                // Samples 22050 to 66149 carry the tone, which starts half a second in at 44100
                // Hz, lasts one second and has an amplitude of 8000 out of 32768.
                var tone = i >= 22050 && i < 66150 ? (short)(Math.Sin(i * 2 * Math.PI * 440 / 44100) * 8000) : (short)0;
                writer.WriteSample(tone / 32768f);
                writer.WriteSample(tone / 32768f);
            }
        }

        var (made, refused) = SoundClip.Make(wav);
        Assert.Null(refused);
        Assert.False(made!.Cut);
        // About one second remains because the half-second silences at both ends are trimmed away.
        Assert.InRange(made.Seconds, 0.95, 1.1);

        // The id is the clip's SHA-256 in hex, cut to the first 32 digits and lowercased.
        var id = Convert.ToHexString(SHA256.HashData(made.Clip))[..32].ToLowerInvariant();
        var store = new SoundboardStore(_folder);
        Assert.False(store.HasClip(id));
        store.PutClip(id, made.Clip);
        Assert.True(store.HasClip(id));
        Assert.InRange(store.GetSound(id)!.Length, 45600, 52800);

        // The uppercase form of the same id fails IsValidId, so only the lowercased form is taken.
        Assert.False(SoundboardStore.IsValidId(id.ToUpperInvariant()));
        // A well-formed id with no stored clip gives null.
        Assert.Null(store.GetSound("0123456789abcdef0123456789abcdef"));
    }

    [Fact]
    public void A_silent_or_unreadable_file_is_refused_with_a_reason()
    {
        var silent = Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new WaveFileWriter(silent, new WaveFormat(48000, 16, 1)))
            writer.Write(new byte[9600], 0, 9600);
        // The 9600 zero bytes are 4800 silent 16-bit mono samples, a tenth of a second at 48000
        // Hz, and Make refuses them with this reason in Item2.
        Assert.Equal("That file is silent.", SoundClip.Make(silent).Item2);

        var junk = Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllText(junk, "not a sound");
        Assert.StartsWith("That file couldn't be read", SoundClip.Make(junk).Item2);
        // Read returns null for eight bytes that hold no clip.
        Assert.Null(SoundClip.Read([1, 2, 3, 4, 5, 6, 7, 8]));
    }

    [Fact]
    public void Saved_boards_are_kept_per_account_and_forgotten_when_emptied_or_no_longer_joined()
    {
        var sound = new SoundboardSoundPayload { Id = new string('a', 32), Name = "horn", Emoji = "📯" };
        var store = new SoundboardStore(_folder);
        store.SaveBoard("alice", "s1", "Alpha", [sound]);
        store.SaveBoard("alice", "s2", "Beta", [sound]);
        store.SaveBoard("bob", "s1", "Alpha", [sound]);

        var again = new SoundboardStore(_folder);
        // A new store on the same folder sees both of alice's boards, which shows that SaveBoard
        // wrote them to disk.
        Assert.Equal(["s1", "s2"], again.BoardsOf("alice").Keys.Order());
        Assert.Equal("horn", again.BoardsOf("alice")["s2"].Sounds.Single().Name);

        again.SaveBoard("alice", "s2", "Beta", []);
        again.KeepOnly("bob", ["s9"]);
        // Saving s2 with no sounds removes that board. KeepOnly named bob with a list lacking s1,
        // so bob's s1 goes and alice's s1 stays.
        Assert.Equal(["s1"], new SoundboardStore(_folder).BoardsOf("alice").Keys);
        Assert.Empty(new SoundboardStore(_folder).BoardsOf("bob"));
    }
}
