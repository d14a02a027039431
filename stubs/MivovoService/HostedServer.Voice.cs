// STAND-IN for the servers the MIVOVO service hosts: voice - who sits in which voice channel, a
// session id and a fresh key for each connection, the relay of its sealed UDP datagrams to the
// others in the same channel, and the screen-share flags and passes (no media server stands
// behind them: a pass names no room and carries no token).

using System.Net;
using System.Security.Cryptography;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.StandIns;

public sealed partial class HostedServer
{
    /// <summary>Channel → who is in it, as every client draws it.</summary>
    private Dictionary<string, List<VoiceParticipant>> VoiceState() =>
        Links.Where(c => c.VoiceChannel is not null && c.Member is not null)
            .GroupBy(c => c.VoiceChannel!)
            .ToDictionary(g => g.Key, g => g.Select(c => new VoiceParticipant
            {
                User = c.Member!.Name,
                Color = c.Member.Color,
                Streaming = c.Streaming,
                Key = c.Member.Key,
            }).ToList());

    /// <summary>To everyone connected, voice keepers too.</summary>
    private void SendVoiceState()
    {
        var line = Tell("voice_state", VoiceState());
        foreach (var conn in Links.Where(c => c.Member is not null)) conn.Send(line);
    }

    /// <summary>A session id no other connection here has, and a key of its own.</summary>
    private void NewVoiceSession(Conn conn)
    {
        uint id;
        do id = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4)); while (id == 0 || Links.Any(c => c.SessionId == id));
        var key = RandomNumberGenerator.GetBytes(32);
        conn.VoiceKey?.Dispose();
        (conn.SessionId, conn.VoiceKey, conn.SealCounter, conn.Replay, conn.Udp) = (id, new AesGcm(key, 16), 0, default, null);
        conn.Send(Tell("voice_session", new VoiceSessionPayload { SessionId = id, Key = Convert.ToBase64String(key) }));
    }

    private void VoiceJoin(Conn conn, string channel)
    {
        var me = conn.Member!;
        if (Channel("voice", channel) is not { } kept || !CanView(me, "voice", kept))
        {
            Deny(conn, "There's no such voice channel here.");
            return;
        }

        // One seat per member: voice taken up elsewhere (another device, or the keeper handing it
        // back) leaves the other connection.
        foreach (var other in Links.Where(c => c != conn && c.Member == me && c.VoiceChannel is not null))
        {
            other.VoiceChannel = null;
            other.Streaming = false;
            other.Send(Say("voice_moved", $"You're in voice in {Name} from somewhere else now."));
        }

        conn.VoiceChannel = kept;
        SendVoiceState();
    }

    private void VoiceLeave(Conn conn)
    {
        if (conn.VoiceChannel is null) return;
        conn.VoiceChannel = null;
        conn.Streaming = false;
        SendVoiceState();
    }

    private void VoiceMove(Conn conn, string? key, string channel)
    {
        var me = conn.Member!;
        var them = ByKey(key);
        var seat = Links.FirstOrDefault(c => c.Member == them && c.VoiceChannel is not null);
        var to = Channel("voice", channel);
        if (!Allowed(conn, MoveMembers, "Your role can't move people between voice channels.")) return;
        if (them is null || seat is null || to is null || (them != me && !Above(me, them.RoleId)))
        {
            Deny(conn, "You can only move someone in voice whose role is below yours, into a voice channel here.");
            return;
        }

        seat.VoiceChannel = to;
        seat.Streaming = false;
        seat.Send(Say("voice_moved_to", "", to, me.Name));
        SendVoiceState();
    }

    private void StreamStart(Conn conn, string channel)
    {
        if (conn.VoiceChannel is null || !string.Equals(conn.VoiceChannel, channel, StringComparison.OrdinalIgnoreCase))
        {
            Deny(conn, "Join that voice channel to share your screen there.");
            return;
        }

        if (!Allowed(conn, Speak, "Your role can't share its screen here (that takes Speak).")) return;
        conn.Streaming = true;
        conn.Send(Tell("stream_pass", new StreamPassPayload { Mode = "share", Channel = conn.VoiceChannel, StreamerIdentity = conn.Member!.Key + ".share" }));
        SendVoiceState();
    }

    private void StreamWatch(Conn conn, string? key)
    {
        var streamer = Links.FirstOrDefault(c => c.Streaming && c.Member?.Key == key);
        if (streamer is null || conn.VoiceChannel is null || streamer.VoiceChannel != conn.VoiceChannel)
        {
            Deny(conn, "That stream has ended, or it's in another voice channel.");
            return;
        }

        conn.Send(Tell("stream_pass", new StreamPassPayload { Mode = "watch", Channel = streamer.VoiceChannel, StreamerIdentity = key + ".share" }));
    }

    private void StreamStop(Conn conn)
    {
        if (!conn.Streaming) return;
        conn.Streaming = false;
        SendVoiceState();
    }

    /// <summary>
    /// One datagram in: opened with its sender's key (direction 1), which also teaches where the
    /// sender is, then, with the sender named as voice_state names it, sealed again for each other
    /// member in the sender's voice channel with that member's key (direction 2). Everything else
    /// is dropped.
    /// </summary>
    public List<(byte[] Datagram, IPEndPoint To)> Relay(byte[] datagram, IPEndPoint from)
    {
        if (!VoiceCrypto.TryReadHeader(datagram, out var session, out var number)) return [];
        var sender = Links.FirstOrDefault(c => c.SessionId == session && c.VoiceKey is not null);
        if (sender is null || VoiceCrypto.Open(sender.VoiceKey!, 1, datagram) is not { } plain || !sender.Replay.Accept(number)) return [];

        sender.Udp = from;
        if (sender.VoiceChannel is null || !Can(sender.Member!, Speak) || NamedAs(plain, sender.Member!.Name) is not { } named) return [];
        return Links
            .Where(c => c != sender && c.VoiceChannel == sender.VoiceChannel && c.Udp is not null && c.VoiceKey is not null)
            .Select(c => (VoiceCrypto.Seal(c.VoiceKey!, 2, c.SessionId, ++c.SealCounter, named), c.Udp!))
            .ToList();
    }

    /// <summary>AudioClient's [channel][user][the rest] with another user written in, or null for what isn't one.</summary>
    private static byte[]? NamedAs(byte[] plain, string name)
    {
        try
        {
            var read = new MemoryStream(plain);
            var reader = new BinaryReader(read);
            var channel = reader.ReadString();
            reader.ReadString();
            var made = new MemoryStream();
            var writer = new BinaryWriter(made);
            writer.Write(channel);
            writer.Write(name);
            writer.Write(plain, (int)read.Position, plain.Length - (int)read.Position);
            return made.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
