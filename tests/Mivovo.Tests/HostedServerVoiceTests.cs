/*
 * Tests voice on a hosted server. It covers seating and moves reported in voice_state, and a
 * voice-only keeper connection taking over a member's seat. It also covers sealed Opus frames sent
 * to the UDP relay on port + 1 and heard by the program's AudioClient, screen-share passes, and
 * soundboard clips. Voice state arrives as a dictionary from channel name to participants, and
 * Seated checks for one key in one channel. Waits that an earlier state could already satisfy
 * start from Seat.Now.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Concentus.Enums;
using Concentus.Structs;
using Mivovo.Models;
using Mivovo.Services;
using NAudio.Wave;

namespace Mivovo.Tests;

/// <summary>
/// Voice on a hosted server: who sits where, moving and handing voice to a keeper, the sealed UDP
/// relay heard by the program's AudioClient, screen-share passes, and the soundboard.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class HostedServerVoiceTests
{
    /// <summary>
    /// Returns false when the channel is missing from the dictionary, as well as when the key is
    /// not in it.
    /// </summary>
    private static bool Seated(Dictionary<string, List<VoiceParticipant>> state, string channel, string key) =>
        state.TryGetValue(channel, out var people) && people.Any(p => p.Key == key);

    [Fact]
    public async Task Joining_moving_and_leaving_voice_show_in_voice_state_and_a_keeper_takes_the_seat_over()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await b.Client.JoinVoiceChannelAsync("General");
        var seated = await a.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => Seated(s, "General", b.Key));
        // Only Bob sits in General, under his account name.
        Assert.Equal(bob.Name, seated["General"].Single().User);

        await a.Client.MoveToVoiceChannelAsync(b.Key, "Gaming");
        // The moved member learns the new channel and the name of the member who moved him.
        Assert.Equal(("Gaming", alice.Name), await b.Heard<(string, string)>("voice_moved_to"));
        await a.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => Seated(s, "Gaming", b.Key));

        // A second, voice-only connection for Bob. For this kind, JoinAsync does not wait for
        // "you_are".
        using var keeper = await HostedServers.JoinAsync(bob, made.Port, voiceOnly: true);
        // The keeper's voice session must arrive before it joins voice.
        await keeper.Heard<(uint, byte[])>("voice_session");
        await keeper.Client.JoinVoiceChannelAsync("Gaming");
        // When the keeper takes the seat, Bob's original seat gets a non-empty voice_moved notice.
        Assert.NotEmpty(await b.Heard<string>("voice_moved"));

        // States from before anyone joined voice are also empty, so the wait starts here.
        var now = a.Now;
        await keeper.Client.LeaveVoiceChannelAsync();
        // With the keeper gone, no channel is listed at all, so empty channels are left out of the
        // state.
        await a.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => s.Count == 0, since: now);
    }

    [Fact]
    public async Task A_sealed_voice_datagram_is_relayed_to_the_other_member_and_heard_by_its_audio_client()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        // Each member's voice session arrives as an id and key pair.
        var (aliceSession, aliceKey) = await a.Heard<(uint, byte[])>("voice_session");
        var (bobSession, bobKey) = await b.Heard<(uint, byte[])>("voice_session");

        // Bob's side is the program's own AudioClient (no sound device here: it plays into nothing).
        using var audio = new AudioClient();
        // Continuations run asynchronously, so the audio client's event thread does not resume the
        // test itself.
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        audio.SpeakingActivity += who => heard.TrySetResult(who);
        // The audio client connects to the relay port, one above the chat port.
        await audio.ConnectAsync(AccountService.Host, made.Port + 1, bob.Name, secure: true).Within();
        // The audio client gets Bob's session id and key before any sealed datagram arrives.
        audio.SetVoiceSession(bobSession, bobKey);
        await b.Client.JoinVoiceChannelAsync("General");
        // The audio client is told which channel Bob sits in.
        audio.CurrentChannel = "General";
        await a.Client.JoinVoiceChannelAsync("General");
        // Both members are seated before any audio is sent.
        await a.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => Seated(s, "General", a.Key) && Seated(s, "General", b.Key));

        // Alice's side sends what AudioClient sends: [channel][user][seq][length][Opus], sealed with her key.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // AES-GCM with Alice's session key and a 16-byte tag.
        using var seal = new AesGcm(aliceKey, 16);
        // Opus encoder at 16 kHz with one channel.
        var encoder = new OpusEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // 320 samples at 16,000 Hz make 20 ms of a 440 Hz sine at amplitude 8000.
        var tone = Enumerable.Range(0, 320).Select(i => (short)(Math.Sin(i * 2 * Math.PI * 440 / 16000) * 8000)).ToArray();
        // Sends frames numbered from 1 until the audio client reports a speaker, and gives up
        // after 99 frames.
        for (uint n = 1; !heard.Task.IsCompleted && n < 100; n++)
        {
            var opus = new byte[1000];
            // Encode writes into the 1000-byte buffer and returns the number of bytes used; only
            // those bytes are written to the frame.
            var length = encoder.Encode(tone, 0, 320, opus, 0, opus.Length);
            using var frame = new MemoryStream();
            using (var writer = new BinaryWriter(frame))
            {
                writer.Write("General");
                writer.Write(alice.Name);
                writer.Write(n);
                writer.Write(length);
                writer.Write(opus, 0, length);
            }

            // Sealed with Alice's session id and frame number n, which also serves as the frame's
            // sequence value.
            var datagram = VoiceCrypto.Seal(seal, 1, aliceSession, n, frame.ToArray());
            await udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, made.Port + 1));
            // The 20 ms pause matches the length of audio each frame holds.
            await Task.Delay(20);
        }

        // The speaker the audio client reports is Alice.
        Assert.Equal(alice.Name, await heard.Task.Within());
    }

    [Fact]
    public async Task A_screen_share_is_flagged_in_voice_state_and_passes_name_the_streamer()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        await a.Client.JoinVoiceChannelAsync("General");
        await b.Client.JoinVoiceChannelAsync("General");

        await a.Client.StreamStartAsync("General");
        var share = await a.Heard<StreamPassPayload>("stream_pass");
        // The pass has mode share, the channel, and the member key with .share appended as the
        // streamer identity.
        Assert.Equal(("share", "General", a.Key + ".share"), (share.Mode, share.Channel, share.StreamerIdentity));
        // Bob's voice state flags Alice as streaming.
        await b.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => s.GetValueOrDefault("General")?.Any(p => p.Key == a.Key && p.Streaming) == true);

        await b.Client.StreamWatchAsync(a.Key);
        var watch = await b.Heard<StreamPassPayload>("stream_pass");
        // Bob's watch pass names the same streamer identity.
        Assert.Equal(("watch", a.Key + ".share"), (watch.Mode, watch.StreamerIdentity));
        // Earlier states with both members seated and nobody streaming would match, so the wait
        // starts here.
        var now = b.Now;
        await a.Client.StreamStopAsync();
        await b.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => s.GetValueOrDefault("General") is { Count: 2 } people && people.All(p => !p.Streaming), since: now);
    }

    [Fact]
    public async Task A_soundboard_clip_is_added_played_to_the_voice_channel_and_fetched()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        // The file is written under TestSetup.Root with a new GUID as its name.
        var wav = Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(48000, 16, 1)))
        {
            // 24000 samples at 48000 Hz make 0.5 s, which the Seconds check below accepts within
            // ±0.05.
            for (var i = 0; i < 24000; i++) writer.WriteSample((float)Math.Sin(i * 2 * Math.PI * 440 / 48000) * 0.3f);
        }

        // The first item of SoundClip.Make's result holds the clip bytes that are sent to the
        // server.
        var clip = SoundClip.Make(wav).Item1!.Clip;
        await a.Client.AddSoundAsync("horn", "📯", 80, clip);
        Assert.True((await a.Heard<SoundboardResultPayload>("soundboard_result")).Ok);
        // Bob waits for a soundboard holding one sound, which keeps the name and volume 80 it was
        // added with.
        var sound = (await b.Heard<SoundboardPayload>("soundboard", p => p.Sounds.Count == 1)).Sounds[0];
        Assert.Equal(("horn", 80), (sound.Name, sound.Volume));
        Assert.InRange(sound.Seconds, 0.45, 0.55);

        await a.Client.JoinVoiceChannelAsync("General");
        await b.Client.JoinVoiceChannelAsync("General");
        // A clip is only played once both members are seated in General.
        await b.Heard<Dictionary<string, List<VoiceParticipant>>>("voice_state", s => s.GetValueOrDefault("General")?.Count == 2);
        await a.Client.PlaySoundAsync(sound.Id);
        var played = await b.Heard<SoundboardPlayedPayload>("soundboard_played");
        // The play notice carries the clip's id and its stored volume.
        Assert.Equal((sound.Id, 80), (played.Id, played.Volume));

        await b.Client.GetSoundAsync(sound.Id);
        var fetched = Convert.FromBase64String((await b.Heard<SoundboardClipPayload>("soundboard_sound")).Data!);
        // The fetched base64 decodes to exactly the clip bytes that were added.
        Assert.Equal(clip, fetched);
    }
}
