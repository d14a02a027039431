using System;
using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>A server in my list, as kept in the settings.</summary>
public class RecentServerEntry
{
    /// <summary>Set for a server the service hosts.</summary>
    public string ServerId { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Stays 0 when nothing was set.
    /// </summary>
    public int Port { get; set; }
    public string ServerName { get; set; } = "";
    public string IconHash { get; set; } = "";
    public string? IconImagePath { get; set; }
    public bool IsOwner { get; set; }
    public DateTime FirstConnectedUtc { get; set; }
    public DateTime LastConnectedUtc { get; set; }
}

/// <summary>One account's own look on this computer, kept per account in the settings.</summary>
public class PersonalProfile
{
    public string Username { get; set; } = "";
    /// <summary>
    /// A profile saved without a colour still has a readable #RRGGBB value.
    /// </summary>
    public string NameColor { get; set; } = "#5865F2";
    public string? AvatarImagePath { get; set; }
    public string? UserTopBannerImagePath { get; set; }
    public string? FleetTileImagePath { get; set; }
    public string? DailyDriverImagePath { get; set; }
    /// <summary>
    /// Null when no layout was saved; this is not an empty dictionary.
    /// </summary>
    public Dictionary<string, ModuleLayout>? HomeModules { get; set; }
}

/// <summary>A picture module on My Home, kept on this computer.</summary>
public class HomePicsInfo
{
    public string Id { get; set; } = "";
    /// <summary>A <see cref="ModuleSize"/> name.</summary>
    public string Size { get; set; } = "";
    public string ImagePath { get; set; } = "";
}

/// <summary>A ship in the bundled ship list (Assets/ships.json).</summary>
public class ShipInfo
{
    public string Name { get; set; } = "";
    public string Maker { get; set; } = "";
    /// <summary>What it is for: "Fighter", "Cargo"...</summary>
    public string Kind { get; set; } = "";
    public bool IsGround { get; set; }
}
