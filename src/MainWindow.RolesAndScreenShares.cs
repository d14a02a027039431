using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Microsoft.Win32;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow : Window
{
    // ---------- roles you can give ----------

    private void RefreshRoleButtons()
    {
        List<RoleInfo> roles = CurrentRoles;
        int idx = roles.FindIndex(r => r.Id == _selectedRoleId);
        RoleInfo? selected = idx >= 0 ? roles[idx] : null;
        bool canEdit = selected != null && CanEditRole(selected);
        bool isDefault = selected?.Id == DefaultRoleId;
        bool isOwner   = _selectedRoleId == OwnerRoleId;

        DeleteRoleButton.IsEnabled   = canEdit && !isDefault && !isOwner;
        DeleteRoleButton.ToolTip     = isOwner
            ? "The Owner role can't be deleted or given to anyone."
            : isDefault ? "The default role can't be deleted - everyone new gets it. You can rename it." : null;
        // A role can't be moved above your own; the default role stays put.
        RoleMoveUpButton.IsEnabled   = canEdit && !isDefault
            && idx > 0 && idx - 1 > RankOf(MyRoleId);
        // Count - 2 keeps a role out of the last place. The delete prompt treats the last role as
        // the one people fall back to.
        RoleMoveDownButton.IsEnabled = canEdit && !isDefault && idx < roles.Count - 2;
        CreateRoleButton.IsEnabled   = ServerHasEditableRoles
            && _chatClient.IsConnected && Can("ManageRoles");
    }

    /// <summary>
    /// A role you may change, with Manage Roles on a server that has roles: one below your own,
    /// and the Owner role's look for the Owner.
    /// </summary>
    private bool CanEditRole(RoleInfo role) =>
        ServerHasEditableRoles && _chatClient.IsConnected && Can("ManageRoles")
        && (role.Id == OwnerRoleId ? MyRoleId == OwnerRoleId : AmAbove(role.Id));

    /// <summary>One switch per permission in the role editor, each carrying its key.</summary>
    private void BuildPermissionChecks()
    {
        foreach ((string key, string title, string detail) in RolePermissions.All)
        {
            var box = new CheckBox { Content = title, ToolTip = detail, Tag = key };
            box.Click += (_, _) => MarkRoleEdited();
            RolePermissionsPanel.Children.Add(box);
        }
    }

    /// <summary>
    /// The role list and the role open in the editor: a role just made opens, a save that landed
    /// says so, and changes not saved yet stay as they are.
    /// </summary>
    private void RefreshRolesEditor()
    {
        // Blocks MarkRoleEdited and RoleList_SelectionChanged while fields are filled in code.
        // Setting SelectedItem and the checkboxes would otherwise mark the role edited or re-enter
        // this method.
        _loadingRoleEditor = true;
        RoleList.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
        List<RoleInfo> roles = RoleList.Items.OfType<RoleInfo>().ToList();
        // The new role is found by name because its id only exists once the server sends it back.
        // Names are unique ignoring case at creation, but the match here is exact.
        if (_pendingNewRoleName != null && roles.FirstOrDefault(r => r.Name == _pendingNewRoleName) is { } made)
        {
            _pendingNewRoleName = null;
            _selectedRoleId = made.Id;
            _roleEditorDirty = false;
        }

        // Keeps the current selection. If it is gone, falls back to the first role you may edit,
        // then to the first role, and finally to null on an empty list.
        RoleInfo? role = roles.FirstOrDefault(r => r.Id == _selectedRoleId) ?? roles.FirstOrDefault(CanEditRole) ?? roles.FirstOrDefault();
        _selectedRoleId = role?.Id;
        RoleList.SelectedItem = role;
        if (_roleSavePending)
        {
            _roleSavePending = false;
            RoleEditorStatusText.Foreground = Brushes.LightGreen;
            RoleEditorStatusText.Text = "Saved.";
        }

        // Unsaved edits survive a role list update from the server; only a clean editor is
        // refilled.
        if (role != null && !_roleEditorDirty)
        {
            RoleNameTextBox.Text = role.Name;
            _roleColor = role.Color;
            _roleIconEmoji = role.IconEmoji;
            _roleIconImage = role.IconImage;
            foreach (CheckBox box in RolePermissionsPanel.Children.OfType<CheckBox>())
                box.IsChecked = role.Permissions.Contains((string)box.Tag);
            ShowRoleLook();
        }

        bool canEdit = role != null && CanEditRole(role);
        RoleNameTextBox.IsEnabled = RoleColorButton.IsEnabled = canEdit;
        foreach (CheckBox box in RolePermissionsPanel.Children.OfType<CheckBox>())
            box.IsEnabled = canEdit && role!.Id != OwnerRoleId && Can((string)box.Tag);
        _loadingRoleEditor = false;
        RefreshRoleButtons();
    }

    /// <summary>Choosing a role in the list opens it in the editor.</summary>
    private void RoleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingRoleEditor || RoleList.SelectedItem is not RoleInfo role) return;
        _selectedRoleId = role.Id;
        _roleEditorDirty = false;
        RoleEditorStatusText.Text = "";
        RefreshRolesEditor();
    }

    /// <summary>The colour and the icon the role is being given, as the editor shows them.</summary>
    private void ShowRoleLook()
    {
        RoleColorSwatch.Background = RoleLook.Brush(_roleColor);
        RoleIconPreview.Child = RoleLook.Icon(_roleIconEmoji, _roleIconImage) is { } icon
            ? new Image { Source = icon, Margin = new Thickness(4) }
            : null;
    }

    private void RoleNameTextBox_TextChanged(object sender, TextChangedEventArgs e) => MarkRoleEdited();

    private void MarkRoleEdited()
    {
        if (_loadingRoleEditor) return;
        _roleEditorDirty = true;
        RoleEditorStatusText.Text = "";
    }

    private async void CreateRole_Click(object sender, RoutedEventArgs e)
    {
        if (!_chatClient.IsConnected) return;
        if (_roleEditorDirty &&
            MessageBox.Show("You haven't saved your changes to this role. Leave them?", "MIVOVO",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _roleEditorDirty = false;

        var taken = CurrentRoles.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string name = "new role";
        // Gives "new role", then "new role 2", "new role 3" and so on, skipping names already used
        // in any letter case.
        for (int n = 2; taken.Contains(name); n++) name = $"new role {n}";

        // Remembered so the new role can be selected once it comes back.
        _pendingNewRoleName = name;
        RoleEditorStatusText.Text = "";
        await _chatClient.SaveRoleAsync(new RoleInfo
        {
            Name = name,
            Color = "#99AAB5",
            Permissions = RolePermissions.Basic.Where(Can).ToList()
        });
    }

    private async void SaveRole_Click(object sender, RoutedEventArgs e)
    {
        RoleInfo? role = EditorRoles.FirstOrDefault(r => r.Id == _selectedRoleId);
        if (role == null || !CanEditRole(role)) return;

        string name = RoleNameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            RoleEditorStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            RoleEditorStatusText.Text = "Give the role a name.";
            return;
        }

        var permissions = RolePermissionsPanel.Children.OfType<CheckBox>()
            .Where(b => b.IsChecked == true)
            .Select(b => (string)b.Tag!).ToList();

        _roleEditorDirty = false;
        _roleSavePending = true;   // so the result can be reported when it lands
        RoleEditorStatusText.Foreground = new SolidColorBrush(Color.FromRgb(155, 162, 177));
        RoleEditorStatusText.Text = "Saving...";
        await _chatClient.SaveRoleAsync(new RoleInfo
        {
            Id = role.Id,
            Name = name,
            Color = _roleColor,
            IconEmoji = _roleIconImage == null ? _roleIconEmoji : null,
            IconImage = _roleIconImage,
            Permissions = permissions
        });
    }

    private async void DeleteRole_Click(object sender, RoutedEventArgs e)
    {
        RoleInfo? role = CurrentRoles.FirstOrDefault(r => r.Id == _selectedRoleId);
        if (role == null || role.Id == DefaultRoleId || role.Id == OwnerRoleId || !CanEditRole(role)) return;

        string fallback = CurrentRoles.LastOrDefault()?.Name ?? DefaultRoleId;
        if (MessageBox.Show($"Delete the role \"{role.Name}\"?\n\nAnyone who has it becomes \"{fallback}\".",
                "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;

        _roleEditorDirty = false;
        _selectedRoleId = null;       // the list refreshes to show whatever is left
        await _chatClient.DeleteRoleAsync(role.Id);
    }

    private async void RoleMoveUp_Click(object sender, RoutedEventArgs e) => await MoveSelectedRoleAsync(-1);

    private async void RoleMoveDown_Click(object sender, RoutedEventArgs e) => await MoveSelectedRoleAsync(1);

    private async Task MoveSelectedRoleAsync(int by)
    {
        int index = CurrentRoles.FindIndex(r => r.Id == _selectedRoleId);
        if (index < 0 || _selectedRoleId == null) return;
        await _chatClient.MoveRoleAsync(_selectedRoleId, index + by);
    }

    private void RoleColor_Click(object sender, MouseButtonEventArgs e) => PickRoleColor();
    private void RoleColorButton_Click(object sender, RoutedEventArgs e) => PickRoleColor();

    private void PickRoleColor()
    {
        if (!RoleColorButton.IsEnabled) return;
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        // A colour string FromHtml can't read leaves the dialog on its default colour.
        try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(_roleColor); }
        catch { }
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Always six hex digits, for example R=255, G=0, B=16 gives "#FF0010".
        _roleColor = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        ShowRoleLook();
        MarkRoleEdited();
    }

    private void RolePickEmoji_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first means picking the same emoji again still changes the text, so TextChanged
        // fires.
        RoleIconEmojiBox.Text = "";   // make sure clicking a button really fires TextChanged
        OpenEmojiPicker(RoleIconEmojiBox, sender as UIElement);
    }

    private void RoleIconEmojiBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        string text = RoleIconEmojiBox.Text.Trim();
        if (text.Length == 0) return;   // clearing alone isn't a pick

        // Keeps the last piece the catalogue recognises. If none is recognised, the raw text is
        // used.
        string? code = EmojiCatalog.Instance.Split(text).LastOrDefault(p => p.Item2 != null).Item1;
        _roleIconEmoji = string.IsNullOrEmpty(code) ? text : code;
        // Anything over 16 characters is dropped, leaving no emoji.
        if (_roleIconEmoji.Length > 16) _roleIconEmoji = null;   // not something we understand
        _roleIconImage = null;   // an emoji replaces any uploaded picture
        ShowRoleLook();
        MarkRoleEdited();
    }

    private void RoleUploadIcon_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a picture for this role's icon",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;

        string? picture = MakeRoleIconPicture(dialog.FileName);
        if (picture == null)
        {
            RoleEditorStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            RoleEditorStatusText.Text = "That picture couldn't be opened, or it's too detailed to make small enough. Try a simpler one.";
            return;
        }
        _roleIconImage = picture;
        _roleIconEmoji = null;
        ShowRoleLook();
        MarkRoleEdited();
    }

    private void RoleClearIcon_Click(object sender, RoutedEventArgs e)
    {
        _roleIconEmoji = null;
        _roleIconImage = null;
        ShowRoleLook();
        MarkRoleEdited();
    }

    /// <summary>
    /// A role's emblem has to go over the wire with the role list every time anyone connects,
    /// so it has to be tiny to leave room for chat - small and simple means small to send.
    /// Tries 64px first and shrinks until it fits; null means it can't be done well (a corrupt
    /// file, say).
    /// </summary>
    private static string? MakeRoleIconPicture(string path)
    {
        foreach (int size in new[] { 64, 48, 32 })
        {
            try
            {
                var decoder = new BitmapImage();
                decoder.BeginInit();
                decoder.CacheOption = BitmapCacheOption.OnLoad;
                decoder.UriSource = new Uri(path);
                decoder.EndInit();

                // Never scales up: the smaller ratio wins and is capped at 1. A 200x100 picture at
                // size 64 gets scale 0.32 and becomes 64x32, while a 40x40 picture stays 40x40 at
                // every size.
                double scale = Math.Min(1, Math.Min((double)size / decoder.PixelWidth, (double)size / decoder.PixelHeight));
                BitmapSource shown = scale < 1
                    ? new TransformedBitmap(decoder, new ScaleTransform(scale, scale))
                    : decoder;

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(shown));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                // The limit applies to the PNG bytes, 16 * 1024 = 16384. Base64 then grows that by
                // a third, so the string sent is at most 21848 characters. A bigger result goes on
                // to the next, smaller size.
                if (ms.Length <= 16 * 1024) return Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                // Any failure, such as an unreadable file or a decode error, gives up at once
                // instead of trying a smaller size.
                return null;
            }
        }
        return null;
    }

    // ============== SCREEN SHARES ==============
    //
    // Screen shares go over their own connection, through the MIVOVO service's relay port.
    // A standalone server has no relay, so screen sharing is off there - the buttons say why.

    private bool ServerCanShareScreens =>
        _chatClient.IsConnected && _chatClient.IsSecure
        && _serverFeatures is { ScreenShare: true, ScreenShareRelayPort: > 0 };

    // ---------- plumbing ----------

    /// <summary>
    /// Stream passes arrive through the chat connection; a refused request closes the windows
    /// still waiting for one.
    /// </summary>
    private void InitializeScreenShare()
    {
        _chatClient.StreamPassReceived += OnStreamPassReceived;
        // A refusal leaves windows waiting for a pass that won't come - close those.
        _chatClient.PermissionDenied += _ => Dispatcher.BeginInvoke(ClosePendingStreamWindows);
    }

    private VoiceParticipantView WithStream(VoiceParticipantView view, VoiceParticipant person, string channel)
    {
        view.Streaming = person.Streaming;
        view.Key = person.Key;
        // Watching needs a key, a relay-capable server and the same voice channel as ours,
        // compared ignoring case.
        view.CanWatch = person.Streaming && !view.IsYou && person.Key.Length > 0
            && ServerCanShareScreens
            && channel != null && string.Equals(channel, _currentVoiceChannel, StringComparison.OrdinalIgnoreCase);
        view.IsWatching = view.CanWatch && IsWatchingStream(person.Key);
        return view;
    }

    private StreamRelay? RelayForCurrentServer()
    {
        if (!ServerCanShareScreens) return null;
        string host = _chatClient.Host;
        int port = _serverFeatures.ScreenShareRelayPort;

        // One relay connection is reused for every stream on the same host and port. Changing
        // either of them disposes the old relay and opens a new one.
        if (_streamRelay != null && _streamRelay.Host == host && _streamRelay.RelayPort == port)
            return _streamRelay;   // already on this server - one connection serves every stream here

        _streamRelay?.Dispose();
        try
        {
            _streamRelay = new StreamRelay(host, port);
        }
        catch (Exception ex)
        {
            // A failed connection leaves no relay, so the caller gets null and stops.
            _streamRelay = null;
            MessageBox.Show("Screen sharing couldn't start: " + ex.Message, "MIVOVO",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return _streamRelay;
    }

    private string? WhyNoScreenShare()
    {
        if (_currentVoiceChannel == null || !_chatClient.IsConnected)
            return "Join a voice channel to share your screen there.";
        if (VoiceIsAway)
            return $"Go back to {_voiceAwayName} to share your screen in its voice channel.";
        if (!_chatClient.IsSecure)
            return "Screen sharing works on servers on the MIVOVO service - this one is a standalone server.";
        if (!ServerCanShareScreens)
            return "Screen sharing isn't set up on this MIVOVO service yet.";
        if (!Can("Speak"))
            return "Your role can't share its screen here (that takes Speak).";
        return null;
    }

    // ---------- share and watch ----------

    private bool CheckBrowser()
    {
        if (StreamWindow.BrowserAvailable()) return true;
        // Not awaited: the click ends here, and the person clicks again once the backup engine is
        // ready.
        OfferBackupBrowserAsync();
        return false;
    }

    private async Task OfferBackupBrowserAsync()
    {
        if (await BackupBrowserWindow.OfferAsync(this,
            "Screen sharing needs Microsoft's browser engine (WebView2), which is part of Windows but seems to be missing on this PC."))
            MessageBox.Show(this, "MIVOVO's own browser engine is ready. Click Share Screen or Watch again.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShareScreen_Click(object sender, RoutedEventArgs e)
    {
        if (_shareWindow != null) { _shareWindow.Close(); return; }   // the same button stops it

        string? why = WhyNoScreenShare();
        if (why != null) { MessageBox.Show(why, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (!CheckBrowser()) return;

        StreamRelay? relay = RelayForCurrentServer();
        if (relay == null) return;

        string channel = _currentVoiceChannel!;
        var window = new StreamWindow("share", channel, "", _chatClient.Username,
                                      relay, 1080, 60);
        // The server is only asked for the slot when the person actually picks something to share:
        // until then, no one looks "LIVE" and nothing is being captured.
        window.Picked += async w =>
        {
            // Windows from an earlier share may still raise events; only the current one may ask
            // for a slot.
            if (w != _shareWindow) return;   // a window that is no longer ours
            // Recorded only once something is picked, so a refusal closes a share window only
            // after it actually asked for a slot.
            _askedForSharePass.Add(w);
            await _chatClient.StreamStartAsync(w.Channel);
            SoundEffects.PlaySharing(_audioClient.OutputDeviceNumber);
        };
        window.Ended += w =>
        {
            if (w != _shareWindow) return;   // a window that is no longer ours must not clear the current one
            _shareWindow = null;
            _askedForSharePass.Remove(w);
            // Only a share the server accepted is stopped there.
            if (_sharing && _chatClient.IsConnected) _chatClient.StreamStopAsync();
            _sharing = false;
            RefreshShareButtons();
        };
        _shareWindow = window;
        window.Show();
        RefreshShareButtons();
    }

    /// <summary>
    /// A pass from the server: either our own share being accepted, or a stream we asked to
    /// watch being let in.
    /// </summary>
    private void OnStreamPassReceived(StreamPassPayload pass, int generation)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // Passes from an earlier connection are ignored. Their channel and windows may no
            // longer match anything here.
            if (generation != _chatClient.CurrentGeneration) return;   // from a connection we've left

            if (pass.Mode == "share")
            {
                // The share window was closed or moved to another channel before the pass came.
                // The server is told to stop, so no one is shown LIVE with nothing behind it.
                if (_shareWindow == null || !string.Equals(_shareWindow.Channel, pass.Channel, StringComparison.Ordinal))
                { _chatClient.StreamStopAsync(); return; }   // nothing left to be a sharer of
                _sharing = true;
                // Without this reset, a LIVE seen during an earlier share could end this one
                // before the server lists it.
                _seenOurselvesLive = false;   // a fresh share - don't carry over from one already over
                _shareWindow.GivePass(pass);
                RefreshShareButtons();
            }
            else
            {
                // A watch pass goes to the first waiting window whose StreamerKey plus ".share"
                // equals the pass's StreamerIdentity. Windows that already hold a pass are
                // skipped, and a pass matching no window is dropped.
                _watchWindows.FirstOrDefault(w => !w.HasPass && pass.StreamerIdentity == w.StreamerKey + ".share")?.GivePass(pass);
            }
        });
    }

    /// <summary>Closes the windows still waiting for a pass; a share or stream that already has one is kept.</summary>
    private void ClosePendingStreamWindows()
    {
        StreamWindow? share = _shareWindow;
        // A share window that never asked for a slot is left open: the refusal can't be about it.
        if (share != null && !share.HasPass && _askedForSharePass.Contains(share)) share.Close();
        // Copied first so windows can leave _watchWindows while the loop runs.
        foreach (StreamWindow w in _watchWindows.Where(w => !w.HasPass).ToList()) w.Close();
    }

    private void WatchStream_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not VoiceParticipantView v) return;
        if (v.IsWatching) StopWatching(v.Key); else Watch(v);
    }

    private bool IsWatchingStream(string key) =>
        key.Length > 0 && _watchWindows.Any(w => w.StreamerKey == key);

    private void StopWatching(string key)
    {
        foreach (StreamWindow w in _watchWindows.Where(w => w.StreamerKey == key).ToList()) w.Close();
        RefreshWatchingMarks();
    }

    /// <summary>
    /// Marks who is being watched, in both the voice view and the sidebar rows.
    /// </summary>
    private void RefreshWatchingMarks()
    {
        foreach (VoiceParticipantView v in _voiceParticipants) v.IsWatching = v.CanWatch && IsWatchingStream(v.Key);
        foreach (ObservableCollection<VoiceParticipantView> rows in _voiceSidebarRows.Values)
            foreach (VoiceParticipantView v in rows) v.IsWatching = v.CanWatch && IsWatchingStream(v.Key);
    }

    /// <summary>
    /// The roster's LIVE badge: your own brings your share window forward; someone else's
    /// toggles watching them, or joins their voice channel first and watches once there.
    /// </summary>
    private async void LiveBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not VoiceParticipantView v) return;
        e.Handled = true;   // don't also open the member's profile card

        if (v.IsYou)
        {
            _shareWindow?.Activate();
            return;
        }
        if (v.IsWatching) { StopWatching(v.Key); return; }   // click it again to stop
        if (v.CanWatch) { Watch(v); return; }

        // Not in their channel: find it from the list their row sits in.
        string? channel = ChannelOfMemberRow(el);
        if (channel == null || v.Key.Length == 0 || !ServerCanShareScreens)
        {
            MessageBox.Show($"{v.Name} is sharing their screen. Join their voice channel to watch.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _watchWhenJoinedKey = v.Key;
        // The jump is dropped if the person isn't watchable within 12 seconds of clicking.
        _watchWhenJoinedUntil = DateTime.UtcNow + TimeSpan.FromSeconds(12);
        await JoinVoiceChannelAsync(channel);
    }

    /// <summary>The channel name a rendered member row belongs to, read from its own binding.</summary>
    private static string? ChannelOfMemberRow(DependencyObject element)
    {
        // Climbs the visual tree, or the logical tree where there is no visual parent. The first
        // list bound to a string and holding items gives the channel name.
        for (DependencyObject? d = element; d != null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
        {
            if (d is ItemsControl list && list.DataContext is string channel && list.ItemsSource != null)
                return channel;   // a list of people - the name is what it's bound to
        }
        return null;
    }

    /// <summary>
    /// Finishes a jump to a stream from the roster's LIVE badge once its channel has been
    /// joined; gives up after a while.
    /// </summary>
    private void WatchWhenJoined()
    {
        if (_watchWhenJoinedKey == null) return;
        if (DateTime.UtcNow > _watchWhenJoinedUntil) { _watchWhenJoinedKey = null; return; }
        VoiceParticipantView? view = _voiceParticipants.FirstOrDefault(v => v.Key == _watchWhenJoinedKey && v.CanWatch);
        // Not in the channel's list yet, so a later call tries again until the deadline.
        if (view == null) return;
        _watchWhenJoinedKey = null;
        Watch(view);
    }

    private void Watch(VoiceParticipantView view)
    {
        if (!view.CanWatch || _currentVoiceChannel == null) return;

        // Already watching this person - clicking Watch again just brings that window forward,
        // rather than opening a second decoder.
        StreamWindow? window = _watchWindows.FirstOrDefault(w => w.StreamerKey == view.Key);
        if (window != null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }

        if (!CheckBrowser()) return;
        StreamRelay? relay = RelayForCurrentServer();
        if (relay == null) return;

        var newWindow = new StreamWindow("watch", _currentVoiceChannel, view.Key, view.Name,
                                         relay, 1080, 60)
            {
                WatchVolume = _settings.StreamWatchVolume,
                OutputDeviceName = _settings.AudioOutputDeviceName
            };
        newWindow.WatchVolumeChanged += volume =>
        {
            _settings.StreamWatchVolume = volume;
            SaveSettings();
        };
        // Ended clears the window from every list so the watch marks drop.
        newWindow.Ended += w => { _watchWindows.Remove(w); _stoppedNoticeGiven.Remove(w); RefreshWatchingMarks(); };
        _watchWindows.Add(newWindow);
        RefreshWatchingMarks();
        newWindow.Show();
        // The window is open first. The pass it needs arrives later through OnStreamPassReceived.
        _chatClient.StreamWatchAsync(view.Key);
    }

    /// <summary>Keeps the two buttons in step with the share window: shows them while there's anything to manage, and lets the in-chat tile act as a second way to stop a share.</summary>
    private void RefreshShareButtons()
    {
        bool canShare = WhyNoScreenShare() == null;
        bool sharing = _shareWindow != null;

        // Stays enabled while sharing, even when a new share isn't allowed, so the share can still
        // be stopped.
        ShareScreenTile.IsEnabled = canShare || sharing;
        ShareScreenTile.ToolTip = sharing ? "Stop sharing your screen"
                                 : canShare ? "Share your screen"
                                 : WhyNoScreenShare();
        ShareScreenTileIcon.Fill = new SolidColorBrush(sharing ? Color.FromRgb(59, 165, 93) : Color.FromRgb(221, 225, 232));

        // The button doubles as Stop while sharing.
        ShareScreenButton.Visibility = canShare || sharing ? Visibility.Visible : Visibility.Collapsed;
        ShareScreenButton.Content = sharing ? "🖥  Stop Sharing" : "🖥  Share Screen";
        if (sharing) ShareScreenButton.Background = new SolidColorBrush(Color.FromRgb(138, 44, 44));
        else ShareScreenButton.ClearValue(Control.BackgroundProperty);

        // Watch windows for streams that aren't happening any more, going by the channel's LIVE marks.
        List<VoiceParticipant> roster = _currentVoiceChannel != null && _voiceStateByChannel.TryGetValue(_currentVoiceChannel, out var v)
            ? v : new List<VoiceParticipant>();
        foreach (StreamWindow w in _watchWindows.ToList())
        {
            // A watch window for another channel is closed, since watching only works in our own
            // voice channel.
            if (!string.Equals(w.Channel, _currentVoiceChannel, StringComparison.OrdinalIgnoreCase)) { w.Close(); continue; }
            if (!w.HasPass) continue;   // its LIVE might simply not have been recorded yet
            // HashSet.Add returns true only the first time, so each watch window gets
            // StreamerStopped once, however often the buttons refresh.
            if (!roster.Any(p => p.Streaming && p.Key == w.StreamerKey) && _stoppedNoticeGiven.Add(w))
                w.StreamerStopped();
        }

        // Once the server has listed us as LIVE, its no longer doing so means the share has ended.
        if (_sharing && _shareWindow != null)
        {
            // Stops the share only after the server has listed us as LIVE at least once. Until
            // then a missing LIVE mark may just mean the roster hasn't caught up. Our row must
            // carry a key, and a missing row changes nothing.
            VoiceParticipant? mine = roster.FirstOrDefault(p => string.Equals(p.User, _chatClient.Username, StringComparison.OrdinalIgnoreCase));
            if (mine != null && mine.Streaming)
            {
                _seenOurselvesLive = true;
            }
            else if (mine != null && mine.Key.Length > 0 && _seenOurselvesLive)
            {
                _shareWindow.Log("the server no longer has us as LIVE - stopping");
                _shareWindow.Close();
            }
        }
    }

    private void StopAllStreams()
    {
        _shareWindow?.Close();
        foreach (StreamWindow w in _watchWindows.ToList()) w.Close();
        _watchWindows.Clear();
        _stoppedNoticeGiven.Clear();
        _askedForSharePass.Clear();
    }

    /// <summary>
    /// App closing or disconnecting for good: stop every stream and let go of the relay connection.
    /// </summary>
    private void ShutDownScreenShare()
    {
        StopAllStreams();
        _streamRelay?.Dispose();
        _streamRelay = null;
    }

    // ---------- server identity ----------

    private async Task PushServerIdentityAsync()
    {
        if (!_chatClient.IsConnected) return;
        try
        {
            // The paths are read on the UI thread; only the scaling runs on the pool.
            string iconPath = _settings.IconImagePath;
            string bannerPath = _settings.BannerImagePath;
            string topPath = _settings.TopBannerImagePath;
            string homePath = _settings.HomeImagePath;

            // Scaling the pictures can take a moment - keep it off the UI thread.
            var (icon, banner, topBanner, home) = await Task.Run(() => (
                SharpScale.FileToBase64(iconPath, ModuleIconCanvas, ModuleIconCanvas),
                SharpScale.FileToBase64(bannerPath, 780, 290),
                SharpScale.FileToBase64(topPath, 1800, 600),
                SharpScale.FileToBase64(homePath, 1200, 1200)));

            var identity = new ServerIdentityPayload
            {
                ServerName = _settings.ServerName,
                HomeTitle = _settings.HomeTitle,
                HomeDescription = _settings.HomeDescription,
                IconImageBase64 = icon,
                BannerImageBase64 = banner,
                TopBannerImageBase64 = topBanner,
                HomeImageBase64 = home,
                TreasuryAmount = _settings.TreasuryAmount,
                TreasuryIconBase64 = TryReadBase64(_settings.TreasuryIconImagePath) ?? "",
                Modules = _settings.ServerModules,
                TextChannels = _textChannels.ToList(),
                VoiceChannels = _voiceChannels.ToList(),
                TextCategoryName = _textCategoryName,
                VoiceCategoryName = _voiceCategoryName
            };
            await _chatClient.UpdateServerIdentityAsync(identity);
        }
        catch { }
    }

    private static string? TryReadBase64(string? path)
    {
        // A null path or a missing file gives null and skips the read.
        if (path == null || !File.Exists(path)) return null;
        try
        {
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch
        {
            return null;
        }
    }
}
