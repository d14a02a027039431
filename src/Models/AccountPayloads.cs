using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>A friend, or a friend request either way; the view half is in FriendInfo.View.cs.</summary>
public partial class FriendInfo
{
    /// <summary>
    /// Strings default to empty, so a field missing from the message reads as empty rather than
    /// null.
    /// </summary>
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Online { get; set; }
    public string? AvatarBase64 { get; set; }
}

/// <summary>Friends, requests, server invites and my own status (<c>friends_list</c>).</summary>
public class FriendsListPayload
{
    /// <summary>
    /// The lists start empty, so an omitted list can still be looped over without a null check.
    /// </summary>
    public List<FriendInfo> Friends { get; set; } = new();
    public List<FriendInfo> Incoming { get; set; } = new();
    public List<FriendInfo> Outgoing { get; set; } = new();
    public List<ServerInviteInfo> ServerInvites { get; set; } = new();
    /// <summary>
    /// Null when the message carried no status.
    /// </summary>
    public string? MyStatus { get; set; }
}

/// <summary>An invitation to a server, waiting for an answer.</summary>
public class ServerInviteInfo
{
    public string InviteId { get; set; } = "";
    /// <summary>Set for a server the service hosts; empty for one reached by address.</summary>
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string FromUsername { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Stays 0 when not sent.
    /// </summary>
    public int Port { get; set; }
}

/// <summary>The servers this account belongs to (<c>my_servers</c>).</summary>
public class MyServersPayload
{
    public bool Success { get; set; }
    public List<MyServerInfo> Servers { get; set; } = new();
}

/// <summary>One server in <see cref="MyServersPayload"/>.</summary>
public class MyServerInfo
{
    public string ServerId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public bool IsOwner { get; set; }
    /// <summary>The server is running.</summary>
    public bool Available { get; set; }
    /// <summary>
    /// IconImageBase64 null with a non-empty hash means no new picture was sent.
    /// </summary>
    public string IconHash { get; set; } = "";
    /// <summary>Only sent when the icon differs from the one we said we hold.</summary>
    public string? IconImageBase64 { get; set; }
    /// <summary>How many are in its voice channels.</summary>
    public int InVoice { get; set; }
    /// <summary>Chat I haven't read in its text channels, and how many of those messages mention me.</summary>
    public bool Unread { get; set; }
    /// <summary>
    /// Counts mentions among the unread messages, so it is read alongside Unread.
    /// </summary>
    public int Mentions { get; set; }
}

/// <summary>The answer to <c>create_server</c>.</summary>
public class CreateServerResultPayload
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string ServerId { get; set; } = "";
    public int Port { get; set; }
}

/// <summary>The answer to <c>get_invite_code</c>.</summary>
public class InviteCodeResultPayload
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>The answer to <c>join_by_invite</c>.</summary>
public class JoinByInviteResultPayload
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Stays 0 unless the message sets it.
    /// </summary>
    public int Port { get; set; }
}

/// <summary>One page of GIF or sticker results (<c>klipy_results</c>).</summary>
public class KlipyResultsPayload
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// False on the last page.
    /// </summary>
    public bool HasNext { get; set; }
    public List<KlipyItem> Items { get; set; } = new();
}

/// <summary>One GIF or sticker.</summary>
public class KlipyItem
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string PreviewUrl { get; set; } = "";
}

/// <summary>The sponsor tile's ads (<c>ads</c>).</summary>
public class AdsPayload
{
    public bool Success { get; set; }
    /// <summary>This account sees no ads.</summary>
    public bool AdFree { get; set; }
    public List<AdItem> Ads { get; set; } = new();
}

/// <summary>One ad.</summary>
public class AdItem
{
    public string Id { get; set; } = "";
    /// <summary>Changes when the picture does.</summary>
    public string Version { get; set; } = "";
    public string Sponsor { get; set; } = "";
    public string Link { get; set; } = "";
}

/// <summary>One ad's picture (<c>ad_image</c>).</summary>
public class AdImagePayload
{
    public bool Success { get; set; }
    /// <summary>
    /// Empty when there is no picture.
    /// </summary>
    public string Base64 { get; set; } = "";
}

/// <summary>The card-back pattern each named commander chose (<c>card_backs</c>).</summary>
public class CardBacksPayload
{
    /// <summary>Username → pattern name.</summary>
    public Dictionary<string, string> CardBacks { get; set; } = new();
}

/// <summary>The people this account blocked (<c>blocked_list</c>).</summary>
public class BlockedListPayload
{
    public List<BlockedUserInfo> Blocked { get; set; } = new();
}

/// <summary>One blocked person.</summary>
public class BlockedUserInfo
{
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>My own ships, name → how many (<c>fleet</c>, and sent by <c>set_fleet</c>).</summary>
public class FleetPayload
{
    /// <summary>
    /// Nullable, unlike the other collections here, so a missing map stays null and differs from an
    /// empty fleet.
    /// </summary>
    public Dictionary<string, int>? Ships { get; set; }
}

/// <summary>My trade posts across my servers (<c>my_trades</c>).</summary>
public class MyTradesPayload
{
    public bool Success { get; set; }
    public List<MyTradeItem> Items { get; set; } = new();
}

/// <summary>One of my trade posts.</summary>
public class MyTradeItem
{
    public string Id { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    /// <summary>"WTS" or "WTB".</summary>
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
}
