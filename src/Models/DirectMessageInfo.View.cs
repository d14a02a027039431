using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>The view half of <see cref="DirectMessageInfo"/>: what its row in a conversation shows. Never sent.</summary>
public partial class DirectMessageInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isEditing;
    private string _editDraft = "";
    private ImageSource? _picturePreview;
    private string _pictureStatus = "";
    private string _fileStatus = "";
    private string? _fileSavedPath;
    private bool _fileBusy;

    /// <summary>
    /// Every view member is JsonIgnore. The same object is both the wire payload and the row, so
    /// none of these are sent or read from a line.
    /// </summary>
    [JsonIgnore] public bool IsMine { get; set; }
    [JsonIgnore] public Brush NameBrush { get; set; } = Brushes.CornflowerBlue;
    [JsonIgnore] public Brush AvatarBrush { get; set; } = Brushes.Gray;
    [JsonIgnore] public Visibility InitialVisibility { get; set; }
    /// <summary>First letter for the round photo placeholder - "?" when there is no name to show.</summary>
    [JsonIgnore] public string Initial => string.IsNullOrEmpty(FromDisplayName) ? "?" : FromDisplayName.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// Converts the UTC send time to local, e.g. "Mar 5, 3:07 PM". The month name and AM/PM follow
    /// the current culture, and the text does not update by itself.
    /// </summary>
    [JsonIgnore] public string TimeText => SentAtUtc.ToLocalTime().ToString("MMM d, h:mm tt");
    /// <summary>Your own messages can be edited and deleted.</summary>
    [JsonIgnore] public bool CanChange => IsMine;

    [JsonIgnore] public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    [JsonIgnore] public string EditDraft { get => _editDraft; set => Set(ref _editDraft, value); }
    /// <summary>The reply quote, the forwarded mark and the reaction pills.</summary>
    [JsonIgnore] public MessageExtras Extras { get; } = new();

    /// <summary>
    /// This is a plain property, unlike the preview and status below it, so setting it raises no
    /// change notice.
    /// </summary>
    [JsonIgnore] public bool PictureLoading { get; set; }
    [JsonIgnore] public ImageSource? PicturePreview { get => _picturePreview; set => Set(ref _picturePreview, value); }
    [JsonIgnore] public string PictureStatus { get => _pictureStatus; set => Set(ref _pictureStatus, value); }

    /// <summary>
    /// Empty when there is no file. It is worked out on each read and does not notify.
    /// </summary>
    [JsonIgnore] public string FileSizeText => File is null ? "" : DmFileInfo.DescribeSize(File.Size);
    /// <summary>Where a download of the file stands.</summary>
    [JsonIgnore] public string FileStatus { get => _fileStatus; set => Set(ref _fileStatus, value); }
    /// <summary>Where it was saved; null until it has been.</summary>
    [JsonIgnore] public string? FileSavedPath { get => _fileSavedPath; set => Set(ref _fileSavedPath, value); }
    [JsonIgnore] public bool FileBusy { get => _fileBusy; set => Set(ref _fileBusy, value); }

    /// <summary>
    /// Notifies only on a real change. The property name comes from the calling setter.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
