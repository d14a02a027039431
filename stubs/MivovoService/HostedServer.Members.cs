// STAND-IN for the servers the MIVOVO service hosts: what members do for themselves - their name,
// picture and colour here, the soundboard, answering events, levels, and the organisation fleet
// made of the fleets their accounts keep.

using System.Security.Cryptography;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class HostedServer
{
    private const int MostSounds = 24;
    private const int MostClipBytes = 256 * 1024;
    private const int MostLevel = 100;
    private static readonly string[] Answers = ["interested", "maybe", "declined"];

    private readonly List<SoundboardSoundPayload> _sounds = new();
    /// <summary>Clips by id: the board's, and those played here from other servers' boards.</summary>
    private readonly Dictionary<string, byte[]> _clips = new();
    /// <summary>Event id → member key → answer.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _rsvps = new();

    private void Rename(Conn conn, string name, string color)
    {
        var me = conn.Member!;
        name = name.Trim();
        if (name.Length is 0 or > 32 || name.Any(char.IsControl) || FreeName(name, me) != name)
        {
            Deny(conn, $"Someone here is already called {name}, or that isn't a name.");
            return;
        }

        me.Name = name;
        if (IsColor(color)) me.Color = color;
        SendRoster();
        ToAll(Say("color_update", "", user: me.Name, color: me.Color));
        if (me.Avatar is not null) ToAll(Say("avatar_update", me.Avatar, user: me.Name));
        if (Links.Any(c => c.Member == me && c.VoiceChannel is not null)) SendVoiceState();
    }

    private void SetAvatar(Conn conn, string picture)
    {
        var data = MivovoState.FromBase64(picture);
        if (data is null || MivovoState.PictureKind(data) is null || data.Length > 2 * 1024 * 1024) return;
        conn.Member!.Avatar = picture;
        ToAll(Say("avatar_update", picture, user: conn.Member.Name));
    }

    private void SetColor(Conn conn, string color)
    {
        if (!IsColor(color)) return;
        conn.Member!.Color = color;
        ToAll(Say("color_update", "", user: conn.Member.Name, color: color));
        if (Links.Any(c => c.Member == conn.Member && c.VoiceChannel is not null)) SendVoiceState();
    }

    // ---- the soundboard ---------------------------------------------------------------------

    private SoundboardPayload Board() => new() { Sounds = _sounds, Most = MostSounds };

    /// <summary>The first 32 hex digits of the clip's SHA-256, as the program checks it.</summary>
    private static string ClipId(byte[] clip) => Convert.ToHexString(SHA256.HashData(clip))[..32].ToLowerInvariant();

    /// <summary>How long a clip plays, or null for what isn't one: "KSB1", a frame count, then
    /// each 20 ms Opus frame after its two-byte length (SoundClip's layout).</summary>
    private static double? ClipSeconds(byte[]? clip)
    {
        if (clip is null || clip.Length < 8 || clip.Length > MostClipBytes || !clip.AsSpan(0, 4).SequenceEqual("KSB1"u8)) return null;
        var frames = clip[4] | clip[5] << 8;
        var at = 6;
        for (var f = 0; f < frames && at + 2 <= clip.Length; f++)
        {
            var bytes = clip[at] | clip[at + 1] << 8;
            if (bytes < 1) return null;
            at += 2 + bytes;
        }

        return frames is >= 1 and <= 260 && at == clip.Length ? Math.Round(frames * 0.02, 2) : null;
    }

    private void SoundResult(Conn conn, bool ok, string message)
    {
        conn.Send(Tell("soundboard_result", new SoundboardResultPayload { Ok = ok, Message = message }));
        if (ok) ToAll(Tell("soundboard", Board()));
    }

    private static (string Name, string Emoji, int Volume) Look(Body q) =>
        (q.Str("Name").Trim(), q.Str("Emoji") is { Length: <= 16 } emoji ? emoji : "", (int)Math.Clamp(q.Long("Volume"), 0, 100));

    private void AddSound(Conn conn, Body q)
    {
        if (!Allowed(conn, ManageSoundboard, "Your role can't change the soundboard (that takes Manage Soundboard).")) return;
        var clip = MivovoState.FromBase64(q.Str("AudioBase64"));
        var (name, emoji, volume) = Look(q);
        var seconds = ClipSeconds(clip);
        var id = clip is null ? "" : ClipId(clip);
        string? problem =
            seconds is null ? "That isn't a sound MIVOVO made, or it's longer than 5 seconds."
            : name.Length is 0 or > 32 ? "A sound's name is 1 to 32 characters."
            : _sounds.Count >= MostSounds ? "The soundboard is full. Remove a sound to make room."
            : _sounds.Any(s => s.Id == id) ? "That sound is on the soundboard already."
            : null;
        if (problem is not null)
        {
            SoundResult(conn, false, problem);
            return;
        }

        _clips[id] = clip!;
        _sounds.Add(new SoundboardSoundPayload { Id = id, Name = name, Emoji = emoji, Volume = volume, Seconds = seconds!.Value });
        SoundResult(conn, true, $"{name} is on the soundboard.");
    }

    private void EditSound(Conn conn, Body q)
    {
        if (!Allowed(conn, ManageSoundboard, "Your role can't change the soundboard (that takes Manage Soundboard).")) return;
        var sound = _sounds.FirstOrDefault(s => s.Id == q.Str("Id"));
        var (name, emoji, volume) = Look(q);
        if (sound is null || name.Length is 0 or > 32)
        {
            SoundResult(conn, false, sound is null ? "That sound isn't on the soundboard any more." : "A sound's name is 1 to 32 characters.");
            return;
        }

        (sound.Name, sound.Emoji, sound.Volume) = (name, emoji, volume);
        SoundResult(conn, true, "Saved.");
    }

    private void DeleteSound(Conn conn, string id)
    {
        if (!Allowed(conn, ManageSoundboard, "Your role can't change the soundboard (that takes Manage Soundboard).")) return;
        var removed = _sounds.RemoveAll(s => s.Id == id) > 0;
        SoundResult(conn, removed, removed ? "Removed." : "That sound isn't on the soundboard any more.");
    }

    /// <summary>Plays a sound for the player's voice channel: one of the board's, or one it brings
    /// along from another server's (kept here so the others can fetch it).</summary>
    private void PlaySound(Conn conn, Body q)
    {
        var id = q.Str("Id");
        if (conn.VoiceChannel is null || !Can(conn.Member!, UseSoundboard) || !Can(conn.Member!, Speak))
        {
            Deny(conn, "Join a voice channel where your role may use the soundboard (Use Soundboard and Speak).");
            return;
        }

        var volume = _sounds.FirstOrDefault(s => s.Id == id)?.Volume;
        if (volume is null && MivovoState.FromBase64(q.Str("AudioBase64")) is { } clip && ClipSeconds(clip) is not null && ClipId(clip) == id)
        {
            _clips[id] = clip;
            volume = (int)Math.Clamp(q.Long("Volume"), 0, 100);
        }

        if (volume is null) return;
        var played = Tell("soundboard_played", new SoundboardPlayedPayload { Id = id, Volume = volume.Value });
        foreach (var seat in Links.Where(c => c.VoiceChannel == conn.VoiceChannel)) seat.Send(played);
    }

    // ---- events -----------------------------------------------------------------------------

    private EventTalliesPayload TalliesFor(Member me) => new()
    {
        Events = (Identity.Modules?.Events ?? []).Select(e =>
        {
            var answers = _rsvps.GetValueOrDefault(e.Id) ?? new();
            List<string> Who(string answer) => answers.Where(a => a.Value == answer).Select(a => ByKey(a.Key)?.Name).OfType<string>().ToList();
            return new EventTally
            {
                Id = e.Id,
                Interested = Who("interested").Count,
                Maybe = Who("maybe").Count,
                Declined = Who("declined").Count,
                Mine = answers.GetValueOrDefault(me.Key),
                Going = Who("interested"),
                MaybeNames = Who("maybe"),
                NotGoing = Who("declined"),
            };
        }).ToList(),
    };

    private void SendTallies() => ToEach(m => Tell("event_tallies", TalliesFor(m)));

    /// <summary>One member's answer to one event; an empty one takes it back.</summary>
    private void Rsvp(Conn conn, string? eventId, string answer)
    {
        if (Identity.Modules?.Events.Any(e => e.Id == eventId) != true || (answer.Length > 0 && !Answers.Contains(answer))) return;
        var answers = _rsvps.TryGetValue(eventId!, out var kept) ? kept : _rsvps[eventId!] = new();
        if (answer.Length == 0) answers.Remove(conn.Member!.Key);
        else answers[conn.Member!.Key] = answer;
        SendTallies();
    }

    // ---- levels -------------------------------------------------------------------------------

    private LevelsPayload Levels() => new() { Points = Members.Values.Where(m => m.Points > 0).ToDictionary(m => m.Key, m => m.Points) };

    private void SendLevels() => ToAll(Tell("levels", Levels()));

    /// <summary>The owner sets a member's level: the points it takes to reach it, 5(n-1)n.</summary>
    private void SetLevel(Conn conn, Member? them, string level)
    {
        if (conn.Member!.RoleId != OwnerRole || them is null || !int.TryParse(level, out var n) || n is < 1 or > MostLevel)
        {
            Deny(conn, "Only the owner can set a member's level, from 1 to 100.");
            return;
        }

        them.Points = 5 * (n - 1) * n;
        SendLevels();
    }

    // ---- the organisation fleet --------------------------------------------------------------

    private IEnumerable<(Member Member, Dictionary<string, int> Ships)> Fleets() =>
        Members.Values.Select(m => (m, state.ById(m.AccountId)?.Fleet ?? new()));

    private OrgFleetPayload OrgFleet() => new()
    {
        Ships = Fleets().SelectMany(f => f.Ships).GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new OrgFleetShip { Name = g.First().Key, Count = g.Sum(s => s.Value) }).ToList(),
        Contributors = Fleets().Count(f => f.Ships.Count > 0),
        Members = Members.Count,
    };

    /// <summary>A member's account saved its fleet: the organisation's is new.</summary>
    public void FleetChanged() => ToAll(Tell("org_fleet", OrgFleet()));

    private void FleetMembers(Conn conn)
    {
        if (conn.Member!.RoleId != OwnerRole)
        {
            Deny(conn, "Only the owner can see each member's fleet.");
            return;
        }

        conn.Send(Tell("org_fleet", OrgFleet()));
        conn.Send(Tell("org_fleet_members", new OrgFleetMembersPayload
        {
            Members = Fleets().Where(f => f.Ships.Count > 0).Select(f => new OrgFleetMember
            {
                Name = f.Member.Name,
                Ships = f.Ships.Select(s => new OrgFleetShip { Name = s.Key, Count = s.Value }).ToList(),
            }).ToList(),
        }));
    }
}
