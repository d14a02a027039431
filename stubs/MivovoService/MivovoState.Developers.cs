// STAND-IN for the MIVOVO service: its developer page. The developers are the usernames named on
// the command line. For them the page is worked out from this process and from what the service
// has seen since it started - who is connected to which server, the app versions accounts logged
// in or resumed with, and the connections to its servers coming and going, kept in memory.

using System.Diagnostics;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class MivovoState
{
    /// <summary>Why a connection went when it broke off rather than being closed.</summary>
    public const string Lost = "connection lost";

    private const int KeptDays = 7;

    /// <summary>Connections to the hosted servers coming and going, oldest first.</summary>
    private readonly List<DevEventInfo> _connections = new();

    /// <summary>The usernames that may see the developer page.</summary>
    public HashSet<string> Developers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public DevCheckPayload DevCheck(Account me) => new() { Developer = Developers.Contains(me.Username) };

    /// <summary>A connection to a hosted server joined (no reason) or went (why).</summary>
    public void Record(Conn conn, string server, string? reason)
    {
        var now = DateTime.UtcNow;
        var username = conn.Account!.Username;
        var last = _connections.LastOrDefault(e => e.Username == username && e.Server == server);
        var reconnect = reason is null && last?.Reason == Lost && now - last.AtUtc < TimeSpan.FromMinutes(2);
        _connections.RemoveAll(e => e.AtUtc < now.AddDays(-KeptDays));
        _connections.Add(new DevEventInfo
        {
            AtUtc = now,
            Username = username,
            Server = server,
            Kind = reason is null ? "joined" : "left",
            VoiceOnly = conn.VoiceOnly,
            ReconnectAfterSeconds = reconnect ? (int)(now - last!.AtUtc).TotalSeconds : null,
            Seconds = reason is null ? 0 : (now - conn.Since).TotalSeconds,
            Reason = reason,
        });
    }

    private string VersionOf(Account account) => account.AppVersion.Length > 0 ? account.AppVersion : "older";

    public object DevOverview(Account me)
    {
        if (!Developers.Contains(me.Username)) return new { Allowed = false };
        using var process = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        var started = process.StartTime.ToUniversalTime();
        var online = _servers.Values.SelectMany(s => s.Links.Where(c => c.Member is not null).Select(c => (s.Name, Conn: c))).ToList();
        var lastDay = _connections.Where(e => e.AtUtc > now.AddDays(-1)).ToList();
        List<DevCountInfo> Counted(IEnumerable<DevEventInfo> events) => events.GroupBy(e => e.Username)
            .Select(g => new DevCountInfo { Username = g.Key, Count = g.Count(), LastUtc = g.Max(e => e.AtUtc) }).ToList();
        return new DevOverviewPayload
        {
            Allowed = true,
            Health = new()
            {
                UptimeSeconds = (now - started).TotalSeconds,
                StartedUtc = started,
                MemoryMb = process.WorkingSet64 / 1048576.0,
                Threads = process.Threads.Count,
                Cores = Environment.ProcessorCount,
                ServersRunning = _servers.Values.Count(s => s.Running),
                OrgConnections = online.Count,
                InVoice = online.Count(o => o.Conn.VoiceChannel is not null),
            },
            OnlineAccounts = _openLinks.Count,
            Online = online.Select(o => new DevOnlineInfo
            {
                Username = o.Conn.Account!.Username,
                DisplayName = o.Conn.Account.DisplayName,
                Server = o.Name,
                ConnectedSeconds = (now - o.Conn.Since).TotalSeconds,
                Version = VersionOf(o.Conn.Account),
                VoiceOnly = o.Conn.VoiceOnly,
                InVoice = o.Conn.VoiceChannel is not null,
                LastHeardSeconds = (int)(now - o.Conn.LastHeard).TotalSeconds,
            }).ToList(),
            Versions = _accounts.Values.GroupBy(VersionOf).Select(g => new DevVersionInfo
            {
                Version = g.Key,
                Accounts = g.Count(),
                OnlineNow = g.Count(a => _openLinks.ContainsKey(a.Id)),
                OnlineNames = g.Where(a => _openLinks.ContainsKey(a.Id)).Select(a => a.Username).ToList(),
                AllNames = g.Select(a => a.Username).ToList(),
            }).ToList(),
            // Timeouts stay empty: this stand-in closes no connection for being quiet.
            Dropped = Counted(lastDay.Where(e => e.Reason == Lost)),
            Reconnects = Counted(lastDay.Where(e => e.ReconnectAfterSeconds is not null)),
        };
    }

    public object DevHistory(Account me) => Developers.Contains(me.Username)
        ? new DevHistoryPayload { KeptDays = KeptDays, Events = Enumerable.Reverse(_connections).ToList() }
        : new { Allowed = false };
}
