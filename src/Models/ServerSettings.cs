using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>Per-channel access: which roles may open and which may write in one text channel.</summary>
public class ChannelAccessRule
{
    /// <summary>
    /// Both lists may be null. Readers must check them before testing a role.
    /// </summary>
    public List<string>? ViewRoles { get; set; }
    public List<string>? PostRoles { get; set; }
}

/// <summary>
/// User settings kept on this computer, remembered between launches.
/// </summary>
public class ServerSettings
{
    // The account server's default address.
    public const string DefaultAccountServerHost = "203.0.113.40";

    // No service fingerprint is pinned by default.
    public const string DefaultServiceFingerprint = "";

    // server images
    public string? IconImagePath { get; set; }
    public string? BannerImagePath { get; set; }
    public string? TopBannerImagePath { get; set; }
    public string? UserTopBannerImagePath { get; set; }

    // profile
    public string ServerName { get; set; } = "MY SERVER";
    /// <summary>
    /// These defaults are what a first launch shows, before the user has set anything.
    /// </summary>
    public string Username { get; set; } = "You";
    public string NameColor { get; set; } = "#5865F2";

    // audio & mixer
    public int StreamWatchVolume { get; set; } = 50;   // volume for stream audio, 0-100
    public bool NoiseReduction { get; set; } = true;

    // microphone processing, each its own switch
    public bool EchoCancellation { get; set; } = true;
    public bool MicAutoGain { get; set; } = true;
    /// <summary>
    /// The microphone gain last settled on, in dB.
    /// </summary>
    public float MicAutoGainDb { get; set; }
    public string? AudioInputDeviceName { get; set; }
    public string? AudioOutputDeviceName { get; set; }
    /// <summary>
    /// 100 is the starting value and is kept if the settings file has none.
    /// </summary>
    public int MicVolume { get; set; } = 100;

    // push to talk
    public bool PushToTalkEnabled { get; set; }
    public int PushToTalkKey { get; set; } = 163;       // Windows virtual-key code; right Ctrl by default

    // soundboard: 0-100
    public int SoundboardVolume { get; set; } = 60;

    // notifications: a sound for new direct messages and for new channel messages
    public bool SoundForDirectMessages { get; set; } = true;
    public bool SoundForChannelMessages { get; set; } = true;

    // Per-module layout, keyed by module id.
    public Dictionary<string, ModuleLayout>? HomeModules { get; set; }
    public List<HomePicsInfo>? HomePics { get; set; }

    // Per-person volume for other people in voice, 0-200 - a setting on this computer only.
    public Dictionary<string, int> VoiceVolumes { get; set; } = new();

    /// <summary>
    /// People in voice muted on this computer only.
    /// </summary>
    public List<string> VoiceMutedForMe { get; set; } = new();

    /// <summary>True while this computer remembers the log-in.</summary>
    public bool RememberMe { get; set; }

    /// <summary>
    /// The remembered log-in's session token.
    /// </summary>
    public string? RememberedToken { get; set; }
    /// <summary>This member's id on the account server.</summary>
    public string? RememberedUserId { get; set; }
    /// <summary>The username, so login can prefill it without asking the server.</summary>
    public string? RememberedUsername { get; set; }

    public string? HomeImagePath { get; set; }
    public string HomeTitle { get; set; } = "Welcome to MY SERVER";
    public string HomeDescription { get; set; } = "Say a little about your server here. Click the pencil to edit.";

    /// <summary>
    /// What the start screen writes into the login box; empty means the login's own default.
    /// </summary>
    public string LoginUsername { get; set; } = "";

    /// <summary>
    /// A file that leaves this out keeps the default host. A file that stores an explicit null
    /// replaces it with null.
    /// </summary>
    public string? AccountServerHost { get; set; } = DefaultAccountServerHost;
    public string? LastDailyMivovo { get; set; }   // the headline shown last

    public string? AvatarImagePath { get; set; }
    public string? AccountAvatarHash { get; set; }
    /// <summary>
    /// Null until an amount is stored. A stored 0 is a real amount, not a missing one.
    /// </summary>
    public long? TreasuryAmount { get; set; }
    public string? TreasuryIconImagePath { get; set; }
    public string? FleetTileImagePath { get; set; }
    public string? DailyDriverImagePath { get; set; }

    // channel panel / members panel / window
    public ServerModulesInfo? ServerModules { get; set; }
    /// <summary>
    /// The window and panel sizes are null when the settings hold no value for them.
    /// </summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? ChannelPanelWidth { get; set; }
    public double? MembersPanelWidth { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// These start empty, so lookups and adds need no null check unless the file itself stores
    /// null.
    /// </summary>
    public List<RecentServerEntry> RecentServers { get; set; } = new();
    public List<string> RecentEmojis { get; set; } = new();

    // Per-account personal profiles.
    public Dictionary<string, PersonalProfile> ProfilesByUserId { get; set; } = new();

    // Per-account server lists.
    public Dictionary<string, List<RecentServerEntry>> RecentServersByUserId { get; set; } = new();
}
