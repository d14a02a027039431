using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow
{
    private void SettingsChangeTopBanner_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Choose a top banner image",
            Filter = ImageFileFilter
        };

        if (dialog.ShowDialog() != true) return;
        ServerSettingsOverlay.Visibility = Visibility.Collapsed;
        _cropReturnToServerSettings = true;
        ShowCropOverlay(dialog.FileName, CropTarget.TopBanner);
    }

    private async void SettingsDeleteServer_Click(object sender, RoutedEventArgs e)
    {
        if (_currentHost == null) return;

        RecentServerEntry? entry = CurrentServerEntry();
        if (entry is { ServerId.Length: > 0 })
        {
            await LeaveHostedServerAsync(entry, wantedDelete: true);
            return;
        }

        var result = MessageBox.Show(
            $"Remove '{_settings.ServerName}' from your server list?\n\n" +
            "This only removes it from your own view - it won't affect the actual server or anyone else connected to it.",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        _chatClient.Disconnect();

        _settings.RecentServers = _settings.RecentServers
            .Where(r => !string.Equals(r.Host, _currentHost, StringComparison.OrdinalIgnoreCase)
                        || r.Port != _currentPort)
            .ToList();
        SaveSettings();

        RefreshRecentServersList();
        ServerSettingsOverlay.Visibility = Visibility.Collapsed;
        ShowOnlyView(UserHomeView);
    }

    private void SettingsResize_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var panel = AccountSettingsPanel;
        double maxW = Math.Max(SettingsMinWidth, AccountSettingsOverlay.ActualWidth - 48);
        double maxH = Math.Max(SettingsMinHeight, AccountSettingsOverlay.ActualHeight - 48);

        panel.MaxHeight = double.PositiveInfinity;
        double startHeight = double.IsNaN(panel.Height) ? panel.ActualHeight : panel.Height;
        // Grows on the side(s) being dragged toward, keeping the panel centered.
        panel.Width = Math.Clamp(panel.ActualWidth + 2 * e.HorizontalChange, SettingsMinWidth, maxW);
        panel.Height = Math.Clamp(startHeight + 2 * e.VerticalChange, SettingsMinHeight, maxH);
    }

    private void InitializeSoundboard()
    {
        _chatClient.SoundboardReceived += OnSoundboardReceived;
        _chatClient.SoundboardClipReceived += OnSoundboardClipReceived;
        _chatClient.SoundboardPlayed += OnSoundboardPlayed;
        _chatClient.SoundboardResultReceived += OnSoundboardResult;

        SoundboardVolumeSlider.Value = Math.Clamp(_settings.SoundboardVolume, 0, 100);
        SoundboardVolumeText.Text = $"{(int)SoundboardVolumeSlider.Value}%";
        _ = Task.Run(_soundboardStore.Trim);

        RefreshSoundboardTile();
    }

    private bool ServerHasSoundboard =>
        (_serverFeatures?.Soundboard ?? false) && _chatClient.IsConnected;

    private bool CanPlaySounds =>
        ServerHasSoundboard && _currentVoiceChannel != null && Can("UseSoundboard") && Can("Speak");

    private bool CanManageSounds =>
        ServerHasSoundboard && Can("ManageSoundboard");

    private void ForgetSoundboard()
    {
        _soundboard = null;
        _soundsWaiting.Clear();
        _soundsAskedFor.Clear();
        SoundboardPopup.IsOpen = false;
        RefreshSoundboardTile();
    }

    private void RefreshSoundboardTile()
    {
        bool enabled = _currentVoiceChannel != null && _chatClient.IsConnected && !VoiceIsAway;
        SoundboardTile.IsEnabled = enabled;
        SoundboardTile.ToolTip = VoiceIsAway ? $"Soundboard - go back to {_voiceAwayName} to use it"
            : !enabled ? "Soundboard - join a voice channel to use it"
            : "Soundboard";
        if (!enabled) SoundboardPopup.IsOpen = false;
    }

    private void OnSoundboardReceived(SoundboardPayload board, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;
            _soundboard = board;

            string serverId = CurrentServerId();
            if (serverId.Length > 0) _soundboardStore.SaveBoard(_userId, serverId, _settings.ServerName, board.Sounds);

            foreach (SoundboardSoundPayload sound in board.Sounds) FetchSoundIfMissing(sound.Id);

            if (SoundboardPopup.IsOpen) FillSoundboardPopup();
            if (ServerSettingsPageSoundboard.Visibility == Visibility.Visible) FillSoundboardPage();
        });
    }

    /// <summary>
    /// Asks for a sound's audio. Once a clip arrives the sound is playable - and if a play
    /// is waiting on it, that play happens straight away.
    /// </summary>
    private void FetchSoundIfMissing(string id)
    {
        if (!SoundboardStore.IsValidId(id) || _soundboardStore.HasClip(id)) return;
        if (!_soundsAskedFor.Add(id)) return;
        _chatClient.GetSoundAsync(id);
    }

    private void OnSoundboardClipReceived(SoundboardClipPayload reply, int generation)
    {
        byte[]? clip = null;
        try { if (reply.Data != null) clip = Convert.FromBase64String(reply.Data); }
        catch { clip = null; }

        // Checked off the UI thread: validity is a hash of the bytes and the store
        // decodes the clip, neither of which belongs holding up the window.
        if (clip != null && SoundboardStore.IsValidId(reply.Id) && IdOfClip(clip) == reply.Id
            && SoundClip.Read(clip) != null)
        {
            _soundboardStore.PutClip(reply.Id, clip);
        }
        else clip = null;

        Dispatcher.BeginInvoke(() =>
        {
            _soundsAskedFor.Remove(reply.Id);
            if (!_soundsWaiting.Remove(reply.Id, out var waited)) return;
            if (clip == null || generation != _chatClient.CurrentGeneration) return;

            // Recent enough to still be worth making noise about.
            if (DateTime.UtcNow - waited.heardAt < TimeSpan.FromSeconds(3)) HearSound(waited.played);
        });
    }

    private void OnSoundboardPlayed(SoundboardPlayedPayload played, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration || _currentVoiceChannel == null) return;
            if (!SoundboardStore.IsValidId(played.Id)) return;

            if (_soundboardStore.HasClip(played.Id)) HearSound(played);
            else
            {
                _soundsWaiting[played.Id] = (played, DateTime.UtcNow);
                _soundsAskedFor.Remove(played.Id);
                FetchSoundIfMissing(played.Id);
            }
        });
    }

    private void HearSound(SoundboardPlayedPayload played)
    {
        if (_deafened) return;
        PlaySoundHere(played.Id, played.Volume);
    }

    /// <summary>
    /// Plays a clip you already have, through your own output device.
    /// </summary>
    private void PlaySoundHere(string id, int soundVolume)
    {
        short[]? audio = _soundboardStore.GetSound(id);
        if (audio == null) return;

        float volume = Math.Clamp(soundVolume, 0, 100) / 100f
            * (Math.Clamp(_settings.SoundboardVolume, 0, 100) / 100f);
        SoundboardPlayer.Play(audio, volume, _audioClient.OutputDeviceNumber);
    }

    private void OnSoundboardResult(SoundboardResultPayload result, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;

            // Whichever part of the window is open is the one waiting for this.
            if (ServerSettingsOverlay.Visibility == Visibility.Visible && ServerSettingsPageSoundboard.Visibility == Visibility.Visible)
            {
                ShowSoundboardStatus(result.Message, error: !result.Ok);
                SoundSaveButton.IsEnabled = true;
                if (result.Ok) ResetSoundEditor(keepStatus: true);
            }
            else if (SoundboardPopup.IsOpen && !result.Ok)
            {
                SoundboardNoticeText.Text = result.Message;
                SoundboardNoticeText.Visibility = Visibility.Visible;
            }
        });
    }

    private static string IdOfClip(byte[] clip) =>
        Convert.ToHexString(SHA256.HashData(clip))[..32].ToLowerInvariant();

    private void SoundboardPopup_Closed(object? sender, EventArgs e) => _soundboardClosedUtc = DateTime.UtcNow;

    private void Soundboard_Click(object sender, RoutedEventArgs e)
    {
        // The click that closed the popup already reached us (the popup isn't modal) and
        // would simply open it again - so a click that follows closely enough is taken as
        // "close it", which is what the button still looks like it means.
        bool closedJustNow = DateTime.UtcNow - _soundboardClosedUtc < TimeSpan.FromMilliseconds(300);
        if (SoundboardPopup.IsOpen || closedJustNow)
        {
            SoundboardPopup.IsOpen = false;
            return;
        }
        FillSoundboardPopup();
        SoundboardPopup.IsOpen = true;
    }

    private void FillSoundboardPopup()
    {
        SoundboardSections.Children.Clear();

        SoundboardManageButton.Visibility = CanManageSounds ? Visibility.Visible : Visibility.Collapsed;

        string? notice = null;
        if (!ServerHasSoundboard) notice = "This server doesn't have a soundboard yet.";
        else if (!Can("UseSoundboard") || !Can("Speak")) notice = "Your role can't play sounds here - you'll still hear everyone else's.";
        SoundboardNoticeText.Text = notice ?? "";
        SoundboardNoticeText.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;

        bool canPlay = CanPlaySounds;
        string serverId = CurrentServerId();

        // Your own server's sounds first, then every other one you've been shown.
        if (ServerHasSoundboard)
        {
            var own = _soundboard?.Sounds ?? [];
            AddSoundboardSection(_settings.ServerName, own, outside: false, canPlay,
                CanManageSounds ? "No sounds yet - add some with Manage sounds." : "No sounds yet.");
        }

        // The sections shown are the servers you're in right now.
        var currentServers = _serverRail.Select(r => r.ServerId).Where(id => id.Length > 0).ToHashSet();

        foreach (var (_, board) in _soundboardStore.BoardsOf(_userId)
                     .Where(kv => kv.Key != serverId && currentServers.Contains(kv.Key) && kv.Value.Sounds.Count > 0)
                     .OrderBy(kv => kv.Value.ServerName, StringComparer.CurrentCultureIgnoreCase))
        {
            AddSoundboardSection(board.ServerName, board.Sounds, outside: true, canPlay, "");
        }
    }

    private void AddSoundboardSection(string title, List<SoundboardSoundPayload> sounds, bool outside, bool canPlay, string emptyText)
    {
        var header = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(141, 148, 163)),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, SoundboardSections.Children.Count == 0 ? 0 : 8, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        EmojiText.SetLabel(header, (string.IsNullOrWhiteSpace(title) ? "This server" : title).ToUpperInvariant());
        SoundboardSections.Children.Add(header);

        if (sounds.Count == 0)
        {
            SoundboardSections.Children.Add(new TextBlock
            {
                Text = emptyText,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                FontSize = 12,
                Margin = new Thickness(2, 0, 0, 4)
            });
            return;
        }

        var row = new WrapPanel();
        foreach (var sound in sounds)
        {
            bool hasClip = _soundboardStore.HasClip(sound.Id);
            // Only this server's sounds are fetched from here; other servers' clips
            // are played only if already downloaded.
            if (!outside) FetchSoundIfMissing(sound.Id);

            var button = SoundButton(sound);
            button.IsEnabled = canPlay && (hasClip || !outside);
            button.ToolTip = outside && !hasClip
                ? "Not downloaded yet - it will be after your next visit to that server"
                : $"{sound.Name}  ·  {sound.Seconds:0.#} s";
            ToolTipService.SetShowOnDisabled(button, true);

            var thisSound = sound;
            button.Click += (_, _) => PlaySoundToChannel(thisSound, outside);
            row.Children.Add(button);
        }
        SoundboardSections.Children.Add(row);
    }

    private static Button SoundButton(SoundboardSoundPayload sound)
    {
        var emoji = new TextBlock
        {
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        EmojiText.SetLabel(emoji, string.IsNullOrEmpty(sound.Emoji) ? "🔊" : sound.Emoji);

        var name = new TextBlock
        {
            Text = sound.Name,
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(emoji, Dock.Left);
        content.Children.Add(emoji);
        content.Children.Add(name);

        return new Button
        {
            Content = content,
            Width = 112,
            Height = 40,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Color.FromRgb(38, 43, 54))
        };
    }

    private void PlaySoundToChannel(SoundboardSoundPayload sound, bool outside)
    {
        if (!CanPlaySounds) return;

        SoundboardNoticeText.Visibility = Visibility.Collapsed;
        if (!outside)
        {
            _chatClient.PlaySoundAsync(sound.Id);
            return;
        }

        byte[]? clip = _soundboardStore.GetClip(sound.Id);
        if (clip != null) _chatClient.PlayOutsideSoundAsync(sound, clip);
    }

    private void SoundboardVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SoundboardVolumeText == null) return;
        int level = (int)Math.Round(SoundboardVolumeSlider.Value);
        SoundboardVolumeText.Text = $"{level}%";
        if (_settings.SoundboardVolume == level) return;

        _settings.SoundboardVolume = level;
        SaveSettings();
    }

    private void SoundboardManage_Click(object sender, RoutedEventArgs e)
    {
        SoundboardPopup.IsOpen = false;
        OpenServerSettings_Click(sender, e);
        if (ServerSettingsTabSoundboard.Visibility == Visibility.Visible) OpenSoundboardSettings();
    }

    private void RefreshSoundboardSettingsTab()
    {
        ServerSettingsTabSoundboard.Visibility = CanManageSounds ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SoundboardSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        OpenSoundboardSettings();
    }

    private void OpenSoundboardSettings()
    {
        SelectServerSettingsTab(ServerSettingsTabSoundboard);
        ResetSoundEditor();
        FillSoundboardPage();
    }

    private void FillSoundboardPage()
    {
        SoundRows.Children.Clear();
        var sounds = _soundboard?.Sounds ?? [];
        var most = _soundboard?.Most ?? HostedMostSounds;
        SoundboardCountText.Text = $"SOUNDS — {sounds.Count} OF {most}";
        SoundboardEmptyText.Visibility = sounds.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var faint = new SolidColorBrush(Color.FromRgb(141, 148, 163));
        foreach (var sound in sounds)
        {
            FetchSoundIfMissing(sound.Id); // the preview button needs the audio
            var thisSound = sound;

            var emoji = new TextBlock { FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Width = 30 };
            EmojiText.SetLabel(emoji, string.IsNullOrEmpty(sound.Emoji) ? "🔊" : sound.Emoji);

            var name = new TextBlock
            {
                Text = sound.Name,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var detail = new TextBlock
            {
                Text = $"{sound.Seconds:0.#} s  ·  volume {sound.Volume}%",
                Foreground = faint,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };

            var listen = new Button { Content = "▶", ToolTip = "Preview - only you hear it", Padding = new Thickness(10, 3, 10, 3) };
            listen.Click += (_, _) => PlaySoundHere(thisSound.Id, thisSound.Volume);

            var edit = new Button { Content = "Edit", Margin = new Thickness(6, 0, 0, 0) };
            edit.Click += (_, _) => StartEditingSound(thisSound);

            var remove = new Button { Content = "Remove", Margin = new Thickness(6, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(224, 108, 117)) };
            remove.Click += (_, _) =>
            {
                if (MessageBox.Show($"Remove \"{thisSound.Name}\" from the soundboard?", "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _chatClient.DeleteSoundAsync(thisSound.Id);
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(listen);
            buttons.Children.Add(edit);
            buttons.Children.Add(remove);

            var info = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(emoji, Dock.Left);
            DockPanel.SetDock(buttons, Dock.Right);
            DockPanel.SetDock(detail, Dock.Right);
            info.Children.Add(emoji);
            info.Children.Add(buttons);
            info.Children.Add(detail);
            info.Children.Add(name);

            SoundRows.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(34, 39, 51)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = info
            });
        }
    }

    private void ResetSoundEditor(bool keepStatus = false)
    {
        _editingSoundId = null;
        _chosenSoundClip = null;
        _chosenSoundEmoji = null;

        SoundEditTitle.Text = "ADD A SOUND";
        SoundFilePanel.Visibility = Visibility.Visible;
        SoundFileText.Text = "No file chosen";
        SoundNameBox.Text = "";
        SoundVolumeSlider.Value = 100;
        SoundSaveButton.Content = "Add sound";
        SoundSaveButton.IsEnabled = true;
        SoundCancelButton.Visibility = Visibility.Collapsed;
        ShowSoundEmoji();
        if (!keepStatus) SoundboardStatusText.Text = "";
    }

    private void StartEditingSound(SoundboardSoundPayload sound)
    {
        _editingSoundId = sound.Id;
        _chosenSoundClip = null;
        _chosenSoundEmoji = sound.Emoji;

        SoundEditTitle.Text = "CHANGE A SOUND";
        SoundFilePanel.Visibility = Visibility.Collapsed;
        SoundNameBox.Text = sound.Name;
        SoundVolumeSlider.Value = Math.Clamp(sound.Volume, 0, 100);
        SoundSaveButton.Content = "Save";
        SoundCancelButton.Visibility = Visibility.Visible;
        SoundboardStatusText.Text = "";
        ShowSoundEmoji();
        SoundNameBox.Focus();
    }

    private void SoundCancel_Click(object sender, RoutedEventArgs e) => ResetSoundEditor();
}
