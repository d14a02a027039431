using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mivovo.Models;

/// <summary>
/// One line of the wire protocol, in both directions: a chat line, a request,
/// or a reply whose payload travels as JSON in <see cref="Text"/>. It is also
/// the row shown in a channel; the view half is in ChatMessage.View.cs.
/// </summary>
public partial class ChatMessage : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // An edit or a name colour changes these on a message already shown, so they say so.
    private string _text = "";
    private string _color = "";
    private DateTime? _editedAt;

    /// <summary>
    /// Only Text, Color and EditedAt announce changes. Setting any other property on a message
    /// already shown does not reach the view.
    /// </summary>
    public string Type { get; set; } = "";
    public string Channel { get; set; } = "";
    public string User { get; set; } = "";
    public string Text { get => _text; set => Set(ref _text, value); }
    public string Color { get => _color; set => Set(ref _color, value); }
    /// <summary>
    /// The default is the moment the object is built. A message read from a line keeps it only when
    /// that line carries no time.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.UtcNow; // a server that stamps no time (the embedded one) passes on the sender's
    /// <summary>Who or what a request is aimed at: a member key, an event id, "voice-only".</summary>
    public string? Target { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>The session token an account request carries.</summary>
    public string? Token { get; set; }
    /// <summary>Sent: the seq of the message this one answers.</summary>
    public long? ReplyToSeq { get; set; }

    /// <summary>The server's running number of this message in its channel.</summary>
    public long Seq { get; set; }
    /// <summary>The sender's member key.</summary>
    public string From { get; set; } = "";
    /// <summary>The member keys this message mentions.</summary>
    public List<string>? Mentions { get; set; }
    public List<ReactionPayload>? Reactions { get; set; }
    public PictureInfo? Image { get; set; }
    public DateTime? EditedAt { get => _editedAt; set => Set(ref _editedAt, value); }
    /// <summary>Received: the seq of the message this one answers.</summary>
    public long? ReplyTo { get; set; }

    /// <summary>
    /// Raises PropertyChanged only when the value really differs, so setting the same text or
    /// colour again redraws nothing. The name comes from CallerMemberName, so call this only from
    /// the property's own setter.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>One emoji on a channel message and the member keys that reacted with it.</summary>
public class ReactionPayload
{
    public string Emoji { get; set; } = "";
    public List<string> Keys { get; set; } = new();
}

/// <summary>Someone changed the text of a channel message (<c>message_edited</c>).</summary>
public class MessageEditedPayload
{
    public long Seq { get; set; }
    public string Text { get; set; } = "";
    public DateTime? EditedAt { get; set; }
    public List<string>? Mentions { get; set; }
}

/// <summary>A channel message's new reaction list (<c>message_reactions</c>).</summary>
public class MessageReactionsPayload
{
    public long Seq { get; set; }
    public List<ReactionPayload>? Reactions { get; set; }
}

/// <summary>A picture kept by the server: its id, size and kind.</summary>
public class PictureInfo
{
    public string Id { get; set; } = "";
    public int W { get; set; }
    public int H { get; set; }
    public long Bytes { get; set; }
    /// <summary>"png", "jpeg", "gif"...</summary>
    public string Kind { get; set; } = "";
}

/// <summary>The bytes of one picture, preview or full (<c>image_data</c>, <c>dm_image</c>).</summary>
public class PictureReplyPayload
{
    public string Id { get; set; } = "";
    /// <summary>Base64.</summary>
    public string? Data { get; set; }
    /// <summary>The server no longer has the picture at this size.</summary>
    public bool Missing { get; set; }
}
