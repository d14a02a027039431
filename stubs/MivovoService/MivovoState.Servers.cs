// STAND-IN for the MIVOVO service: the servers it hosts, as the account side sees them - making,
// listing, inviting to, joining, leaving and deleting them. Each runs while it exists: MivovoService
// opens its ServerHost through OpenServer where a server is made, and closes it through CloseServer
// where it goes, and HostedServer (HostedServer*.cs) answers on it.

using System.Security.Cryptography;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class MivovoState
{
    private const int ServerCount = 100;
    private const int MostOwnedServers = 10;
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Dictionary<string, HostedServer> _servers = new();

    public int FirstServerPort { get; } = firstServerPort;

    public int LastServerPort => FirstServerPort + 2 * (ServerCount - 1);

    /// <summary>Starts a server's listener; false when it can't (its port is taken, or the service isn't running).</summary>
    public Func<HostedServer, bool>? OpenServer { get; set; }

    /// <summary>Stops a server's listener.</summary>
    public Action<HostedServer>? CloseServer { get; set; }

    public IEnumerable<HostedServer> Servers => _servers.Values;

    private IEnumerable<HostedServer> ServersOf(Account me) => _servers.Values.Where(s => s.IsMember(me.Id));

    /// <summary>The server asked about, by id, or by its port when there is no id.</summary>
    private HostedServer? Server(Body q) =>
        q.Str("ServerId") is { Length: > 0 } id
            ? _servers.GetValueOrDefault(id)
            : _servers.Values.FirstOrDefault(s => s.Port == q.Long("Port"));

    public CreateServerResultPayload CreateServer(Account me, Body q)
    {
        var name = q.Str("Name").Trim();
        if (name.Length is 0 or > 64) return new() { Message = "A server's name is 1 to 64 characters." };
        if (_servers.Values.Count(s => s.OwnerId == me.Id) >= MostOwnedServers)
            return new() { Message = $"You already own {MostOwnedServers} servers: delete one first." };

        // The first free port whose listener starts: one taken by something else is passed over.
        foreach (var port in Enumerable.Range(0, ServerCount).Select(i => FirstServerPort + 2 * i).Where(p => _servers.Values.All(s => s.Port != p)))
        {
            var server = new HostedServer(this) { Id = NewId(), Name = name, OwnerId = me.Id, Port = port };
            if (OpenServer?.Invoke(server) == false) continue;
            server.Admit(me);
            _servers[server.Id] = server;
            return new() { Success = true, Message = $"{name} is ready.", ServerId = server.Id, Port = port };
        }

        return new() { Message = "There's no room for another server right now." };
    }

    /// <summary>My servers; an icon goes along only when it isn't the one the client says it holds.</summary>
    public MyServersPayload MyServers(Account me, Body q)
    {
        var known = q.As<Dictionary<string, string>>("KnownIcons") ?? new();
        return new()
        {
            Success = true,
            Servers = ServersOf(me).Select(s =>
            {
                var icon = s.Identity.IconImageBase64 ?? "";
                var hash = icon.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(icon)))[..16].ToLowerInvariant();
                var (unread, mentions) = s.UnreadFor(me.Id);
                return new MyServerInfo
                {
                    ServerId = s.Id,
                    Name = s.Name,
                    Port = s.Port,
                    IsOwner = s.OwnerId == me.Id,
                    Available = s.Running,
                    IconHash = hash,
                    IconImageBase64 = hash.Length > 0 && known.GetValueOrDefault(s.Id) != hash ? icon : null,
                    InVoice = s.InVoice,
                    Unread = unread,
                    Mentions = mentions,
                };
            }).ToList(),
        };
    }

    public InviteCodeResultPayload InviteCode(Account me, Body q)
    {
        var server = Server(q);
        if (server is null) return new() { Message = "That isn't a server this service hosts." };
        if (!server.Manages(me.Id)) return new() { Message = "Only a role with Manage Server can hand out invite codes." };

        var reset = q.Bool("Reset") || server.InviteCode.Length == 0;
        if (reset)
        {
            server.InviteCode = new string(RandomNumberGenerator.GetItems(CodeLetters.AsSpan(), 8));
        }

        return new()
        {
            Success = true,
            Code = server.InviteCode,
            Message = q.Bool("Reset") ? "A new code: the old one doesn't work any more." : "",
        };
    }

    public JoinByInviteResultPayload JoinByInvite(Account me, Body q)
    {
        var code = q.Str("Code").Trim().ToUpperInvariant();
        var server = _servers.Values.FirstOrDefault(s => s.InviteCode.Length > 0 && s.InviteCode == code);
        if (server is null) return new() { Message = "That invite code doesn't work." };

        var already = server.IsMember(me.Id);
        server.Admit(me);
        return new()
        {
            Success = true,
            Message = already ? $"You're already in {server.Name}." : $"You joined {server.Name}.",
            Name = server.Name,
            Port = server.Port,
        };
    }

    public Outcome LeaveServer(Account me, Body q)
    {
        var server = Server(q);
        if (server is null || !server.IsMember(me.Id)) return No("You're not in that server.");
        if (server.OwnerId == me.Id) return No($"You own {server.Name}, so you can't leave it: delete it instead.");
        server.Dismiss(me.Id, null);
        return Ok($"You left {server.Name}.");
    }

    public Outcome DeleteServer(Account me, Body q)
    {
        var server = Server(q);
        if (server is null) return No("That server doesn't exist.");
        if (server.OwnerId != me.Id) return No("Only its owner can delete a server.");
        _servers.Remove(server.Id);
        server.Shut($"{server.Name} was deleted by its owner.");
        CloseServer?.Invoke(server);
        foreach (var account in _accounts.Values)
        {
            account.Invites.RemoveAll(i => i.ServerId == server.Id);
        }

        return Ok($"{server.Name} is deleted.");
    }

    /// <summary>The servers one can forward into, with the channels one may write in there.</summary>
    public ForwardTargetsPayload ForwardTargets(Account me) => new()
    {
        Servers = ServersOf(me).Select(s => new ForwardTargetServer { ServerId = s.Id, Name = s.Name, Channels = s.PostableBy(me.Id) }).ToList(),
    };

    public MyTradesPayload MyTrades(Account me) => new()
    {
        Success = true,
        Items = ServersOf(me).SelectMany(s => s.TradesOf(me.Id)).ToList(),
    };
}
