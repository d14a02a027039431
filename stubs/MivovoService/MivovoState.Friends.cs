// STAND-IN for the MIVOVO service: friends, friend requests, server invites and blocking, kept in
// memory on each Account.

using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class MivovoState
{
    private FriendInfo Info(Account account) => new()
    {
        UserId = account.Id,
        Username = account.Username,
        DisplayName = account.DisplayName,
        Online = Online(account),
        AvatarBase64 = account.Avatar,
    };

    private List<FriendInfo> Infos(IEnumerable<string> ids) => ids.Select(ById).OfType<Account>().Select(Info).ToList();

    public Outcome AddFriend(Account me, Body q)
    {
        var them = ByName(q.Str("FriendUsername"));
        if (them is null) return No("There's no one called that.");
        if (them == me) return No("You can't add yourself.");
        if (me.Friends.Contains(them.Id)) return No($"You and {them.Username} are already friends.");
        if (me.Blocked.Contains(them.Id)) return No($"You've blocked {them.Username}: unblock them first.");
        if (them.Blocked.Contains(me.Id)) return No($"{them.Username} isn't taking friend requests from you.");

        if (me.RequestsFrom.Remove(them.Id))
        {
            // They asked first: asking back is saying yes.
            Befriend(me, them);
            return Ok($"You and {them.Username} are now friends.");
        }

        return them.RequestsFrom.Add(me.Id)
            ? Ok($"Friend request sent to {them.Username}.")
            : No($"You've already asked {them.Username}.");
    }

    private static void Befriend(Account a, Account b)
    {
        a.Friends.Add(b.Id);
        b.Friends.Add(a.Id);
    }

    public Outcome RespondFriendRequest(Account me, Body q)
    {
        var them = ById(q.Str("FromUserId"));
        if (them is null || !me.RequestsFrom.Remove(them.Id)) return No("That request isn't there any more.");
        if (!q.Bool("Accept")) return Ok("Request declined.");
        Befriend(me, them);
        return Ok($"You and {them.Username} are now friends.");
    }

    /// <summary>Ends a friendship, or takes back a request not yet answered.</summary>
    public Outcome RemoveFriend(Account me, Body q)
    {
        var them = ById(q.Str("FriendUserId"));
        if (them is null) return No("There's no such account.");
        var removed = me.Friends.Remove(them.Id) | them.Friends.Remove(me.Id) | them.RequestsFrom.Remove(me.Id);
        return removed ? Ok($"{them.Username} is no longer on your list.") : No($"{them.Username} isn't your friend.");
    }

    public FriendsListPayload Friends(Account me) => new()
    {
        Friends = Infos(me.Friends),
        Incoming = Infos(me.RequestsFrom),
        Outgoing = Infos(_accounts.Values.Where(a => a.RequestsFrom.Contains(me.Id)).Select(a => a.Id)),
        ServerInvites = me.Invites.ToList(),
        MyStatus = me.Status,
    };

    public Outcome InviteToServer(Account me, Body q)
    {
        var friend = ByName(q.Str("FriendUsername"));
        if (friend is null || !me.Friends.Contains(friend.Id)) return No("You can only invite your friends.");

        var invite = new ServerInviteInfo
        {
            InviteId = NewId(),
            FromUsername = me.Username,
            ServerName = q.Str("ServerName"),
            Host = q.Str("Host"),
            Port = (int)q.Long("Port"),
        };
        if (q.Str("ServerId") is { Length: > 0 } serverId)
        {
            if (!_servers.TryGetValue(serverId, out var server) || !server.IsMember(me.Id)) return No("You're not in that server.");
            if (server.IsMember(friend.Id)) return No($"{friend.DisplayName} is already in {server.Name}.");
            (invite.ServerId, invite.ServerName, invite.Port) = (server.Id, server.Name, server.Port);
        }
        else if (invite.Host.Length == 0 || invite.Port is <= 0 or > 65535)
        {
            return No("That server has no address to invite anyone to.");
        }

        friend.Invites.RemoveAll(i => i.ServerId == invite.ServerId && i.Host == invite.Host && i.Port == invite.Port);
        friend.Invites.Add(invite);
        return Ok($"Invited {friend.DisplayName} to {invite.ServerName}.");
    }

    public Outcome RespondServerInvite(Account me, Body q)
    {
        var invite = me.Invites.FirstOrDefault(i => i.InviteId == q.Str("InviteId"));
        if (invite is null) return No("That invite isn't there any more.");
        me.Invites.Remove(invite);
        if (!q.Bool("Accept")) return Ok("Invite declined.");
        if (invite.ServerId.Length == 0) return Ok($"Joining {invite.ServerName}.");   // a server reached by address
        if (!_servers.TryGetValue(invite.ServerId, out var server)) return No($"{invite.ServerName} doesn't exist any more.");
        server.Admit(me);
        return Ok($"You joined {server.Name}.");
    }

    public Outcome Block(Account me, Body q)
    {
        var them = ById(q.Str("UserId")) ?? ByName(q.Str("Username"));
        if (them is null || them == me) return No("There's no one like that to block.");
        me.Blocked.Add(them.Id);
        me.Friends.Remove(them.Id);
        them.Friends.Remove(me.Id);
        me.RequestsFrom.Remove(them.Id);
        them.RequestsFrom.Remove(me.Id);
        return Ok($"{them.Username} is blocked.");
    }

    public Outcome Unblock(Account me, Body q)
    {
        var them = ById(q.Str("UserId")) ?? ByName(q.Str("Username"));
        return them is not null && me.Blocked.Remove(them.Id) ? Ok($"{them.Username} is unblocked.") : No("That person isn't blocked.");
    }

    public BlockedListPayload BlockedList(Account me) => new()
    {
        Blocked = me.Blocked.Select(ById).OfType<Account>()
            .Select(a => new BlockedUserInfo { UserId = a.Id, Username = a.Username, DisplayName = a.DisplayName })
            .ToList(),
    };
}
