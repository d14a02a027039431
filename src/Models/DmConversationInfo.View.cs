using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>The view half of <see cref="DmConversationInfo"/>: how its row in the direct-messages list looks.</summary>
public partial class DmConversationInfo
{
    /// <summary>Their picture, or a plain colour behind the initial.</summary>
    [JsonIgnore]
    public Brush AvatarBrush { get; set; } = Brushes.Gray;

    /// <summary>Collapsed once there is a picture to show instead.</summary>
    [JsonIgnore]
    public Visibility InitialVisibility { get; set; }

    /// <summary>First letter for the round photo placeholder - "?" when there is no name to show.</summary>
    [JsonIgnore]
    public string Initial
    {
        get
        {
            // Falls back to Username when DisplayName is empty: "" and "zed" give "Z". It shows
            // "?" only when both are empty.
            var name = string.IsNullOrEmpty(DisplayName) ? Username : DisplayName;
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }
    }
}
