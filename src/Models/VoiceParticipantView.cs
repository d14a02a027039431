using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Mivovo.Models;

/// <summary>
/// One row in the voice participant list, built from the server's data for display.
/// </summary>
public class VoiceParticipantView : INotifyPropertyChanged
{
    /// <summary>
    /// Only SpeakingRingVisibility and IsWatching raise this event. Changing any other property
    /// after binding leaves the row unchanged on screen.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = "";
    public Brush AvatarBrush { get; set; } = Brushes.Gray;
    public Brush NameBrush { get; set; } = Brushes.White;
    public string Key { get; set; } = "";
    public string StatusText { get; set; } = "";

    /// <summary>First letter for the round photo placeholder - "?" when there is no name to show.</summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();

    /// <summary>
    /// The ring shown around the avatar while that person is speaking.
    /// </summary>
    public Visibility SpeakingRingVisibility
    {
        get => _speakingRingVisibility;
        set
        {
            // Returning early on an equal value means repeated speaking updates with no change
            // raise no event.
            if (_speakingRingVisibility == value) return;
            _speakingRingVisibility = value;
            PropertyChanged?.Invoke(this, new(nameof(SpeakingRingVisibility)));
        }
    }
    /// <summary>
    /// Starts collapsed, so nobody shows as speaking until it is set.
    /// </summary>
    private Visibility _speakingRingVisibility = Visibility.Collapsed;
    public Visibility InitialVisibility { get; set; }
    public bool Streaming { get; set; }
    public bool CanWatch { get; set; }
    /// <summary>
    /// Derived properties raise no event of their own, so setting Streaming or CanWatch later does
    /// not refresh them.
    /// </summary>
    public Visibility LiveVisibility => Streaming ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WatchVisibility => CanWatch ? Visibility.Visible : Visibility.Collapsed;

    public bool IsYou { get; set; }

    public string ListenText { get; set; } = "";
    /// <summary>
    /// ListenText must not be null, or reading Length throws. It defaults to "".
    /// </summary>
    public Visibility ListenTextVisibility => ListenText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // This computer muted that person.
    public bool MutedForYou { get; set; }
    public Visibility MutedForYouVisibility => MutedForYou ? Visibility.Visible : Visibility.Collapsed;

    private bool _isWatching;
    /// <summary>This person's stream is being watched - the Watch button flips to Stop.</summary>
    public bool IsWatching
    {
        get => _isWatching;
        set { if (_isWatching != value) { _isWatching = value; PropertyChanged?.Invoke(this, new(nameof(IsWatching))); } }
    }
}
