using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mivovo.Models;

/// <summary>The server's identity - its icon, banners, Org Home, treasury, modules and channels.</summary>
public class ServerIdentityPayload
{
    public string? IconImageBase64 { get; set; }
    public string? BannerImageBase64 { get; set; }
    public string? TopBannerImageBase64 { get; set; }
    /// <summary>
    /// Placeholder name. HomeTitle below repeats it as literal text, so renaming the server does
    /// not change that title.
    /// </summary>
    public string ServerName { get; set; } = "MY SERVER";

    // Org Home module
    public string? HomeImageBase64 { get; set; }
    public string HomeTitle { get; set; } = "Welcome to MY SERVER";
    public string HomeDescription { get; set; } = "Say a little about your server here. Click the pencil to edit.";

    // The Treasury module
    public long? TreasuryAmount { get; set; }
    public string? TreasuryIconBase64 { get; set; }

    // Which modules the server has.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ServerModulesInfo? Modules { get; set; }

    /// <summary>
    /// The names of the text and voice channel headings.
    /// </summary>
    public string? TextCategoryName { get; set; }
    public string? VoiceCategoryName { get; set; }

    /// <summary>Per-channel access rules, keyed by channel name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ChannelAccessRule>? ChannelAccess { get; set; }

    /// <summary>
    /// Left out of the JSON when null, so a payload without these lists reads back as null rather
    /// than an empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? PrivateChannels { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ReadOnlyChannels { get; set; }

    /// <summary>
    /// These defaults apply only when the JSON has no such property. A list that is sent replaces
    /// them entirely and is not merged.
    /// </summary>
    public List<string> TextChannels { get; set; } = new() { "general", "random" };
    public List<string> VoiceChannels { get; set; } = new() { "General", "Gaming", "Chill", "AFK" };
}
