using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;

namespace Mivovo;

public partial class MainWindow
{
    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while a change runs, so this drops a second request.
        if (!ChangePasswordButton.IsEnabled)
        {
            return;
        }

        var current = CurrentPasswordBox.Password;
        var fresh = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;
        // Checks run in order and only the first problem is shown. The new password needs 6 or
        // more characters.
        string? problem =
            current.Length == 0 ? "Type your current password." :
            fresh.Length < 6 ? "The new password needs to be at least 6 characters." :
            fresh != confirm ? "The new password and the confirmation don't match." :
            fresh == current ? "The new password is the same as the current one." :
            string.IsNullOrEmpty(_userId) ? "You're not logged in to the MIVOVO service." :
            null;
        if (problem != null)
        {
            ShowPasswordStatus(problem, false);
            return;
        }

        // Stays off until the finally below, whatever the result.
        ChangePasswordButton.IsEnabled = false;
        ShowPasswordStatus("Changing your password...", null);
        try
        {
            // Account requests go to the central service, whatever server the main window has open.
            var (success, message, _) = await _account.AskAsync(c =>
                c.ChangePasswordAsync(_userId, current, fresh));
            // The boxes are only cleared on success, so a failed try can be corrected.
            if (success)
            {
                CurrentPasswordBox.Clear();
                NewPasswordBox.Clear();
                ConfirmPasswordBox.Clear();
            }
            ShowPasswordStatus(message, success);
        }
        catch (TimeoutException)
        {
            ShowPasswordStatus("The MIVOVO service didn't answer. If it hasn't been updated yet, it can't change passwords - try again later.", false);
        }
        catch (Exception ex)
        {
            ShowPasswordStatus($"Couldn't change your password: {ex.Message}", false);
        }
        finally
        {
            ChangePasswordButton.IsEnabled = true;
        }
    }

    private void ShowPasswordStatus(string text, bool? ok)
    {
        // True shows green, false red, and null a neutral grey used while a change is running.
        ChangePasswordStatusText.Foreground = ok is true ? Brushes.LightGreen
            : ok is false ? Brushes.IndianRed
            : new SolidColorBrush(Color.FromRgb(0x9B, 0xA2, 0xB1));
        ChangePasswordStatusText.Text = text;
    }
    // The two category names on this server (empty = the default shown in the list).
    private void SetCategoryNames(string? text, string? voice)
    {
        // Null and whitespace-only names become empty, which means the default.
        _textCategoryName = text?.Trim() ?? "";
        _voiceCategoryName = voice?.Trim() ?? "";
        RefreshCategoryHeaders();
    }

    // The headers always show the current names - or the defaults when a name is empty.
    private void RefreshCategoryHeaders()
    {
        EmojiText.SetLabel(TextCategoryHeader, Heading(_textCategoryName, DefaultTextCategory));
        EmojiText.SetLabel(VoiceCategoryHeader, Heading(_voiceCategoryName, DefaultVoiceCategory));
    }

    // Names are saved as typed, but they render as headers, which are upper case anyway.
    private static string Heading(string name, string fallback) =>
        (name.Length > 0 ? name : fallback).ToUpperInvariant();

    /// <summary>
    /// Renaming needs a live connection and either ManageServer or ManageChannels.
    /// </summary>
    private bool CanRenameCategories() => _chatClient.IsConnected && (Can("ManageServer") || Can("ManageChannels"));

    // Only those allowed to rename are offered the editing.
    private void RefreshCategoryHeaderEditing()
    {
        bool can = CanRenameCategories();
        foreach (var header in new[] { TextCategoryHeader, VoiceCategoryHeader })
        {
            header.Cursor = can ? Cursors.Hand : null;
            header.ToolTip = can ? "Click to rename" : null;
        }
    }

    // Swaps the header for a box over it; Enter or clicking away saves, Esc puts the old one back.
    private void CategoryHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CanRenameCategories())
        {
            return;
        }

        bool text = sender == TextCategoryHeader;
        var header = text ? TextCategoryHeader : VoiceCategoryHeader;
        var box = text ? TextCategoryTextBox : VoiceCategoryTextBox;
        var current = text ? _textCategoryName : _voiceCategoryName;
        // An empty name shows the default in the box. Saving it unchanged turns back into empty
        // below.
        box.Text = current.Length > 0 ? current : text ? DefaultTextCategory : DefaultVoiceCategory;
        header.Visibility = Visibility.Collapsed;
        box.Visibility = Visibility.Visible;
        box.Focus();
        box.SelectAll();
        e.Handled = true; // Don't count the click as one on the channel list behind it.
    }

    private void CategoryTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            CloseCategoryBox(box, save: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CloseCategoryBox(box, save: true);
            e.Handled = true;
        }
    }

    private void CategoryTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && box.Visibility == Visibility.Visible)
        {
            CloseCategoryBox(box, save: true);
        }
    }

    private void CloseCategoryBox(TextBox box, bool save)
    {
        if (_closingCategoryBox)
        {
            return; // Enter closes the box, that closes it again by losing focus.
        }

        _closingCategoryBox = true;
        try
        {
            bool text = box == TextCategoryTextBox;
            // The box is hidden first, so a LostFocus raised during the rest of this call finds it
            // collapsed and doesn't save again.
            box.Visibility = Visibility.Collapsed;
            (text ? TextCategoryHeader : VoiceCategoryHeader).Visibility = Visibility.Visible;
            if (!save)
            {
                return;
            }

            // The default is stored as nothing, so typing the default name changes nothing.
            var value = box.Text.Trim();
            string defaultName = text ? DefaultTextCategory : DefaultVoiceCategory;
            // The default name in any casing is stored as empty.
            if (string.Equals(value, defaultName, StringComparison.OrdinalIgnoreCase))
            {
                value = "";
            }
            // The name is cut after trimming, so a 50-character name keeps its first 40.
            if (value.Length > 40)
            {
                value = value[..40];
            }
            // The comparison comes after the default and length rules, so reopening and pressing
            // Enter sends nothing.
            if (value == (text ? _textCategoryName : _voiceCategoryName))
            {
                return; // Not actually renamed - nothing to send.
            }

            if (text)
            {
                _textCategoryName = value;
            }
            else
            {
                _voiceCategoryName = value;
            }
            RefreshCategoryHeaders();
            PushServerIdentityAsync();
        }
        finally
        {
            _closingCategoryBox = false;
        }
    }

    // ---- Reordering the two lists by dragging -------------------------------------------------
    //
    // A plain WPF drag: the grab's PreviewMouseLeftButtonDown decides which channel it is,
    // DragDrop.DoDragDrop follows the cursor, and each list shows where the drop would land by
    // moving its drop line. A drop moves the channel in the list and tells the server.

    private bool CanReorderChannels() => _chatClient.IsConnected && Can("ManageChannels");

    private bool IsVoiceList(ItemsControl list) => list == VoiceChannelsList;

    private System.Collections.ObjectModel.ObservableCollection<string> ChannelsFor(ItemsControl list) =>
        IsVoiceList(list) ? _voiceChannels : _textChannels;

    private Border DropLineFor(ItemsControl list) =>
        IsVoiceList(list) ? VoiceChannelsDropLine : TextChannelsDropLine;

    private void ChannelList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _channelDragList = null;
        _channelDragName = null;
        // Every press clears the previous grab. A new grab starts only with permission and at
        // least two channels.
        if (sender is not ItemsControl list || !CanReorderChannels() || ChannelsFor(list).Count < 2)
        {
            return; // With nothing to reorder against, a mouse-down shouldn't even grab.
        }

        string? name = FindChannelName(e.OriginalSource as DependencyObject, list);
        if (name == null)
        {
            return; // A press on the panel between channels (the list padding).
        }

        _channelDragList = list;
        _channelDragName = name;
        // Where the press was, for the drag threshold.
        _channelDragStart = e.GetPosition(list);
    }

    private void ChannelList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // While DoDragDrop runs, further moves must not start a second drag.
        if (_channelDragInProgress || _channelDragName == null || sender is not ItemsControl list || list != _channelDragList)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed) // Released off-list, where no Mouse-Up or Drop runs here - forget it.
        {
            _channelDragList = null;
            _channelDragName = null;
            return;
        }

        var moved = e.GetPosition(list) - _channelDragStart;
        // Under the threshold on both axes, it still counts as a click.
        if (Math.Abs(moved.X) < ChannelDragThreshold && Math.Abs(moved.Y) < ChannelDragThreshold)
        {
            return;
        }

        var name = _channelDragName;
        var row = RowFor(list, name); // Captured now - the drag call below doesn't come back until it's finished.
        _channelDragInProgress = true;
        if (row != null)
        {
            row.Opacity = 0.45;
        }
        try
        {
            // Blocks until the drop or a cancel. The finally restores the row, the drag state and
            // both lines whatever happened.
            DragDrop.DoDragDrop(list, new DataObject(ChannelDragFormat, name), DragDropEffects.Move);
        }
        finally
        {
            _channelDragInProgress = false;
            _channelDragList = null;
            _channelDragName = null;
            if (row != null)
            {
                row.Opacity = 1;
            }
            HideChannelDropLine(TextChannelsList);
            HideChannelDropLine(VoiceChannelsList);
        }
    }

    private void ChannelList_DragOver(object sender, DragEventArgs e)
    {
        // Marked handled either way. Effects None refuses drops that aren't this drag.
        e.Handled = true;
        if (sender is not ItemsControl list || !IsChannelDragOver(list, e))
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Move;
        int slot = GetDropSlot(list, e.GetPosition(list), out double lineY);
        int from = ChannelsFor(list).IndexOf(_channelDragName!);
        // Example: with from 2, slots 2 and 3 are the gaps just above and just below the dragged
        // row itself.
        if (from < 0 || slot == from || slot == from + 1) // Back to where it is - nothing to show.
        {
            HideChannelDropLine(list);
            return;
        }

        var line = DropLineFor(list);
        double top = Math.Clamp(lineY - line.Height / 2, 0, Math.Max(0, list.ActualHeight - line.Height));
        line.RenderTransform = new TranslateTransform(0, top);
        line.Visibility = Visibility.Visible;
    }

    private void ChannelList_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is ItemsControl list)
        {
            HideChannelDropLine(list);
        }
    }

    private async void ChannelList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (sender is not ItemsControl list || !IsChannelDragOver(list, e))
        {
            return;
        }

        HideChannelDropLine(list);
        // Permission is checked again, since it may have changed during the drag.
        if (e.Data.GetData(ChannelDragFormat) is not string channel || !CanReorderChannels())
        {
            return;
        }

        var channels = ChannelsFor(list);
        int from = channels.IndexOf(channel);
        if (from < 0)
        {
            return;
        }

        int slot = GetDropSlot(list, e.GetPosition(list), out _);
        // Example: channels A, B, C, D with B dragged (from 1). Slot 3, the gap before D, gives to
        // 2 and the order A, C, B, D. Slot 4, after D, gives 3, and slot 0 gives 0. The clamp
        // keeps to within 0..Count-1.
        int to = Math.Clamp(slot > from ? slot - 1 : slot, 0, channels.Count - 1); // A gap after the channel itself counts one less.
        if (to == from)
        {
            return;
        }

        // Move it now rather than waiting for the server.
        channels.Move(from, to);
        try
        {
            // The final index is sent, with "voice" or "text" depending on the list.
            await _chatClient.MoveChannelAsync(channel, IsVoiceList(list) ? "voice" : "text", to);
        }
        catch
        {
        }
    }

    // "A drag of OURS is over this list" - a file or anything else dragged in from outside is no.
    private bool IsChannelDragOver(ItemsControl list, DragEventArgs e) =>
        _channelDragInProgress && _channelDragName != null && list == _channelDragList
        && e.Data.GetDataPresent(ChannelDragFormat);

    private void HideChannelDropLine(ItemsControl list) => DropLineFor(list).Visibility = Visibility.Collapsed;

    // The gap a drop at this height lands in - 0 above the first channel, Count after the last,
    // i anywhere between - plus where on the list that gap's line goes.
    private static int GetDropSlot(ItemsControl list, Point position, out double lineY)
    {
        // Rows that aren't realized are skipped. When none are realized, the slot is Count and
        // lineY stays 0.
        lineY = 0;
        int count = list.Items.Count;
        for (int i = 0; i < count; i++)
        {
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement row)
            {
                continue; // Not realized yet.
            }

            double top = row.TranslatePoint(new Point(0, 0), list).Y;
            // A point in the upper half of a row means the gap above it.
            if (position.Y < top + row.ActualHeight / 2)
            {
                lineY = top;
                return i;
            }

            lineY = top + row.ActualHeight; // The gap after this one - what empty space below the rows lands on.
        }

        return count;
    }

    /// <summary>
    /// Null when the row isn't realized, in which case no row is dimmed.
    /// </summary>
    private static FrameworkElement? RowFor(ItemsControl list, string channelName) =>
        list.ItemContainerGenerator.ContainerFromItem(channelName) as FrameworkElement;

    // The channel a row is for: the name comes off the Tag of a button on the row.
    private static string? FindChannelName(DependencyObject? source, ItemsControl list)
    {
        // Walks up until it reaches the list. VisualTreeHelper.GetParent only takes a Visual or
        // Visual3D, so content elements such as a Run go through the logical tree.
        var current = source;
        while (current != null && current != list)
        {
            // The nearest Button with a string Tag decides.
            if (current is Button { Tag: string name })
            {
                return name;
            }
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    private void RefreshDisplayedMessages()
    {
        // Rebuilt in full from _allMessages for the current text channel, keeping their order.
        _displayedMessages.Clear();
        foreach (var message in _allMessages.Where(m => m.Channel == _currentTextChannel))
        {
            _displayedMessages.Add(message);
        }
        LoadVisiblePictures();
        ScrollChatToBottomSoon();
    }

    private void SetConnectionStatus(string text)
    {
        ChatStatusText.Text = text;
    }
    private async Task TryConnectAudioAsync(string host, int audioPort, string username, bool secure)
    {
        // Voice chat is optional. If it fails, text chat should still work.
        try
        {
            await _audioClient.ConnectAsync(host, audioPort, username, secure);
        }
        catch (Exception)
        {
        }
    }

    // ---- Creating a server ----------------------------------------------------------------

    private void CreateServer_Click(object sender, MouseButtonEventArgs e)
    {
        // Every opening starts from a fresh form with no icon.
        NewServerNameTextBox.Text = "My Server";
        NewServerNameError.Visibility = Visibility.Collapsed;
        _pendingNewServerIconPath = null;
        NewServerIconPreview.Source = null;
        NewServerIconPreview.Visibility = Visibility.Collapsed;
        NewServerIconPlaceholder.Visibility = Visibility.Visible;
        CreateServerOverlay.Visibility = Visibility.Visible;
    }

    private void CancelCreateServer_Click(object sender, RoutedEventArgs e)
    {
        CreateServerOverlay.Visibility = Visibility.Collapsed;
        _pendingNewServerIconPath = null;
    }

    private async void ConfirmCreateServer_Click(object sender, RoutedEventArgs e)
    {
        var requestedName = NewServerNameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(requestedName))
        {
            NewServerNameError.Visibility = Visibility.Visible;
            return;
        }

        // The dialog closes before the request, so any failure is reported in a message box
        // instead.
        CreateServerOverlay.Visibility = Visibility.Collapsed;

        try
        {
            var response = await RequestHostedServerAsync(requestedName);
            if (!response.Success)
            {
                MessageBox.Show(response.Message, "MIVOVO - Couldn't create a server", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The new server is always hosted by the MIVOVO service.
            if (!await ConnectToHostAsync(ResolveAccountServerHost(), response.Port, central: true))
            {
                return;
            }

            // A different host means different branding - never carry the old server's over.
            ResetServerBranding();
            EmojiText.SetLabel(ServerNameText, requestedName);
            RefreshServerFleetTile(requestedName);
            EmojiText.SetLabel(TopBannerServerName, requestedName);
            HomeTitleText.Text = $"Welcome to {requestedName}";
            _settings.ServerName = requestedName;
            RefreshConnectionText();
            _settings.HomeTitle = HomeTitleText.Text;
            // The icon is only replaced when one was chosen in the dialog.
            if (_pendingNewServerIconPath != null)
            {
                _settings.IconImagePath = _pendingNewServerIconPath;
            }
            SaveSettings();
            // Send the chosen name and icon to the server.
            await PushServerIdentityAsync();
            _pendingNewServerIconPath = null;
            SyncMyServersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't create a server: {ex.Message}", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Asks the MIVOVO service (not the server the main window has open) for a new server,
    // turning failures into a readable message.
    private async Task<CreateServerResultPayload> RequestHostedServerAsync(string serverName)
    {
        // Failures come back as a result carrying a message rather than as an exception, so the
        // caller handles them where it handles a refusal.
        try
        {
            return await _account.AskAsync(c => c.CreateServerAsync(_userId, serverName));
        }
        catch (TimeoutException)
        {
            return new CreateServerResultPayload
            {
                Message = "The MIVOVO service didn't answer. It may be running an older version that can't create servers yet."
            };
        }
        catch (Exception ex)
        {
            return new CreateServerResultPayload
            {
                Message = $"Couldn't reach the MIVOVO service at {ResolveAccountServerHost()}: {ex.Message}"
            };
        }
    }

    // ---- Joining a server -------------------------------------------------------------

    private void JoinServer_Click(object sender, MouseButtonEventArgs e)
    {
        JoinServerCodeTextBox.Text = "";
        JoinServerHostTextBox.Text = "";
        // The port box starts at ServerPort.
        JoinServerPortTextBox.Text = ServerPort.ToString();
        SetInviteStatus(JoinServerStatusText, "", StatusNeutralBrush);
        SetJoinAdvancedVisible(false);
        JoinServerOverlay.Visibility = Visibility.Visible;
        JoinServerCodeTextBox.Focus();
    }

    private void CancelJoinServer_Click(object sender, RoutedEventArgs e)
    {
        JoinServerOverlay.Visibility = Visibility.Collapsed;
    }

    private async void ConfirmJoinServer_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmJoinServerButton.IsEnabled)
        {
            return;
        }

        // When the advanced panel is hidden or the host box is empty, the invite code is used.
        // The host/port form under the advanced panel connects directly.
        var host = JoinServerHostTextBox.Text.Trim();
        if (JoinAdvancedPanel.Visibility != Visibility.Visible || host.Length == 0)
        {
            // The overlay stays open when this returns false, so the status text can be read.
            if (await JoinWithInviteCodeAsync(JoinServerCodeTextBox.Text, JoinServerStatusText, ConfirmJoinServerButton))
            {
                JoinServerOverlay.Visibility = Visibility.Collapsed;
            }
            return;
        }

        var portText = JoinServerPortTextBox.Text.Trim();
        int port = ServerPort;
        // An empty box keeps ServerPort. Anything that isn't an integer stops here with a message.
        if (!string.IsNullOrEmpty(portText) && !int.TryParse(portText, out port))
        {
            SetInviteStatus(JoinServerStatusText, "Port must be a number.", StatusErrorBrush);
            return;
        }

        // Visible feedback in case the connection attempt takes a moment.
        SetInviteStatus(JoinServerStatusText, $"Connecting to {host}...", StatusNeutralBrush);
        ConfirmJoinServerButton.IsEnabled = false;
        // Treated as central only when a remembered server with a ServerId has this host (in any
        // case) and this port.
        bool central = _settings.RecentServers.Any(r => r.ServerId.Length > 0 && r.Port == port
                                                        && string.Equals(r.Host, host, StringComparison.OrdinalIgnoreCase));
        bool ok;
        try
        {
            ok = await ConnectToHostAsync(host, port, reportFailure: false, central: central);
        }
        finally
        {
            // Re-enabled even if connecting throws.
            ConfirmJoinServerButton.IsEnabled = true;
        }
        if (ok)
        {
            SetInviteStatus(JoinServerStatusText, "", StatusNeutralBrush);
            JoinServerOverlay.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Falls back to a general line when no reason was recorded.
            SetInviteStatus(JoinServerStatusText, _lastConnectFailure ?? $"Couldn't connect to {host}.", StatusErrorBrush);
        }
    }

    private async Task<bool> ConnectToHostAsync(string host, int port, bool reportFailure = true, bool central = false)
    {
        _lastConnectFailure = null;
        // A blank username connects as "You".
        var userName = string.IsNullOrWhiteSpace(_settings.Username) ? "You" : _settings.Username.Trim();

        // Coming back to the server whose voice channel a keeper has held us in.
        bool returningToVoice = _voiceKeeper != null && SameServer(host, port, _voiceAwayHost, _voiceAwayPort);
        if (returningToVoice)
        {
            QuietVoiceSoundsForHandover();
        }

        // Without a keeper, voice is either handed to one (when the server allows staying in voice
        // while switching to another server) or left.
        if (_voiceKeeper == null)
        {
            // A handover needs all of these: a voice channel, a live connection, both the current
            // and the target server central, the current server allowing it, and a different
            // target server.
            bool handOver = _currentVoiceChannel != null && _chatClient.IsConnected && _currentIsCentral && central
                && (_serverFeatures?.StayInVoice ?? false)
                && !SameServer(host, port, _currentHost, _currentPort);
            // A handover that fails falls back to leaving voice.
            if (!handOver || !await HandVoiceToKeeperAsync())
            {
                await LeaveVoiceIfNeededAsync();
            }
        }

        // Only one server at a time.
        if (_chatClient.IsConnected)
        {
            _isSwitchingServers = true; // Tell OnDisconnected this isn't the user leaving/logging out.
            _chatClient.Disconnect();
        }

        SetConnectionStatus($"Connecting to {host}...");

        // If the connection doesn't work, _currentHost must not be left pointing at the old
        // server - the "Leave server" button checks it, and would otherwise offer to leave a
        // server we were never actually in.
        try
        {
            ForgetReadState();
            ForgetServerFeatures(); // Downloaded pictures belong to the server they came from.
            _currentHost = host;
            _currentPort = port;
            _currentIsCentral = central;
            ForgetOwnMembership(); // No member record on this server until the join below gets one.
            _allMessages.Clear();
            _displayedMessages.Clear();
            ClearVoiceSidebar();
            ShowCurrentServerVoice(null);

            // The old server's voice key is dropped. OnVoiceSessionReceived sets the new one.
            _mainVoiceSession = null;

            try
            {
                await _chatClient.ConnectAsync(host, port, userName, _userId, central);
            }
            catch (System.Net.Sockets.SocketException) when (!central && string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                // Auto start: no server is running on this computer at that port, so run one here.
                var started = new Services.EmbeddedServerHost();
                started.Start(port);
                // Kept so that closing the window stops it.
                _embeddedServers.Add(started);
                await _chatClient.ConnectAsync(host, port, userName, _userId, false);
            }

            if (_voiceKeeper == null)
            {
                // Voice uses the next port up, so 5000 gives 5001, and it connects secure for
                // central servers. It isn't awaited, so a slow voice connect doesn't hold up the
                // rest.
                TryConnectAudioAsync(host, port + 1, userName, central);
            }

            SetConnectionStatus($"Connected to {host} as {userName}");
            MessageTextBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            RefreshMessageBoxPermission();
            RefreshRecentServersList();
            ShowOnlyView(ServerHomeView);
            PushAvatarAsync(false);

            if (returningToVoice)
            {
                await TakeVoiceBackAsync();
            }
            else if (_currentVoiceChannel != null && _voiceKeeper == null)
            {
                // Still in a voice channel: rejoin it on this connection.
                RefreshConnectionText();
                await _chatClient.JoinVoiceChannelAsync(_currentVoiceChannel);
            }

            return true;
        }
        catch (Exception ex)
        {
            SetConnectionStatus($"Failed to connect: {ex.Message}");
            _currentHost = null;
            // Reset to the default port along with the host, the same state OnDisconnected leaves.
            _currentPort = ServerPort;
            _currentIsCentral = false;
            RefreshRecentServersList();
            // Callers can show the reason their own way.
            _lastConnectFailure = DescribeConnectFailure(host, port, ex);
            if (reportFailure)
            {
                MessageBox.Show(_lastConnectFailure, "MIVOVO - Couldn't connect",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }
        finally
        {
            // Cleared in every outcome, so a later disconnect is treated as a real leave.
            _isSwitchingServers = false;
        }
    }

    // A readable line for the most common connect failures; anything else shows what Windows said.
    private static string DescribeConnectFailure(string host, int port, Exception ex) => ex switch
    {
        // A server whose identity changed since it was last accepted.
        Services.ServiceIdentityChangedException identity =>
            $"{identity.Message} The connection was stopped to be safe.\n\nIf the service was reinstalled or moved, log out and log in again - the login screen lets you review the change and accept it.",
        Services.SecureConnectionException secure => secure.Message, // Already worded for the user.
        TimeoutException => $"No answer from {host}. Check that the address is right, that the server PC is on, and that its firewall allows Mivovo.Server.",
        System.Net.Sockets.SocketException{ SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } =>
            $"{host} answered, but nothing is listening on port {port}. Check that Mivovo.Server is running there and that the port is right.",
        System.Net.Sockets.SocketException{ SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound } =>
            $"Couldn't find a computer called \"{host}\". Check the address.",
        _ => $"Couldn't connect to {host} on port {port}: {ex.Message}",
    };

    // ---- Leaving / forgetting a server ----------------------------------------------

    private async void LeaveServer_Click(object sender, RoutedEventArgs e)
    {
        // Leaving a server you belong to is forgetting it, not just dropping the connection.
        // Other servers just disconnect.
        var entry = CurrentServerEntry();
        // A non-empty ServerId marks a server your account is a member of.
        if (entry != null && entry.ServerId.Length > 0)
        {
            await LeaveHostedServerAsync(entry, false);
            return;
        }

        await LeaveVoiceIfNeededAsync();
        _chatClient.Disconnect();
    }

    private async void LeaveServerMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is RecentServerView entry)
        {
            // One your account is a member of: go through the account service (forget it there too).
            if (entry.ServerId.Length > 0)
            {
                var storedEntry = _settings.RecentServers.FirstOrDefault(r => r.ServerId == entry.ServerId);
                if (storedEntry != null)
                {
                    await LeaveHostedServerAsync(storedEntry, false);
                }
                return;
            }

            // The host is compared ignoring case, the port exactly.
            bool isCurrent = string.Equals(entry.Host, _currentHost, StringComparison.OrdinalIgnoreCase)
                && entry.Port == _currentPort;
            if (!isCurrent)
            {
                MessageBox.Show("You're not currently connected to that server.", "MIVOVO",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await LeaveVoiceIfNeededAsync();
            _chatClient.Disconnect();
        }
    }

    private async void DeleteServerMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Only an entry in the settings list with the same ServerId can be deleted.
        if ((sender as MenuItem)?.DataContext is RecentServerView entry
            && _settings.RecentServers.FirstOrDefault(r => r.ServerId == entry.ServerId) is { } storedEntry)
        {
            await DeleteHostedServerAsync(storedEntry);
        }
    }

    private void OnDisconnected()
    {
        // Runs later on the window's dispatcher, after work already queued there.
        Dispatcher.BeginInvoke(() =>
        {
            // A keeper still carries our voice, so its audio session outlives this text client.
            bool keeperStillCarriesUs = _voiceKeeper != null;
            if (!keeperStillCarriesUs)
            {
                _audioClient.Disconnect();
            }
            // A server switch already set up the new server's state - don't wipe it.
            if (!_isSwitchingServers)
            {
                ForgetReadState();
                ForgetServerFeatures();
                ResetServerBranding(); // One server's icon and banner never show for another.
                ClearVoiceSidebar();
                ServerSettingsOverlay.Visibility = Visibility.Collapsed;
                _currentHost = null;
                _currentPort = ServerPort;
                _currentIsCentral = false;
                ForgetOwnMembership(); // The next server's view in the same session must not inherit these.
                RefreshRecentServersList();
            }
            SetConnectionStatus("Disconnected");
            MessageTextBox.IsEnabled = false;
            SendButton.IsEnabled = false;

            // Only clear voice state when no keeper still carries us.
            if (_currentVoiceChannel != null && !keeperStillCarriesUs)
            {
                // Read before the voice state is cleared, to decide which view to show afterwards.
                bool wasInVoiceView = VoiceView.Visibility == Visibility.Visible;

                _audioClient.CurrentChannel = null;
                _currentVoiceChannel = null;
                _voiceParticipants.Clear();
                RefreshConnectionText();

                if (wasInVoiceView)
                {
                    ShowOnlyView(UserHomeView);
                }
            }

            RefreshVoiceBar();
            RefreshIdentityEditVisibility();
        });
    }

    /// <summary>A moderator put us out of this server: leave it as Leave does, then say so.</summary>
    private void OnKicked(string why)
    {
        // Voice is left before the text connection drops, then the reason is shown. An empty
        // reason gets a general line.
        Dispatcher.InvokeAsync(async () =>
        {
            await LeaveVoiceIfNeededAsync();
            _chatClient.Disconnect();
            MessageBox.Show(string.IsNullOrWhiteSpace(why) ? "You were removed from this server." : why,
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private void OnVoiceSessionReceived(uint sessionId, byte[] key, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration)
            {
                return; // A connection we've since left - its key must not reach whatever call is live now.
            }

            // Kept for this server even while voice is away on another one.
            _mainVoiceSession = (sessionId, key);
            if (VoiceIsAway)
            {
                return;
            }

            // Applied to the live call only when voice isn't away.
            _audioClient.SetVoiceSession(sessionId, key);
        });
    }

    private void OnSessionExpired()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The login's token is dead, so the remembered login is forgotten.
            if (_settings.RememberedToken != null)
            {
                // The remembered login is forgotten on every expiry, even when the pop-up has
                // already been shown.
                Services.RememberedLogin.Forget(_settings);
                SaveSettings();
            }

            if (_sessionExpiredShown)
            {
                return; // One pop-up for a sign-in, however many of its connections hear it.
            }
            _sessionExpiredShown = true;

            MessageBox.Show(
                "Your login has expired, so MIVOVO can't reach your friends, messages or servers " +
                "for now.\n\nLog out (in Account Settings) and log in again to carry on.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }
}
