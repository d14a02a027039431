using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>The view half of <see cref="ChatMessage"/>: what its row in a channel shows. Never sent.</summary>
public partial class ChatMessage
{
    private bool _canEdit;
    private bool _canDelete;
    private bool _hasBar;
    private bool _isEditing;
    private string _editDraft = "";
    private bool _mentionsMe;
    private ImageSource? _picturePreview;
    private string _pictureStatus = "";
    private string? _levelText;
    private Brush _levelBrush = Brushes.Transparent;
    private Brush _levelForeground = Brushes.White;
    private string? _levelTip;

    /// <summary>
    /// AvatarBrush, InitialVisibility and PictureLoading are plain properties and raise no change
    /// notice, unlike those built on Set.
    /// </summary>
    [JsonIgnore] public Brush AvatarBrush { get; set; } = Brushes.Gray;
    [JsonIgnore] public Visibility InitialVisibility { get; set; }
    /// <summary>First letter for the round photo placeholder - "?" when there is no name to show.</summary>
    [JsonIgnore] public string Initial => string.IsNullOrEmpty(User) ? "?" : User.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// Converts to the local clock and formats with the current culture, for example "Mar 5, 3:07
    /// PM".
    /// </summary>
    [JsonIgnore] public string TimeText => Time.ToLocalTime().ToString("MMM d, h:mm tt");

    [JsonIgnore] public bool CanEdit { get => _canEdit; set => Set(ref _canEdit, value); }
    [JsonIgnore] public bool CanDelete { get => _canDelete; set => Set(ref _canDelete, value); }
    /// <summary>The action bar shows on hover.</summary>
    [JsonIgnore] public bool HasBar { get => _hasBar; set => Set(ref _hasBar, value); }
    [JsonIgnore] public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    [JsonIgnore] public string EditDraft { get => _editDraft; set => Set(ref _editDraft, value); }
    [JsonIgnore] public bool MentionsMe { get => _mentionsMe; set => Set(ref _mentionsMe, value); }
    /// <summary>The reply quote, the forwarded mark and the reaction pills.</summary>
    [JsonIgnore] public MessageExtras Extras { get; } = new();

    [JsonIgnore] public bool PictureLoading { get; set; }
    [JsonIgnore] public ImageSource? PicturePreview { get => _picturePreview; set => Set(ref _picturePreview, value); }
    [JsonIgnore] public string PictureStatus { get => _pictureStatus; set => Set(ref _pictureStatus, value); }

    /// <summary>The level half of the name tag; null for none.</summary>
    [JsonIgnore] public string? LevelText { get => _levelText; private set => Set(ref _levelText, value); }
    [JsonIgnore] public Brush LevelBrush { get => _levelBrush; private set => Set(ref _levelBrush, value); }
    [JsonIgnore] public Brush LevelForeground { get => _levelForeground; private set => Set(ref _levelForeground, value); }
    [JsonIgnore] public string? LevelTip { get => _levelTip; private set => Set(ref _levelTip, value); }

    /// <summary>
    /// All four parts change together, each raising its own notice. Pass a null text to show no
    /// level.
    /// </summary>
    public void SetLevel(string? text, Brush back, Brush fore, string? tip)
    {
        LevelText = text;
        LevelBrush = back;
        LevelForeground = fore;
        LevelTip = tip;
    }
}
