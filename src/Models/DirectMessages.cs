using System;
using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>
/// One private message, as the account service sends it. It is also the row
/// shown in a conversation; the view half is in DirectMessageInfo.View.cs.
/// </summary>
public partial class DirectMessageInfo
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string FromUsername { get; set; } = "";
    public string FromDisplayName { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime SentAtUtc { get; set; }
    public DateTime? EditedAtUtc { get; set; }
    public PictureInfo? Image { get; set; }
    public DmFileInfo? File { get; set; }
    public DmReplyPayload? ReplyTo { get; set; }
    /// <summary>Where a forwarded message came from, worded; null when it wasn't forwarded.</summary>
    public string? Forwarded { get; set; }
    public List<DmReactionPayload>? Reactions { get; set; }
}

/// <summary>The message a direct message answers, quoted above it.</summary>
public class DmReplyPayload
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string Author { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>The quoted message carried a picture.</summary>
    public bool Picture { get; set; }
}

/// <summary>One emoji on a direct message and the user ids that reacted with it.</summary>
public class DmReactionPayload
{
    public string Emoji { get; set; } = "";
    public List<string> UserIds { get; set; } = new();
}

/// <summary>A file attached to a direct message.</summary>
public class DmFileInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>The service no longer keeps the file.</summary>
    public bool Removed { get; set; }

    /// <summary>
    /// The comparison ignores case, so ".EXE" matches. Each entry keeps its leading dot because
    /// Path.GetExtension returns it with the dot.
    /// </summary>
    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs", ".js", ".jar", ".lnk", ".reg", ".pif", ".hta", ".dll"
    };

    /// <summary>"12 KB", "3.4 MB": worded as the chat's pictures are.</summary>
    public static string DescribeSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / (1024.0 * 1024.0):0.0} MB";

    /// <summary>Files that run something when opened.</summary>
    public static bool IsRisky(string name) => RiskyExtensions.Contains(System.IO.Path.GetExtension(name ?? "").Trim());
}

/// <summary>One conversation's messages and the service's limits (<c>dm_messages</c>).</summary>
public class DmMessagesPayload
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string WithUserId { get; set; } = "";
    public string WithUsername { get; set; } = "";
    public string WithDisplayName { get; set; } = "";
    public string? WithNameColor { get; set; }
    public string? WithAvatarBase64 { get; set; }
    public bool YouBlocked { get; set; }
    public List<DirectMessageInfo> Messages { get; set; } = new();
    public bool Pictures { get; set; }
    public int MaxPictureBytes { get; set; }
    public int MaxPreviewBytes { get; set; }
    public bool Files { get; set; }
    public long MaxFileBytes { get; set; }
    public int FileChunkBytes { get; set; }
}

/// <summary>One row of the direct-messages list; the view half is in DmConversationInfo.View.cs.</summary>
public partial class DmConversationInfo
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarBase64 { get; set; }
    public DateTime LastMessageAtUtc { get; set; }
    public bool LastMessageFromMe { get; set; }
    public bool HasUnread { get; set; }
}

/// <summary>The list of conversations (<c>dm_conversations</c>).</summary>
public class DmConversationsPayload
{
    public bool Success { get; set; }
    public List<DmConversationInfo> Conversations { get; set; } = new();
}

/// <summary>Where a file upload stands (<c>dm_file_upload</c>).</summary>
public class DmFileUploadPayload
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string UploadId { get; set; } = "";
    /// <summary>How many bytes each chunk may carry.</summary>
    public int ChunkBytes { get; set; }
}

/// <summary>One chunk of an attached file (<c>dm_file_data</c>).</summary>
public class DmFileDataPayload
{
    public bool Missing { get; set; }
    /// <summary>Base64.</summary>
    public string? Data { get; set; }
    /// <summary>The whole file's size.</summary>
    public long Size { get; set; }
}

/// <summary>Where a message can be forwarded (<c>forward_targets</c>).</summary>
public class ForwardTargetsPayload
{
    public List<ForwardTargetServer> Servers { get; set; } = new();
}

/// <summary>One server and the channels in it we may post in.</summary>
public class ForwardTargetServer
{
    public string ServerId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Channels { get; set; } = new();
}
