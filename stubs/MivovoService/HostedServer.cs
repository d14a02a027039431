// STAND-IN for the servers the MIVOVO service hosts: one hosted server, kept in memory - its
// identity and channels, roles, members and the connections open to it - with the sign-in, the
// join and what every request goes through. The rest of what it answers is in the
// HostedServer.*.cs files beside this one. The caller holds the lock on MivovoState.

using System.Security.Cryptography;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.StandIns;

/// <summary>One account's membership of one server.</summary>
public sealed class Member
{
    public string AccountId { get; init; } = "";
    /// <summary>What this member is called on the wire here (From, Mentions, reactions, roster).</summary>
    public string Key { get; init; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#5865F2";
    public string RoleId { get; set; } = HostedServer.MemberRole;
    public string? Avatar { get; set; }
    public int Points { get; set; }
    /// <summary>What counts as read in a channel not marked: everything before the member came.</summary>
    public long Baseline { get; init; }
    public Dictionary<string, long> ReadUpTo { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed partial class HostedServer(MivovoState state)
{
    public const string OwnerRole = "Owner";
    public const string MemberRole = "Member";

    private const string ManageServer = "ManageServer", ManageChannels = "ManageChannels", ManageRoles = "ManageRoles",
        KickMembers = "KickMembers", MentionEveryone = "MentionEveryone", ManageMessages = "ManageMessages",
        SendMessages = "SendMessages", PostPictures = "PostPictures", Speak = "Speak", ManageSoundboard = "ManageSoundboard",
        UseSoundboard = "UseSoundboard", PostTrades = "PostTrades", MoveMembers = "MoveMembers";

    /// <summary>The permission ids the program knows (its RolePermissions).</summary>
    private static readonly string[] Permissions =
    [
        ManageServer, ManageChannels, ManageRoles, KickMembers, MentionEveryone, ManageMessages, SendMessages,
        PostPictures, Speak, ManageSoundboard, UseSoundboard, PostTrades, MoveMembers,
    ];

    public string Id { get; init; } = "";
    public string Name { get => Identity.ServerName; init => Identity = new() { ServerName = value, HomeTitle = "Welcome to " + value }; }
    public string OwnerId { get; set; } = "";
    public int Port { get; init; }
    public string InviteCode { get; set; } = "";
    /// <summary>Whether a ServerHost answers on its port.</summary>
    public bool Running { get; set; }
    public ServerIdentityPayload Identity { get; private set; } = new();
    /// <summary>The members, by account id.</summary>
    public Dictionary<string, Member> Members { get; } = new();
    /// <summary>The connections open now, joined or not.</summary>
    public List<Conn> Links { get; } = new();

    /// <summary>The roles below the owner, highest first; the Member role is always last.</summary>
    private readonly List<RoleInfo> _roles =
    [
        new() { Id = "Admin", Name = "Admin", Color = "#E67E22", Permissions = [ManageServer, ManageChannels, MentionEveryone, SendMessages, PostPictures, Speak] },
        new() { Id = MemberRole, Name = MemberRole, Color = "#99AAB5", Permissions = [SendMessages, PostPictures, Speak, UseSoundboard, PostTrades] },
    ];

    private readonly RoleInfo Owner = new() { Id = OwnerRole, Name = OwnerRole, Color = "#F1C40F", IconEmoji = "👑", Permissions = Permissions.ToList() };

    private readonly Dictionary<string, ChannelAccessRule> _access = new(StringComparer.OrdinalIgnoreCase);

    public bool IsMember(string accountId) => Members.ContainsKey(accountId);

    public int InVoice => Links.Count(c => c.VoiceChannel is not null);

    /// <summary>Makes an account a member; the first one owns the server.</summary>
    public Member Admit(Account account)
    {
        if (Members.TryGetValue(account.Id, out var member)) return member;
        var key = "m" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
        member = new Member { AccountId = account.Id, Key = key, Name = FreeName(account.DisplayName, null), Color = account.NameColor, Baseline = _seq };
        if (account.Id == OwnerId) member.RoleId = OwnerRole;
        return Members[account.Id] = member;
    }

    /// <summary>Takes a member out - it left, or was removed - with a last word to its connections.</summary>
    public void Dismiss(string accountId, string? word)
    {
        if (!Members.Remove(accountId, out var member)) return;
        foreach (var conn in Links.Where(c => c.Member == member).ToList())
        {
            if (word is not null) conn.Send(Say("kicked", word));
            conn.Close();
            Drop(conn);
        }

        SendRoster();
    }

    /// <summary>The server is going: everyone is told so and hung up on.</summary>
    public void Shut(string word)
    {
        foreach (var conn in Links.ToList())
        {
            conn.Send(Say("kicked", word));
            conn.Close();
        }
    }

    // ---- lines ----------------------------------------------------------------------------

    /// <summary>A line whose Text is plain text.</summary>
    private static string Say(string type, string text, string channel = "", string user = "", string color = "") =>
        JsonSerializer.Serialize(new ChatMessage { Type = type, Text = text, Channel = channel, User = user, Color = color });

    /// <summary>A line whose Text is a payload, as JSON.</summary>
    private static string Tell(string type, object payload, string channel = "") =>
        Say(type, JsonSerializer.Serialize(payload, payload.GetType()), channel);

    /// <summary>The connections that joined as members (not voice keepers).</summary>
    private IEnumerable<Conn> Joined => Links.Where(c => c.Member is not null && !c.VoiceOnly);

    private void ToAll(string line)
    {
        foreach (var conn in Joined) conn.Send(line);
    }

    /// <summary>One line made for each joined connection's member.</summary>
    private void ToEach(Func<Member, string?> line)
    {
        foreach (var conn in Joined)
        {
            if (line(conn.Member!) is { } made) conn.Send(made);
        }
    }

    private void Deny(Conn conn, string why) => conn.Send(Say("permission_denied", why));

    // ---- permissions ----------------------------------------------------------------------

    private RoleInfo? RoleOf(Member member) => member.RoleId == OwnerRole ? Owner : _roles.FirstOrDefault(r => r.Id == member.RoleId);

    private bool Can(Member member, string permission) => RoleOf(member)?.Permissions.Contains(permission) == true;

    /// <summary>Whether an account has Manage Server here (the owner always has).</summary>
    public bool Manages(string accountId) => Members.TryGetValue(accountId, out var member) && Can(member, ManageServer);

    /// <summary>Checks a permission, and says so when it isn't there.</summary>
    private bool Allowed(Conn conn, string permission, string why)
    {
        if (Can(conn.Member!, permission)) return true;
        Deny(conn, why);
        return false;
    }

    /// <summary>The owner is -1, then the roles in order; one not found sits with the Member role.</summary>
    private int Rank(string roleId) => roleId == OwnerRole ? -1 : _roles.FindIndex(r => r.Id == roleId) is var i and >= 0 ? i : _roles.Count - 1;

    private bool Above(Member me, string roleId) => Rank(me.RoleId) < Rank(roleId);

    private Member? ByKey(string? key) => Members.Values.FirstOrDefault(m => m.Key == key);

    /// <summary>The member a request names, by key or else by name.</summary>
    private Member? Named(string? key, string? name) =>
        ByKey(key) ?? Members.Values.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The name asked for, or the account's own, made unique here.</summary>
    private string FreeName(string wanted, Member? me)
    {
        var name = wanted.Trim();
        if (name.Length is 0 or > 32 || name.Any(char.IsControl)) name = "Member";
        var taken = Members.Values.Where(m => m != me).Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var free = name;
        for (var n = 2; taken.Contains(free); n++) free = name + n;
        return free;
    }

    // ---- channels as each member sees them --------------------------------------------------

    private static string AccessKey(string kind, string name) => (kind == "voice" ? "voice:" : "text:") + name.ToLowerInvariant();

    private List<string> ListOf(string kind) => kind == "voice" ? Identity.VoiceChannels : Identity.TextChannels;

    /// <summary>The channel's name as kept, or null when there is none like it.</summary>
    private string? Channel(string kind, string? name) =>
        ListOf(kind).FirstOrDefault(c => string.Equals(c, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private bool Oversees(Member member) => member.RoleId == OwnerRole || Can(member, ManageChannels);

    private bool CanView(Member member, string kind, string name) =>
        Oversees(member) || !_access.TryGetValue(AccessKey(kind, name), out var rule) || rule.ViewRoles is null || rule.ViewRoles.Contains(member.RoleId);

    private bool CanPost(Member member, string channel) =>
        Can(member, SendMessages) && CanView(member, "text", channel)
        && (Oversees(member) || !_access.TryGetValue(AccessKey("text", channel), out var rule) || rule.PostRoles is null || rule.PostRoles.Contains(member.RoleId));

    /// <summary>The text channels a member may write in, for forwarding.</summary>
    public List<string> PostableBy(string accountId) =>
        Members.TryGetValue(accountId, out var member) ? Identity.TextChannels.Where(c => CanPost(member, c)).ToList() : [];

    /// <summary>The identity as this member sees it: only the channels it may see, and which of them it can't write in.</summary>
    private ServerIdentityPayload IdentityFor(Member member)
    {
        var copy = JsonSerializer.Deserialize<ServerIdentityPayload>(JsonSerializer.Serialize(Identity))!;
        copy.TextChannels = Identity.TextChannels.Where(c => CanView(member, "text", c)).ToList();
        copy.VoiceChannels = Identity.VoiceChannels.Where(c => CanView(member, "voice", c)).ToList();
        copy.PrivateChannels = _access.Where(a => a.Value.ViewRoles is not null).Select(a => a.Key).ToList();
        copy.ReadOnlyChannels = copy.TextChannels.Where(c => !CanPost(member, c)).ToList();
        copy.ChannelAccess = Oversees(member) ? new(_access) : null;
        return copy;
    }

    private void SendIdentity() => ToEach(m => Tell("server_identity", IdentityFor(m)));

    // ---- who is here --------------------------------------------------------------------------

    private bool Present(Member member) => Joined.Any(c => c.Member == member);

    private List<UserRoleInfo> Roster() => Members.Values.Select(m =>
    {
        var account = state.ById(m.AccountId);
        return new UserRoleInfo
        {
            Username = m.Name,
            Role = RoleOf(m)?.Name ?? MemberRole,
            RoleId = m.RoleId,
            Online = Present(m) && account?.Status != "invisible",
            Status = account?.Status == "invisible" ? null : account?.Status,
            Key = m.Key,
            Account = account?.Username ?? "",
        };
    }).ToList();

    private void SendRoster() => ToAll(Tell("roster", Roster()));

    private OwnMembershipPayload YouAre(Member member) =>
        new() { Key = member.Key, Role = RoleOf(member)?.Name ?? MemberRole, RoleId = member.RoleId, Permissions = RoleOf(member)?.Permissions.ToList() ?? [] };

    private ServerRolesPayload RolesPayload() => new() { Roles = _roles, Owner = Owner };

    /// <summary>After roles or a member's role change: what each one may do, and the roster.</summary>
    private void SendRoles()
    {
        ToAll(Tell("server_roles", RolesPayload()));
        ToEach(m => Tell("you_are", YouAre(m)));
        SendIdentity();
        SendTrades();
        SendRoster();
    }

    private ServerFeaturesPayload Features() => new()
    {
        KeepAliveSeconds = 30,
        Pictures = true,
        MaxPictureBytes = MaxPictureBytes,
        MaxPreviewBytes = MaxPreviewBytes,
        EditMessages = true,
        MoveVoice = true,
        PrivateChannels = true,
        Soundboard = true,
        StayInVoice = true,
        TransferOwnership = true,
        // Screen shares go to the service's media relay, on the port just below the first server's.
        // Nothing listens there: the relay (LiveKit) can't be had, and the passes carry no token.
        ScreenShare = true,
        ScreenShareRelayPort = state.FirstServerPort - 1,
    };

    // ---- connections ----------------------------------------------------------------------

    /// <summary>One request from one connection: the first has to be auth, the second join.</summary>
    public void Handle(Conn conn, ChatMessage m, string line)
    {
        conn.LastHeard = DateTime.UtcNow;
        if (conn.Closed || m.Type == "ping") return;
        if (conn.Account is null)
        {
            SignIn(conn, m);
            return;
        }

        if (conn.Member is null)
        {
            if (m.Type == "join") Join(conn, m);
            return;
        }

        if (conn.VoiceOnly && m.Type is not ("voice_join" or "voice_leave")) return;
        var q = new Body(m.Text);
        switch (m.Type)
        {
            // Chat (HostedServer.Chat.cs)
            case "chat": Chat(conn, m, line); break;
            case "get_image": SendPicture(conn, m.Text, m.Channel); break;
            case "mark_read": MarkRead(conn, m.Channel, m.Text); break;
            case "edit_message": Edit(conn, m.Channel, q); break;
            case "delete_message": Delete(conn, m.Channel, m.Text); break;
            case "react": React(conn, m.Channel, q); break;

            // Voice and screen shares (HostedServer.Voice.cs)
            case "voice_join": VoiceJoin(conn, m.Channel); break;
            case "voice_leave": VoiceLeave(conn); break;
            case "voice_move": VoiceMove(conn, m.Target, m.Channel); break;
            case "stream_start": StreamStart(conn, m.Channel); break;
            case "stream_watch": StreamWatch(conn, m.Target); break;
            case "stream_stop": StreamStop(conn); break;

            // The owner's and the staff's work (HostedServer.Manage.cs)
            case "server_identity_update": UpdateIdentity(conn, m.Text); break;
            case "create_channel": CreateChannel(conn, m.Channel, m.Text); break;
            case "rename_channel": RenameChannel(conn, m.Channel, q); break;
            case "delete_channel": DeleteChannel(conn, m.Channel, m.Text); break;
            case "move_channel": MoveChannel(conn, m.Channel, q); break;
            case "set_channel_access": SetChannelAccess(conn, m.Channel, q); break;
            case "role_save": SaveRole(conn, q); break;
            case "role_delete": DeleteRole(conn, m.Text); break;
            case "role_move": MoveRole(conn, q); break;
            case "set_role": SetRole(conn, Named(m.Target, m.User), m.Text); break;
            case "kick_member": Kick(conn, Named(m.Target, m.User)); break;
            case "transfer_ownership": Transfer(conn, ByKey(m.Target), m.Text); break;

            // The members' own (HostedServer.Members.cs, HostedServer.Trades.cs)
            case "rename": Rename(conn, m.User, m.Color); break;
            case "avatar_update": SetAvatar(conn, m.Text); break;
            case "color_update": SetColor(conn, m.Color); break;
            case "soundboard_add": AddSound(conn, q); break;
            case "soundboard_edit": EditSound(conn, q); break;
            case "soundboard_delete": DeleteSound(conn, m.Text); break;
            case "soundboard_get": conn.Send(Tell("soundboard_sound", new SoundboardClipPayload { Id = m.Text, Data = _clips.TryGetValue(m.Text, out var clip) ? Convert.ToBase64String(clip) : null })); break;
            case "soundboard_play": PlaySound(conn, q); break;
            case "event_rsvp": Rsvp(conn, m.Target, m.Text); break;
            case "set_level": SetLevel(conn, ByKey(m.Target), m.Text); break;
            case "org_fleet_members": FleetMembers(conn); break;
            case var trade when trade.StartsWith("trade_"): TradeAction(conn, trade, q); break;
        }
    }

    private void SignIn(Conn conn, ChatMessage m)
    {
        var account = m.Type == "auth" ? state.BySession(m.Text) : null;
        string? refused =
            account is null ? null
            : !int.TryParse(m.Channel, out var version) || version < MivovoProtocol.Version ? "This version of MIVOVO is too old for this server - update it first."
            : !IsMember(account.Id) ? $"You're not a member of {Name}: join it with an invite code first."
            : null;
        if (account is null)
        {
            conn.Send(Tell("auth_required", new { Message = "Your login has expired. Log in again." }));
            conn.Close();
        }
        else if (refused is not null)
        {
            conn.Send(Say("kicked", refused));
            conn.Close();
        }
        else
        {
            conn.Account = account;
        }
    }

    private void Join(Conn conn, ChatMessage m)
    {
        var member = Members[conn.Account!.Id];
        conn.Member = member;
        conn.VoiceOnly = m.Target == "voice-only";
        state.Record(conn, Name, null);
        if (conn.VoiceOnly)
        {
            // A second connection that only carries voice while the program looks at another server.
            conn.Send(Tell("voice_state", VoiceState()));
            NewVoiceSession(conn);
            return;
        }

        var arriving = !Joined.Any(c => c != conn && c.Member == member);
        member.Name = FreeName(m.User, member);
        if (IsColor(m.Color)) member.Color = m.Color;

        conn.Send(Tell("server_features", Features()));
        conn.Send(Tell("server_identity", IdentityFor(member)));
        conn.Send(Tell("you_are", YouAre(member)));
        conn.Send(Tell("server_roles", RolesPayload()));
        // Pictures and colours before the roster and the history: the program paints them into
        // member and chat rows as those arrive.
        foreach (var other in Members.Values.Where(o => o != member))
        {
            if (other.Avatar is not null) conn.Send(Say("avatar_update", other.Avatar, user: other.Name));
            conn.Send(Say("color_update", "", user: other.Name, color: other.Color));
        }

        ToAll(Say("color_update", "", user: member.Name, color: member.Color));
        if (member.Avatar is not null) ToAll(Say("avatar_update", member.Avatar, user: member.Name));
        SendRoster();
        conn.Send(Say("chat_history", JsonSerializer.Serialize(_history.Where(h => CanView(member, "text", h.Channel)).Select(h => JsonSerializer.Serialize(h)))));
        conn.Send(Tell("read_state", new ReadStatePayload { Full = true, Baseline = member.Baseline, Channels = new(member.ReadUpTo) }));
        conn.Send(Tell("voice_state", VoiceState()));
        NewVoiceSession(conn);
        conn.Send(Tell("soundboard", Board()));
        conn.Send(Tell("trades", TradesFor(member)));
        conn.Send(Tell("levels", Levels()));
        conn.Send(Tell("event_tallies", TalliesFor(member)));
        conn.Send(Tell("org_fleet", OrgFleet()));
        if (arriving) ToAll(Say("join", member.Name + " joined", user: member.Name, color: member.Color));
    }

    /// <summary>A connection has gone (lost: it broke off): its voice goes with it, and its member may have left.</summary>
    public void Drop(Conn conn, bool lost = false)
    {
        if (!Links.Remove(conn)) return;
        if (conn.Member is not null) state.Record(conn, Name, lost ? MivovoState.Lost : conn.Closed ? "closed by the service" : "closed by the app");
        conn.Close();
        if (conn.VoiceChannel is not null) SendVoiceState();
        if (conn.Member is { } member && !conn.VoiceOnly && Members.ContainsValue(member) && !Present(member))
        {
            ToAll(Say("leave", member.Name + " left", user: member.Name, color: member.Color));
            SendRoster();
        }
    }

    private static bool IsColor(string? color) => color is { Length: 7 } && color[0] == '#' && color[1..].All(char.IsAsciiHexDigit);
}
