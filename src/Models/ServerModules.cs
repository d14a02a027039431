using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivovo.Models;

/// <summary>
/// Everything a server's Org Home modules hold. Sent in <see cref="ServerIdentityPayload.Modules"/>
/// and kept in the settings.
/// </summary>
public class ServerModulesInfo
{
    /// <summary>
    /// The lists start empty, so an object built here can be added to without a null check. A JSON
    /// null for one of them still sets it to null.
    /// </summary>
    public List<ModuleEvent> Events { get; set; } = new();
    public List<TreasuryDonation> Donations { get; set; } = new();
    public List<FeedInfo> Feeds { get; set; } = new();
    public LevelsInfo? Levels { get; set; }
    public string? SpotlightHeadline { get; set; }
    public string? SpotlightDetails { get; set; }
    public string? SpotlightImageBase64 { get; set; }
    /// <summary>
    /// Unlike the lists above, Pics may be null, so readers must check it before use.
    /// </summary>
    public List<PicsModuleInfo>? Pics { get; set; }
    /// <summary>Module keys in the order they are shown; null for the standard order.</summary>
    public List<string>? Order { get; set; }
    /// <summary>Module key → what its owner changed about it.</summary>
    public Dictionary<string, ModuleLayout> Layout { get; set; } = new();

    /// <summary>A deep copy, to edit before it is sent.</summary>
    public ServerModulesInfo Copy() => JsonSerializer.Deserialize<ServerModulesInfo>(JsonSerializer.Serialize(this))!;
}

/// <summary>One event on the events module.</summary>
public class ModuleEvent
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>When it happens, as the owner wrote it.</summary>
    public string When { get; set; } = "";
    public string? ImageBase64 { get; set; }
}

/// <summary>One donation on the treasury module.</summary>
public class TreasuryDonation
{
    public string Name { get; set; } = "";
    public long Amount { get; set; }
}

/// <summary>A Reddit or RSS feed the server posts into a channel.</summary>
public class FeedInfo
{
    public string Id { get; set; } = "";
    /// <summary>The subreddit or feed address.</summary>
    public string Source { get; set; } = "";
    /// <summary>Which posts: "new", "hot", "top"...</summary>
    public string Show { get; set; } = "";
    public string? Flair { get; set; }
    /// <summary>Most posts at a time.</summary>
    public int Most { get; set; }
    public string? Channel { get; set; }
    /// <summary>
    /// A feed whose JSON leaves out this field keeps the initializer and reads as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>How the server's Levels work.</summary>
public class LevelsInfo
{
    public bool Enabled { get; set; }
    /// <summary>What a level is called here.</summary>
    public string? Name { get; set; }
    public List<LevelTier> Tiers { get; set; } = new();
    /// <summary>Role ids that carry no level.</summary>
    public List<string>? ExcludedRoles { get; set; }
}

/// <summary>A title given from one level up.</summary>
public class LevelTier
{
    public int From { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A picture module on Org Home.</summary>
public class PicsModuleInfo
{
    public string Id { get; set; } = "";
    /// <summary>A <see cref="ModuleSize"/> name.</summary>
    public string Size { get; set; } = "";
    public string ImageBase64 { get; set; } = "";

    /// <summary>
    /// A shallow clone is enough here: every member is a string, and strings can't be changed in
    /// place, so editing the copy leaves the original alone.
    /// </summary>
    public PicsModuleInfo Copy() => (PicsModuleInfo)MemberwiseClone();
}

/// <summary>What was changed about one module: its title, size, icon, or that it's hidden.</summary>
public class ModuleLayout
{
    /// <summary>
    /// IsStandard ignores a blank or whitespace-only title. Size and the two icons count as changed
    /// whenever they are non-null, even if they are empty strings.
    /// </summary>
    public string? Title { get; set; }
    /// <summary>A <see cref="ModuleSize"/> name; null for the module's own size.</summary>
    public string? Size { get; set; }
    public bool Hidden { get; set; }
    public string? IconPreset { get; set; }
    public string? IconBase64 { get; set; }

    /// <summary>Nothing is changed: the module shows as it comes.</summary>
    [JsonIgnore]
    public bool IsStandard => string.IsNullOrWhiteSpace(Title) && Size == null && !Hidden
                              && IconPreset == null && IconBase64 == null;

    /// <summary>
    /// All members are strings or a bool, so MemberwiseClone gives a copy that can be edited on its
    /// own.
    /// </summary>
    public ModuleLayout Copy() => (ModuleLayout)MemberwiseClone();
}
