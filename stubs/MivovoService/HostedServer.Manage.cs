// STAND-IN for the servers the MIVOVO service hosts: the owner's and the staff's work - the
// server's identity, its channels and who may see and write in them, its roles and who has
// which, removing members and handing the server over. Each checks the permission it takes.

using System.Security.Cryptography;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class HostedServer
{
    private const int MaxImageChars = 12 * 1024 * 1024;

    /// <summary>Name, pictures, Org Home, treasury, modules and the channel headings; with Manage
    /// Channels only, the headings. The channels and their access are left as they are: those
    /// change through their own requests.</summary>
    private void UpdateIdentity(Conn conn, string text)
    {
        var headingsOnly = !Can(conn.Member!, ManageServer) && Can(conn.Member!, ManageChannels);
        if (!headingsOnly && !Allowed(conn, ManageServer, "Your role can't change this server's name, pictures or Org Home (that takes Manage Server).")) return;
        ServerIdentityPayload? sent;
        try
        {
            sent = JsonSerializer.Deserialize<ServerIdentityPayload>(text);
        }
        catch (JsonException)
        {
            sent = null;
        }

        var pictures = new[] { sent?.IconImageBase64, sent?.BannerImageBase64, sent?.TopBannerImageBase64, sent?.HomeImageBase64, sent?.TreasuryIconBase64 };
        if (sent is null || sent.ServerName.Trim().Length is 0 or > 64 || pictures.Any(p => p?.Length > MaxImageChars))
        {
            Deny(conn, "That can't be saved: a server's name is 1 to 64 characters, and its pictures can't be that big.");
            return;
        }

        if (headingsOnly)
        {
            (Identity.TextCategoryName, Identity.VoiceCategoryName) = (sent.TextCategoryName, sent.VoiceCategoryName);
            SendIdentity();
            return;
        }

        sent.ServerName = sent.ServerName.Trim();
        // The service hands out the ids of new events; those it gave keep theirs.
        foreach (var ev in sent.Modules?.Events.Where(e => e.Id.Length == 0) ?? []) ev.Id = MivovoState.NewId();
        sent.TreasuryAmount = sent.TreasuryAmount is { } coins ? Math.Clamp(coins, 0L, 999_999_999_999_999L) : Identity.TreasuryAmount;
        (sent.TextChannels, sent.VoiceChannels) = (Identity.TextChannels, Identity.VoiceChannels);
        (sent.ChannelAccess, sent.PrivateChannels, sent.ReadOnlyChannels) = (null, null, null);
        Identity = sent;
        SendIdentity();
        SendTallies();
    }

    private bool ManagesChannels(Conn conn) =>
        Allowed(conn, ManageChannels, "Your role can't change this server's channels (that takes Manage Channels).");

    private static string KindOf(string kind) => kind == "voice" ? "voice" : "text";

    private void CreateChannel(Conn conn, string name, string kind)
    {
        if (!ManagesChannels(conn)) return;
        name = name.Trim();
        kind = KindOf(kind);
        if (name.Length is 0 or > 40 || Channel(kind, name) is not null)
        {
            Deny(conn, "A channel needs a name of 1 to 40 characters that no other channel has.");
            return;
        }

        ListOf(kind).Add(name);
        SendIdentity();
    }

    private void RenameChannel(Conn conn, string name, Body q)
    {
        if (!ManagesChannels(conn)) return;
        var kind = KindOf(q.Str("Kind"));
        var fresh = q.Str("NewName").Trim();
        var old = Channel(kind, name);
        if (old is null || fresh.Length is 0 or > 40 || (Channel(kind, fresh) is { } taken && taken != old))
        {
            Deny(conn, "That channel can't take that name: it's 1 to 40 characters, and no other channel's.");
            return;
        }

        var list = ListOf(kind);
        list[list.IndexOf(old)] = fresh;
        if (_access.Remove(AccessKey(kind, old), out var rule)) _access[AccessKey(kind, fresh)] = rule;
        if (kind == "text")
        {
            // The messages, and how far each member has read them, go with the name.
            foreach (var message in _history.Where(h => h.Channel == old)) message.Channel = fresh;
            foreach (var member in Members.Values)
            {
                if (member.ReadUpTo.Remove(old, out var upTo)) member.ReadUpTo[fresh] = upTo;
            }

            var renamed = Say("channel_renamed", fresh, old);
            ToEach(m => CanView(m, "text", fresh) ? renamed : null);
        }
        else
        {
            // The seats go with the name, and each is told so as the program follows a move.
            foreach (var seat in Links.Where(c => c.VoiceChannel == old))
            {
                seat.VoiceChannel = fresh;
                seat.Send(Say("voice_moved_to", "", fresh, conn.Member!.Name));
            }

            SendVoiceState();
        }

        SendIdentity();
    }

    private void DeleteChannel(Conn conn, string name, string kind)
    {
        if (!ManagesChannels(conn)) return;
        kind = KindOf(kind);
        if (Channel(kind, name) is not { } old || ListOf(kind).Count <= 1)
        {
            Deny(conn, "That channel can't be deleted: a server keeps at least one of each.");
            return;
        }

        ListOf(kind).Remove(old);
        _access.Remove(AccessKey(kind, old));
        if (kind == "text")
        {
            _history.RemoveAll(h => h.Channel == old);
        }
        else if (Links.Any(c => c.VoiceChannel == old))
        {
            foreach (var seat in Links.Where(c => c.VoiceChannel == old)) (seat.VoiceChannel, seat.Streaming) = (null, false);
            SendVoiceState();
        }

        SendIdentity();
    }

    private void MoveChannel(Conn conn, string name, Body q)
    {
        if (!ManagesChannels(conn)) return;
        var list = ListOf(KindOf(q.Str("Kind")));
        if (Channel(KindOf(q.Str("Kind")), name) is not { } moved) return;
        list.Remove(moved);
        list.Insert((int)Math.Clamp(q.Long("NewIndex"), 0, list.Count), moved);
        SendIdentity();
    }

    /// <summary>Who may see a channel and who may write in it; no list means every role.</summary>
    private void SetChannelAccess(Conn conn, string name, Body q)
    {
        if (!ManagesChannels(conn)) return;
        var kind = KindOf(q.Str("Kind"));
        if (Channel(kind, name) is not { } channel) return;
        List<string>? Known(List<string>? ids) => ids?.Where(id => id == OwnerRole || _roles.Any(r => r.Id == id)).Distinct().ToList();
        var rule = new ChannelAccessRule { ViewRoles = Known(q.As<List<string>>("ViewRoles")), PostRoles = kind == "text" ? Known(q.As<List<string>>("PostRoles")) : null };
        if (rule.ViewRoles is null && rule.PostRoles is null) _access.Remove(AccessKey(kind, channel));
        else _access[AccessKey(kind, channel)] = rule;
        SendIdentity();
    }

    private bool ManagesRoles(Conn conn) =>
        Allowed(conn, ManageRoles, "Your role can't change roles (that takes Manage Roles).");

    /// <summary>Makes a role (no Id) or changes one below the caller's own; nobody grants what it hasn't.
    /// The owner may change the Owner role's look, never its permissions.</summary>
    private void SaveRole(Conn conn, Body q)
    {
        var me = conn.Member!;
        if (!ManagesRoles(conn)) return;
        var id = q.Str("Id");
        var role = id == OwnerRole && me.RoleId == OwnerRole ? Owner : _roles.FirstOrDefault(r => r.Id == id);
        var name = q.Str("Name").Trim();
        var icon = q.Str("IconImage");
        string? problem =
            id.Length > 0 && (role is null || (role != Owner && !Above(me, id))) ? "You can only change roles below your own."
            : name.Length is 0 or > 32 || (role != Owner && string.Equals(name, OwnerRole, StringComparison.OrdinalIgnoreCase)) ? "A role's name is 1 to 32 characters, and not Owner."
            : _roles.Any(r => r != role && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) ? "Another role already has that name."
            : icon.Length > 24 * 1024 ? "That icon is too big."
            : null;
        if (problem is not null)
        {
            Deny(conn, problem);
            return;
        }

        if (role is null)
        {
            role = new RoleInfo { Id = "r" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() };
            _roles.Insert(Math.Max(Rank(me.RoleId) + 1, _roles.Count - 1), role);
        }

        var mine = RoleOf(me)!.Permissions;
        var asked = q.As<List<string>>("Permissions") ?? [];
        role.Name = name;
        role.Color = IsColor(q.Str("Color")) ? q.Str("Color") : "#99AAB5";
        role.IconEmoji = q.Str("IconEmoji") is { Length: > 0 and <= 16 } emoji ? emoji : null;
        role.IconImage = icon.Length > 0 ? icon : null;
        // What the caller hasn't got stays as it was.
        if (role != Owner) role.Permissions = Permissions.Where(p => mine.Contains(p) ? asked.Contains(p) : role.Permissions.Contains(p)).ToList();
        SendRoles();
    }

    private void DeleteRole(Conn conn, string id)
    {
        if (!ManagesRoles(conn)) return;
        var role = _roles.FirstOrDefault(r => r.Id == id);
        if (role is null || id == MemberRole || !Above(conn.Member!, id))
        {
            Deny(conn, "You can only delete roles below your own, and never the Member role.");
            return;
        }

        _roles.Remove(role);
        foreach (var member in Members.Values.Where(m => m.RoleId == id)) member.RoleId = MemberRole;
        foreach (var rule in _access.Values)
        {
            rule.ViewRoles?.Remove(id);
            rule.PostRoles?.Remove(id);
        }

        SendRoles();
    }

    private void MoveRole(Conn conn, Body q)
    {
        if (!ManagesRoles(conn)) return;
        var me = conn.Member!;
        var role = _roles.FirstOrDefault(r => r.Id == q.Str("Id"));
        if (role is null || role.Id == MemberRole || !Above(me, role.Id))
        {
            Deny(conn, "You can only move roles below your own.");
            return;
        }

        _roles.Remove(role);
        _roles.Insert((int)Math.Clamp(q.Long("NewIndex"), Rank(me.RoleId) + 1, _roles.Count - 1), role);
        SendRoles();
    }

    /// <summary>Gives a member a role, by id or name; none puts it back to the Member role.</summary>
    private void SetRole(Conn conn, Member? them, string wanted)
    {
        var me = conn.Member!;
        if (!ManagesRoles(conn)) return;
        var role = wanted.Trim().Length == 0
            ? _roles[^1]
            : _roles.FirstOrDefault(r => r.Id == wanted || string.Equals(r.Name, wanted.Trim(), StringComparison.OrdinalIgnoreCase));
        if (them is null || them == me || role is null || !Above(me, them.RoleId) || !Above(me, role.Id))
        {
            Deny(conn, "You can only give roles below your own, to members below you.");
            return;
        }

        them.RoleId = role.Id;
        SendRoles();
    }

    private void Kick(Conn conn, Member? them)
    {
        var me = conn.Member!;
        if (!Allowed(conn, KickMembers, "Your role can't remove members (that takes Kick Members).")) return;
        if (them is null || them == me || !Above(me, them.RoleId))
        {
            Deny(conn, "You can only remove members whose role is below yours.");
            return;
        }

        Dismiss(them.AccountId, $"{me.Name} removed you from {Name}.");
    }

    /// <summary>Hands the server to another member; the old owner takes the highest role.</summary>
    private void Transfer(Conn conn, Member? them, string typedName)
    {
        var me = conn.Member!;
        if (me.RoleId != OwnerRole || them is null || them == me)
        {
            Deny(conn, "Only the owner can hand this server over, to another member.");
            return;
        }

        if (!string.Equals(typedName.Trim(), them.Name, StringComparison.OrdinalIgnoreCase))
        {
            Deny(conn, $"Type {them.Name}'s name exactly to hand {Name} over.");
            return;
        }

        them.RoleId = OwnerRole;
        me.RoleId = _roles[0].Id;
        OwnerId = them.AccountId;
        SendRoles();
    }
}
