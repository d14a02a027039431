using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>One row of the members list, built from the server's roster.</summary>
public class MemberRowView : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The member key the server knows them by.</summary>
    public string Key { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>Their account's username; empty for someone without one.</summary>
    public string Account { get; set; } = "";
    /// <summary>The name shown: their display name when they set one.</summary>
    public string DisplayText { get; set; } = "";
    public string RoleId { get; set; } = "";
    public bool IsYou { get; set; }
    /// <summary>Their role's name, as the server's roles call it.</summary>
    public string RoleName { get; set; } = "";
    /// <summary>
    /// These plain properties raise no change notice, so set them before the row is shown.
    /// </summary>
    public Brush NameBrush { get; set; } = Brushes.White;
    public Brush AvatarBrush { get; set; } = Brushes.Gray;
    public System.Windows.Visibility InitialVisibility { get; set; }
    /// <summary>First letter for the round photo placeholder - "?" when there is no name to show.</summary>
    public string Initial => string.IsNullOrEmpty(DisplayText) ? "?" : DisplayText.Substring(0, 1).ToUpperInvariant();

    /// <summary>
    /// The mail mark and the level tag notify, so they can change on a row already shown.
    /// </summary>
    private bool _hasMail;
    /// <summary>They sent a direct message not read yet: the mail mark shows.</summary>
    public bool HasMail { get => _hasMail; set => Set(ref _hasMail, value); }

    private string? _levelText;
    private Brush _levelBrush = Brushes.Transparent;
    private Brush _levelForeground = Brushes.White;
    private string? _levelTip;
    /// <summary>The level half of the name tag; null for none.</summary>
    public string? LevelText { get => _levelText; set => Set(ref _levelText, value); }
    public Brush LevelBrush { get => _levelBrush; set => Set(ref _levelBrush, value); }
    public Brush LevelForeground { get => _levelForeground; set => Set(ref _levelForeground, value); }
    public string? LevelTip { get => _levelTip; set => Set(ref _levelTip, value); }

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

/// <summary>One server on the rail, built from a <see cref="RecentServerEntry"/>.</summary>
public class RecentServerView : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string ServerId { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Name { get; set; } = "";
    /// <summary>First letter, shown while there is no icon.</summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();
    public ImageSource? IconSource { get; set; }
    /// <summary>This account owns it: it can be deleted, not left.</summary>
    public bool IsOwner { get; set; }

    /// <summary>
    /// Only these three notify, because they change while the rail is shown.
    /// </summary>
    private bool _isCurrent;
    private int _inVoice;
    private bool _hasUnread;
    /// <summary>The server this window is connected to.</summary>
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
    /// <summary>How many are in its voice channels.</summary>
    public int InVoice { get => _inVoice; set => Set(ref _inVoice, value); }
    /// <summary>Something new in its text channels.</summary>
    public bool HasUnread { get => _hasUnread; set => Set(ref _hasUnread, value); }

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
