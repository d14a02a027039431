// STAND-IN for the MIVOVO service: its developer page. The developers are the usernames named on
// the command line. For them the page is worked out from this process and from what the service
// has seen since it started - who is connected to which server, the app versions accounts logged
// in or resumed with, the connections to its servers coming and going, and the account requests it
// answered, kept in memory. It keeps nothing between starts, so this start is its only one.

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

    /// <summary>The account requests answered in the last five minutes, oldest first.</summary>
    private readonly Queue<(DateTime AtUtc, string Type, double Ms)> _requests = new();

    /// <summary>The process's processor time when last measured, and its share of all cores since the one before.</summary>
    private (DateTime AtUtc, TimeSpan Used)? _cpuMark;
    private double _cpuPercent;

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

    /// <summary>An account request was answered, in this many milliseconds.</summary>
    public void Timed(string type, double ms)
    {
        var now = DateTime.UtcNow;
        while (_requests.TryPeek(out var oldest) && oldest.AtUtc < now.AddMinutes(-5)) _requests.Dequeue();
        _requests.Enqueue((now, type, ms));
    }

    /// <summary>Called every 15 seconds: the process's share of all cores since the last call (the first time, since it started).</summary>
    public void MeasureCpu()
    {
        using var process = Process.GetCurrentProcess();
        var (at, used) = (DateTime.UtcNow, process.TotalProcessorTime);
        var (lastAt, lastUsed) = _cpuMark ?? (process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        _cpuPercent = (used - lastUsed) / (at - lastAt) / Environment.ProcessorCount * 100;
        _cpuMark = (at, used);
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
        var requests = _requests.Where(r => r.AtUtc > now.AddMinutes(-5)).ToList();
        var longest = requests.OrderByDescending(r => r.Ms).FirstOrDefault();
        GC.Collect(0);   // the runtime reads the machine's memory at each collection: this one makes it now
        var memory = GC.GetGCMemoryInfo();
        var disk = new DriveInfo(AppContext.BaseDirectory);
        List<DevCountInfo> Counted(IEnumerable<DevEventInfo> events) => events.GroupBy(e => e.Username)
            .Select(g => new DevCountInfo { Username = g.Key, Count = g.Count(), LastUtc = g.Max(e => e.AtUtc) }).ToList();
        return new DevOverviewPayload
        {
            Allowed = true,
            Health = new()
            {
                UptimeSeconds = (now - started).TotalSeconds,
                StartedUtc = started,
                StartsLastWeek = 1,
                RecentStartsUtc = [started],
                MemoryMb = process.WorkingSet64 / 1048576.0,
                Threads = process.Threads.Count,
                MachineMemoryTotalMb = memory.TotalAvailableMemoryBytes / 1048576.0,
                MachineMemoryFreeMb = (memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / 1048576.0,
                CpuPercent = _cpuPercent,
                Cores = Environment.ProcessorCount,
                DiskFreeGb = disk.AvailableFreeSpace / 1073741824.0,
                DiskTotalGb = disk.TotalSize / 1073741824.0,
                ServersRunning = _servers.Values.Count(s => s.Running),
                OrgConnections = online.Count,
                InVoice = online.Count(o => o.Conn.VoiceChannel is not null),
                Requests5Min = requests.Count,
                RequestAverageMs = requests.Count > 0 ? requests.Average(r => r.Ms) : 0,
                RequestLongestMs = longest.Ms,
                RequestLongestType = longest.Type ?? "",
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
