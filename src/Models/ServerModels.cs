namespace Mivovo.Models;

/// <summary>One member of the server: who they are, their role and whether they are online.</summary>
public class UserRoleInfo
{
    public string Username { get; set; } = "";
    /// <summary>
    /// The default role name is "Member", while RoleId stays empty until it is set.
    /// </summary>
    public string Role { get; set; } = "Member";
    public string RoleId { get; set; } = "";
    public bool Online { get; set; }
    /// <summary>
    /// May be null. StatusLook.Normal then falls back to Online or Offline from the Online flag.
    /// </summary>
    public string? Status { get; set; }
    public string Key { get; set; } = "";
    public string Account { get; set; } = "";
}

/// <summary>One person in a voice channel: who they are, and whether they are streaming.</summary>
public class VoiceParticipant
{
    public string User { get; set; } = "";
    public string Color { get; set; } = "#5865F2";
    public bool Streaming { get; set; }
    public string Key { get; set; } = "";
}

/// <summary>The protocol version this client speaks.</summary>
public static class MivovoProtocol
{
    /// <summary>
    /// A C# const is copied into every assembly that reads it, so changing it means rebuilding
    /// those assemblies too.
    /// </summary>
    public const int Version = 10;
}
