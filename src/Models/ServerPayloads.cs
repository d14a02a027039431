using System;
using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>A server role; the view half is in RoleInfo.View.cs.</summary>
public partial class RoleInfo
{
    /// <summary>Empty for a role not saved yet.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; } = "";
    /// <summary>
    /// Both icon fields are optional. A role may carry either one, both or neither.
    /// </summary>
    public string? IconEmoji { get; set; }
    /// <summary>A small picture, base64.</summary>
    public string? IconImage { get; set; }
    /// <summary>Permission ids, as RolePermissions lists them.</summary>
    public List<string> Permissions { get; set; } = new();
}

/// <summary>The server's roles, highest first, and the owner's (<c>server_roles</c>).</summary>
public class ServerRolesPayload
{
    public List<RoleInfo> Roles { get; set; } = new();
    public RoleInfo? Owner { get; set; }
}

/// <summary>Who I am on this server (<c>you_are</c>).</summary>
public class OwnMembershipPayload
{
    /// <summary>My member key.</summary>
    public string Key { get; set; } = "";
    public string Role { get; set; } = "";
    public string RoleId { get; set; } = "";
    /// <summary>
    /// May be null. Check it before reading the permissions.
    /// </summary>
    public List<string>? Permissions { get; set; }
}

/// <summary>What the connected server supports (<c>server_features</c>).</summary>
public class ServerFeaturesPayload
{
    /// <summary>How often to ping; 0 for never.</summary>
    public int KeepAliveSeconds { get; set; }
    /// <summary>
    /// All of these default to false or 0. A server that leaves a feature out of the message
    /// therefore reads as not having it.
    /// </summary>
    public bool Pictures { get; set; }
    public int MaxPictureBytes { get; set; }
    public int MaxPreviewBytes { get; set; }
    public bool EditMessages { get; set; }
    public bool MoveVoice { get; set; }
    public bool PrivateChannels { get; set; }
    public bool Soundboard { get; set; }
    public bool StayInVoice { get; set; }
    public bool TransferOwnership { get; set; }
    public bool ScreenShare { get; set; }
    /// <summary>
    /// 0 when the server sends no port.
    /// </summary>
    public int ScreenShareRelayPort { get; set; }
}

/// <summary>How far I have read each channel (<c>read_state</c>).</summary>
public class ReadStatePayload
{
    /// <summary>True: <see cref="Channels"/> is the whole picture, not just the changes.</summary>
    public bool Full { get; set; }
    /// <summary>What counts as read in a channel missing from <see cref="Channels"/>.</summary>
    public long Baseline { get; set; }
    /// <summary>Channel → the seq read up to.</summary>
    public Dictionary<string, long>? Channels { get; set; }
}

/// <summary>The id and key of my voice session (<c>voice_session</c>).</summary>
public class VoiceSessionPayload
{
    public uint SessionId { get; set; }
    /// <summary>The AES-GCM key, base64.</summary>
    public string Key { get; set; } = "";
}

/// <summary>A screen-share pass (<c>stream_pass</c>).</summary>
public class StreamPassPayload
{
    /// <summary>"share" or "watch".</summary>
    public string Mode { get; set; } = "";
    public string Channel { get; set; } = "";
    /// <summary>Whose stream: the streamer's member key + ".share".</summary>
    public string StreamerIdentity { get; set; } = "";
    /// <summary>The media server's address; empty when the server has none.</summary>
    public string Url { get; set; } = "";
    /// <summary>The access token for the media server.</summary>
    public string Token { get; set; } = "";
}

/// <summary>The server's soundboard (<c>soundboard</c>).</summary>
public class SoundboardPayload
{
    /// <summary>
    /// Sounds start empty, so a message without them still gives a list to loop over.
    /// </summary>
    public List<SoundboardSoundPayload> Sounds { get; set; } = new();
    /// <summary>Most sounds the server keeps.</summary>
    public int Most { get; set; }
}

/// <summary>One sound on a soundboard.</summary>
public class SoundboardSoundPayload
{
    /// <summary>The first 32 hex digits of the clip's SHA-256.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Emoji { get; set; } = "";
    /// <summary>0-100.</summary>
    public int Volume { get; set; } = 100;
    public double Seconds { get; set; }
}

/// <summary>Someone played a sound (<c>soundboard_played</c>).</summary>
public class SoundboardPlayedPayload
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Defaults to 100, so a played message without a volume plays at 100.
    /// </summary>
    public int Volume { get; set; } = 100;
}

/// <summary>A sound's audio (<c>soundboard_sound</c>).</summary>
public class SoundboardClipPayload
{
    public string Id { get; set; } = "";
    /// <summary>The Opus clip, base64; null when the server doesn't have it.</summary>
    public string? Data { get; set; }
}

/// <summary>Whether a change to the soundboard worked (<c>soundboard_result</c>).</summary>
public class SoundboardResultPayload
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>The organisation fleet (<c>org_fleet</c>).</summary>
public class OrgFleetPayload
{
    /// <summary>
    /// May be null, unlike a single member's ships. Check before use.
    /// </summary>
    public List<OrgFleetShip>? Ships { get; set; }
    /// <summary>How many members told their fleet.</summary>
    public int Contributors { get; set; }
    /// <summary>
    /// Read it together with Contributors, which counts only the members who told their fleet.
    /// </summary>
    public int Members { get; set; }
}

/// <summary>How many of one ship.</summary>
public class OrgFleetShip
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Each member's ships (<c>org_fleet_members</c>).</summary>
public class OrgFleetMembersPayload
{
    public List<OrgFleetMember> Members { get; set; } = new();
}

/// <summary>One member's ships.</summary>
public class OrgFleetMember
{
    public string Name { get; set; } = "";
    public List<OrgFleetShip> Ships { get; set; } = new();
}

/// <summary>Each member's points (<c>levels</c>).</summary>
public class LevelsPayload
{
    /// <summary>Member key → points.</summary>
    public Dictionary<string, int> Points { get; set; } = new();
}

/// <summary>The answers to the events module's events (<c>event_tallies</c>).</summary>
public class EventTalliesPayload
{
    /// <summary>
    /// May be null when the server sends no events.
    /// </summary>
    public List<EventTally>? Events { get; set; }
}

/// <summary>One event's answers.</summary>
public class EventTally
{
    public string Id { get; set; } = "";
    public int Interested { get; set; }
    public int Maybe { get; set; }
    public int Declined { get; set; }
    /// <summary>My own answer: "interested", "maybe", "declined", or null.</summary>
    public string? Mine { get; set; }
    /// <summary>
    /// The names are kept apart from the counts above. Nothing here makes a list's length equal its
    /// count.
    /// </summary>
    public List<string> Going { get; set; } = new();
    public List<string> MaybeNames { get; set; } = new();
    public List<string> NotGoing { get; set; } = new();
}
