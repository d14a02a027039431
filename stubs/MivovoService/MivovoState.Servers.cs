// STAND-IN for the MIVOVO service: the servers it hosts, kept in memory. Here a server is only a
// record - id, name, owner, members, port, invite code. Nothing listens on its port yet: a listener
// per server would start where a server is made (CreateServer) and stop where it goes (DeleteServer),
// and say so through Running.

using System.Security.Cryptography;
using Mivovo.Models;

namespace Mivovo.StandIns;

/// <summary>One hosted server.</summary>
public sealed class HostedServer
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public int Port { get; init; }
    public HashSet<string> Members { get; } = new();
    public string InviteCode { get; set; } = "";
    /// <summary>Whether a server answers on its port.</summary>
    public bool Running { get; set; }
    /// <summary>Its Trade Hub posts and whose they are; none until the servers themselves run.</summary>
    public List<(string OwnerId, MyTradeItem Item)> Trades { get; } = new();
}

public sealed partial class MivovoState
{
    private const int ServerCount = 100;
    private const int MostOwnedServers = 10;
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Dictionary<string, HostedServer> _servers = new();

    public int FirstServerPort { get; } = firstServerPort;

    public int LastServerPort => FirstServerPort + 2 * (ServerCount - 1);

    private IEnumerable<HostedServer> ServersOf(Account me) => _servers.Values.Where(s => s.Members.Contains(me.Id));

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

        var port = Enumerable.Range(0, ServerCount).Select(i => FirstServerPort + 2 * i)
            .FirstOrDefault(p => _servers.Values.All(s => s.Port != p));
        if (port == 0) return new() { Message = "There's no room for another server right now." };

        var server = new HostedServer { Id = NewId(), Name = name, OwnerId = me.Id, Port = port };
        server.Members.Add(me.Id);
        _servers[server.Id] = server;
        return new() { Success = true, Message = $"{name} is ready.", ServerId = server.Id, Port = port };
    }

    public MyServersPayload MyServers(Account me) => new()
    {
        Success = true,
        Servers = ServersOf(me).Select(s => new MyServerInfo
        {
            ServerId = s.Id,
            Name = s.Name,
            Port = s.Port,
            IsOwner = s.OwnerId == me.Id,
            Available = s.Running,
        }).ToList(),
    };

    public InviteCodeResultPayload InviteCode(Account me, Body q)
    {
        var server = Server(q);
        if (server is null) return new() { Message = "That isn't a server this service hosts." };
        if (server.OwnerId != me.Id) return new() { Message = "Only the owner can hand out invite codes." };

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

        var already = !server.Members.Add(me.Id);
        return new()
        {
            Success = true,
            Message = already ? $"You're already in {server.Name}." : $"You joined {server.Name}.",
            ServerId = server.Id,
            Name = server.Name,
            Port = server.Port,
        };
    }

    public Outcome LeaveServer(Account me, Body q)
    {
        var server = Server(q);
        if (server is null || !server.Members.Contains(me.Id)) return No("You're not in that server.");
        if (server.OwnerId == me.Id) return No($"You own {server.Name}, so you can't leave it: delete it instead.");
        server.Members.Remove(me.Id);
        return Ok($"You left {server.Name}.");
    }

    public Outcome DeleteServer(Account me, Body q)
    {
        var server = Server(q);
        if (server is null) return No("That server doesn't exist.");
        if (server.OwnerId != me.Id) return No("Only its owner can delete a server.");
        _servers.Remove(server.Id);
        foreach (var account in _accounts.Values)
        {
            account.Invites.RemoveAll(i => i.ServerId == server.Id);
        }

        return Ok($"{server.Name} is deleted.");
    }

    /// <summary>The servers one can forward into. Their channels come with the servers themselves.</summary>
    public ForwardTargetsPayload ForwardTargets(Account me) => new()
    {
        Servers = ServersOf(me).Select(s => new ForwardTargetServer { ServerId = s.Id, Name = s.Name }).ToList(),
    };

    public MyTradesPayload MyTrades(Account me) => new()
    {
        Success = true,
        Items = ServersOf(me).SelectMany(s => s.Trades).Where(t => t.OwnerId == me.Id).Select(t => t.Item).ToList(),
    };
}
