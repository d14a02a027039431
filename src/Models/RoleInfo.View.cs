using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>The view half of <see cref="RoleInfo"/>. Never sent.</summary>
public partial class RoleInfo
{
    /// <summary>
    /// Builds a new brush on every read, grey when Color cannot be read.
    /// </summary>
    [JsonIgnore] public Brush ColorBrush => RoleLook.Brush(Color);
}
