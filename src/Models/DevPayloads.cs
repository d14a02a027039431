using System;
using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>Whether this account is on the developer list (<c>dev_check</c>).</summary>
public class DevCheckPayload
{
    public bool Developer { get; set; }
}

/// <summary>The developer page: the service's health, who is online, versions, troubles (<c>dev_overview</c>).</summary>
public class DevOverviewPayload
{
    public bool Allowed { get; set; }
    /// <summary>
    /// Every list and the health block start non-null, so a reply that leaves them out still yields
    /// empty ones and callers can enumerate without null checks.
    /// </summary>
    public DevHealthInfo Health { get; set; } = new();
    public int OnlineAccounts { get; set; }
    public List<DevOnlineInfo> Online { get; set; } = new();
    public List<DevVersionInfo> Versions { get; set; } = new();
    public List<DevCountInfo> Timeouts { get; set; } = new();
    public List<DevCountInfo> Dropped { get; set; } = new();
    public List<DevCountInfo> Reconnects { get; set; } = new();
}

/// <summary>How the service's machine is doing.</summary>
public class DevHealthInfo
{
    public double UptimeSeconds { get; set; }
    public DateTime StartedUtc { get; set; }
    public int StartsLastWeek { get; set; }
    /// <summary>
    /// These are UTC times, like StartedUtc, so convert them to local time before showing them.
    /// </summary>
    public List<DateTime> RecentStartsUtc { get; set; } = new();
    public double MemoryMb { get; set; }
    public int Threads { get; set; }
    /// <summary>
    /// Total and free are both in MB, so used is total minus free: 16384 - 4096 = 12288 MB.
    /// </summary>
    public double MachineMemoryTotalMb { get; set; }
    public double MachineMemoryFreeMb { get; set; }
    public double CpuPercent { get; set; }
    public int Cores { get; set; }
    public string LoadAverage { get; set; } = "";
    /// <summary>
    /// Both are in GB: 50 free of 200 total is 25% free.
    /// </summary>
    public double DiskFreeGb { get; set; }
    public double DiskTotalGb { get; set; }
    public int ServersRunning { get; set; }
    public int OrgConnections { get; set; }
    public int InVoice { get; set; }
    public int Requests5Min { get; set; }
    public double RequestAverageMs { get; set; }
    public double RequestLongestMs { get; set; }
    public string RequestLongestType { get; set; } = "";
    public List<DevDataInfo> Data { get; set; } = new();
}

/// <summary>How much room one kind of stored data takes.</summary>
public class DevDataInfo
{
    public string Name { get; set; } = "";
    public double Mb { get; set; }
}

/// <summary>One connection open right now.</summary>
public class DevOnlineInfo
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Server { get; set; } = "";
    public double ConnectedSeconds { get; set; }
    public string Version { get; set; } = "";
    public bool VoiceOnly { get; set; }
    public bool InVoice { get; set; }
    /// <summary>
    /// This is whole seconds, while ConnectedSeconds is a fraction.
    /// </summary>
    public int LastHeardSeconds { get; set; }
}

/// <summary>Who runs one app version.</summary>
public class DevVersionInfo
{
    public string Version { get; set; } = "";
    public int Accounts { get; set; }
    public int OnlineNow { get; set; }
    public List<string> OnlineNames { get; set; } = new();
    public List<string> AllNames { get; set; } = new();
}

/// <summary>How often one person ran into one kind of trouble.</summary>
public class DevCountInfo
{
    public string Username { get; set; } = "";
    public int Count { get; set; }
    public DateTime LastUtc { get; set; }
}

/// <summary>The connection history (<c>dev_history</c>).</summary>
public class DevHistoryPayload
{
    public int KeptDays { get; set; }
    public List<DevEventInfo> Events { get; set; } = new();
}

/// <summary>One connection coming or going.</summary>
public class DevEventInfo
{
    public DateTime AtUtc { get; set; }
    public string Username { get; set; } = "";
    public string Server { get; set; } = "";
    /// <summary>"joined", "timed out" or "left".</summary>
    public string Kind { get; set; } = "";
    public bool VoiceOnly { get; set; }
    public int? ReconnectAfterSeconds { get; set; }
    public double Seconds { get; set; }
    public string? Reason { get; set; }
}
