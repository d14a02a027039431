using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Mivovo.Models;
using Mivovo.Services;
using Microsoft.Web.WebView2.Core;
using Velopack;

namespace Mivovo;

public partial class MainWindow
{
    private void ApplyAvatar(DmConversationInfo conversation)
    {
        // A decoded picture wins. Otherwise a brush is looked up by display name. The initials are
        // hidden only when one of the two gives a picture.
        if (!string.IsNullOrEmpty(conversation.AvatarBase64) &&
            TryDecodeAvatar(conversation.AvatarBase64, out var image))
        {
            conversation.AvatarBrush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            conversation.InitialVisibility = Visibility.Collapsed;
            return;
        }

        if (TryResolveAvatarBrush(conversation.DisplayName, out var brush))
        {
            conversation.AvatarBrush = brush;
            conversation.InitialVisibility = Visibility.Collapsed;
        }
    }

    private async void DmConversation_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not DmConversationInfo conversation) return;
        await OpenDmConversationAsync(conversation.Username, conversation.DisplayName);
    }

    private async void DeleteDmConversation_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<DmConversationInfo>(sender) is not { } conversation || string.IsNullOrEmpty(_userId)) return;

        var answer = MessageBox.Show(
            $"Delete your conversation with {conversation.DisplayName}?\n\nIt's taken off your Direct Messages.",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        // Checked before the request, while the DM view still shows this conversation. Only then
        // is the view swapped back to the home page.
        var wasOpen = IsOpenDmConversation(conversation);
        try
        {
            var deleted = await _account.AskAsync(c => c.DeleteDmConversationAsync(_userId, conversation.Username));
            if (!deleted.Success)
            {
                MessageBox.Show(deleted.Message, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        catch
        {
            MessageBox.Show(ServiceDidNotAnswer, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (wasOpen) ShowOnlyView(UserHomeView);
        await RefreshDmConversationsAsync();
    }

    private async Task StartDmByUsernameAsync(string username)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(_userId)) return;
        // Starting a DM with yourself is ignored, whatever the letter case.
        if (string.Equals(username, _settings.Username, StringComparison.OrdinalIgnoreCase)) return;
        await OpenDmConversationAsync(username, null);
    }

    private async Task OpenDmConversationAsync(string username, string? displayNameHint = null)
    {
        if (string.IsNullOrEmpty(_userId)) return;

        // Pending attachments and the blocked banner belong to one conversation. Reopening the
        // same person, in any letter case, keeps them. Switching to someone else drops them.
        if (!string.Equals(_currentDmUsername, username, StringComparison.OrdinalIgnoreCase))
        {
            ClearPendingDmPicture();
            // This does nothing while a file is uploading, so changing conversation mid-upload
            // leaves that file in place.
            ClearPendingDmFile();
            ShowDmBlocked(false, "");
        }

        _currentDmUsername = username;
        DmChatTitle.Text = displayNameHint ?? username;
        DmStatusText.Text = "Loading...";
        _displayedDmMessages.Clear();
        _dmShownSignature = null;
        _dmScroll?.ToBottom();

        // The refresh starts before the view switches and is only awaited at the end. Switching,
        // focusing and clearing unread marks don't wait on the network.
        var refreshTask = RefreshDmMessagesAsync();
        ShowOnlyView(DmView);
        FocusTypingBox(DmMessageTextBox);
        // This has to run after ShowOnlyView(DmView). IsOpenDmConversation only matches while the
        // DM view is visible, so running it earlier would clear nothing.
        for (var i = 0; i < _dmConversations.Count; i++)
        {
            var conversation = _dmConversations[i];
            if (conversation.HasUnread && IsOpenDmConversation(conversation))
            {
                conversation.HasUnread = false;
                _dmConversations[i] = conversation;
            }
        }
        RefreshMailMarks();

        await refreshTask;
    }

    private bool IsOpenDmConversation(DmConversationInfo conversation)
    {
        return _currentDmUsername is not null && DmView.Visibility == Visibility.Visible &&
               string.Equals(conversation.Username, _currentDmUsername, StringComparison.OrdinalIgnoreCase);
    }

    private static System.Windows.Media.Brush ColorBrushFromHex(string hex)
    {
        try
        {
            // ConvertFromString throws on text it can't read. Both that and a non-colour result
            // fall back to CornflowerBlue.
            return System.Windows.Media.ColorConverter.ConvertFromString(hex) is System.Windows.Media.Color color
                ? new SolidColorBrush(color)
                : System.Windows.Media.Brushes.CornflowerBlue;
        }
        catch
        {
            return System.Windows.Media.Brushes.CornflowerBlue;
        }
    }

    private async void SendDm_Click(object sender, RoutedEventArgs e)
    {
        await SendCurrentDmAsync();
    }

    private async void DmMessageTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await SendCurrentDmAsync();
        }
        else if (e.Key == System.Windows.Input.Key.Escape && _dmReplyingTo is not null)
        {
            e.Handled = true;
            CancelDmReply();
        }
    }

    private async Task SendCurrentDmAsync()
    {
        var text = DmMessageTextBox.Text.Trim();
        if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null) return;
        // Nothing else goes out while a file is still uploading.
        if (_dmFileSending) return;
        if (string.IsNullOrEmpty(text) && _pendingDmPicture is null && _pendingDmFile is null) return;

        // whatever the result, leave the box clear so the same message can't go out twice
        DmMessageTextBox.Clear();
        // Held in a local so the send still goes to the same person if the open conversation
        // changes during the awaits below.
        var toUsername = _currentDmUsername;

        // Each outcome is true if it was sent, false if it failed, and null if nothing of that
        // kind was waiting. Only null carries on to the next step. A waiting file takes the typed
        // text with it, then a picture does, and only otherwise does the text go as a plain
        // message.
        var fileOutcome = await SendPendingDmFileAsync(toUsername, text);
        if (fileOutcome is not null)
        {
            // The typed text is put back only if the box is still empty, so anything typed during
            // the upload isn't overwritten.
            if (fileOutcome == false && text.Length > 0 && DmMessageTextBox.Text.Length == 0)
                DmMessageTextBox.Text = text;
            if (fileOutcome == true)
            {
                await RefreshDmMessagesAsync();
                RefreshDmConversationsAsync();
            }
            return;
        }

        var pictureOutcome = await SendPendingDmPictureAsync(toUsername, text);
        if (pictureOutcome is not null)
        {
            if (pictureOutcome == false && text.Length > 0)
                DmMessageTextBox.Text = text;
            if (pictureOutcome == true)
            {
                await RefreshDmMessagesAsync();
                RefreshDmConversationsAsync();
            }
            return;
        }

        try
        {
            var replyToId = TakeDmReplyId();
            var sent = await _account.AskAsync(c => c.SendDmAsync(_userId!, toUsername, text, null, null, replyToId, null));
            if (!sent.Success)
            {
                DmStatusText.Text = sent.Message;
                return;
            }
            await RefreshDmMessagesAsync();
            RefreshDmConversationsAsync();
        }
        catch (Exception ex)
        {
            DmStatusText.Text = "Couldn't send: " + ex.Message;
        }
    }

    private void ProfileFromMember_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<MemberRowView>(sender) is { } member)
            Dispatcher.InvokeAsync(() => ShowMemberCard(member), DispatcherPriority.Input);
    }

    private void ProfileFromFriend_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<FriendInfo>(sender) is { } friend)
            Dispatcher.InvokeAsync(() => ShowFriendCard(friend), DispatcherPriority.Input);
    }

    private async void BlockFromMember_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<MemberRowView>(sender) is not { IsYou: false } member) return;
        // The account name is preferred, with the username used when it's empty. The same choice
        // is made when starting a DM.
        var toBlock = member.Account.Length > 0 ? member.Account : member.Username;
        await BlockAsync(null, toBlock, member.DisplayText.Length > 0 ? member.DisplayText : member.Username);
    }

    // Blocking asks first: it also ends a friendship, and there is no undoing it from the same menu.
    private async Task BlockAsync(string? userId, string username, string shownName)
    {
        if (string.IsNullOrEmpty(_userId)) return;

        var answer = MessageBox.Show(
            $"Block {shownName}?\n\n" +
            "They're taken off your friends, and you won't get direct messages or friend requests from them.",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            // No user id is passed, so the block is made by username alone.
            var (success, message, _) = await _account.AskAsync(c => c.BlockUserAsync(_userId, userId, username, true));
            MessageBox.Show(success ? shownName + " is blocked." : message, "MIVOVO", MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch
        {
            MessageBox.Show(ServiceDidNotAnswer, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Friends are refreshed whenever the service answered, including when it refused. They
        // aren't refreshed when the service couldn't be reached.
        await RefreshFriendsAsync();
    }

    private async void SendDmFromFriend_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<FriendInfo>(sender) is not { } friend) return;
        await StartDmByUsernameAsync(friend.Username);
    }

    private async void RemoveFriend_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<FriendInfo>(sender) is not { } friend || string.IsNullOrEmpty(_userId)) return;

        var answer = MessageBox.Show(
            $"Remove {friend.DisplayName} from your friends?\n\n" +
            "You'll both stop seeing each other in your friends lists. Your Direct Messages stay, and you can add them again later.",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            var removed = await _account.AskAsync(c => c.RemoveFriendAsync(_userId, friend.UserId));
            if (!removed.Success)
            {
                MessageBox.Show(removed.Message, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch
        {
            MessageBox.Show(
                "Couldn't remove them just now - check your connection and try again. " +
                "(If this keeps happening, the service may need updating.)",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await RefreshFriendsAsync();
    }

    private async void SendDmFromMember_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<MemberRowView>(sender) is not { } member) return;
        if (member.IsYou) return;
        await StartDmByUsernameAsync(member.Account.Length > 0 ? member.Account : member.Username);
    }

    private async void SendDmFromVoiceTile_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<VoiceParticipantView>(sender) is not { } participant) return;
        await StartDmByUsernameAsync(participant.Name);
    }

    private async void SendDmFromChatMessage_Click(object sender, RoutedEventArgs e)
    {
        if (RightClickedItem<ChatMessage>(sender) is not { } message) return;
        await StartDmByUsernameAsync(message.User);
    }

    // A ContextMenu belongs to the whole control it is attached to and isn't allowed to be shared
    // between rows; rather than clone one per row or reach for a popup, every row shares one menu and
    // remembers which item was right-clicked so a menu item's handler knows which one to act on.
    private void RememberRightClickedItem(object sender, ContextMenuEventArgs e)
    {
        _lastRightClickedItem = e.OriginalSource switch
        {
            FrameworkElement fe => fe.DataContext,
            FrameworkContentElement fce => fce.DataContext,
            _ => null
        };
    }

    /// <summary>
    /// Look in order at the menu item's own data, then the control the menu opened on, then the
    /// remembered right-clicked row. The last one is the fallback for the shared menu.
    /// </summary>
    private T? RightClickedItem<T>(object sender) where T : class
    {
        if (sender is not MenuItem menuItem) return null;
        if (menuItem.DataContext is T fromDataContext) return fromDataContext;
        if (menuItem.Parent is ContextMenu { PlacementTarget: FrameworkElement placementTarget } &&
            placementTarget.DataContext is T fromTarget) return fromTarget;
        return _lastRightClickedItem as T;
    }

    private static DirectMessageInfo? DmOf(object? sender)
        => (sender as FrameworkElement)?.DataContext as DirectMessageInfo;

    private void DmMessage_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var message = DmOf(sender);
        // && binds tighter than ||. The menu is suppressed when there's no message, or when it
        // can't be changed and has no text either.
        if (message is null || !message.CanChange && string.IsNullOrWhiteSpace(message.Text))
            e.Handled = true;
    }

    private void EditDm_Click(object sender, RoutedEventArgs e)
    {
        if (DmOf(sender) is { CanChange: true } message) StartEditingDm(message);
    }

    // Edit in place: the message itself turns into a little text box, holding its current words,
    // right where it is - no separate dialog to find it in.
    private void StartEditingDm(DirectMessageInfo message)
    {
        // Only one message can be rewritten at a time; starting on another cancels whatever was
        // half-written on the last one rather than leaving several boxes open at once.
        foreach (var other in _displayedDmMessages.Where(m => m.IsEditing && !ReferenceEquals(m, message)))
            other.IsEditing = false;
        message.EditDraft = message.Text;
        message.IsEditing = true;
    }

    // A list row's edit box takes the cursor as it's shown - its own box, whichever row it happens to be.
    private void DmEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // only the box that just became visible should take the cursor - never any other box that
        // happens to be showing at the same time
        if (sender is not TextBox box || e.NewValue is not bool shown || !shown) return;

        // Focus is posted at Input priority rather than taken inside the visibility change, so the
        // box is ready to receive it and the caret lands after the existing text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }), DispatcherPriority.Input);
    }

    private async void DmEditBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: DirectMessageInfo message }) return;

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            message.IsEditing = false;
            DmMessageTextBox.Focus();
            return;
        }

        // Shift+Enter doesn't save. The key is left to the edit box.
        if (e.Key != System.Windows.Input.Key.Return ||
            System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) return;

        e.Handled = true;
        var newText = message.EditDraft.Trim();
        // The edit box closes before the request, so it stays closed even if saving fails. The
        // refresh at the end puts back whatever the service holds.
        message.IsEditing = false;
        DmMessageTextBox.Focus();

        // Text that's unchanged apart from surrounding whitespace sends nothing.
        if (newText == message.Text.Trim()) return;

        // Saving an edit down to nothing at all isn't kept as an empty bubble sitting there - it's
        // deleted, which is what emptying it plainly means, unless there's still a picture in it.
        if (newText.Length == 0 && message.Image is null)
        {
            await ConfirmAndDeleteDmAsync(message);
            return;
        }

        if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null) return;
        // Captured before the await so the edit goes to the conversation the message was in.
        var withUsername = _currentDmUsername;
        try
        {
            var changed = await _account.AskAsync(c => c.EditDmAsync(_userId, withUsername, message.Id, newText));
            if (!changed.Success)
                throw new InvalidOperationException(changed.Message);
            message.Text = newText;
        }
        catch (Exception ex)
        {
            ShowDmChangeProblem(ex, "edit");
        }
        // This runs after success and failure alike, so the list ends up matching the service.
        await RefreshDmMessagesAsync();
    }

    // Up arrow in an empty message box - the same shortcut everything else offers for fixing the last
    // thing you sent - rather than needing to find the message you want to change and reach for its
    // menu. Only ever picks up your own most recent message, since that's the only kind you can edit.
    private bool TryEditLastOwnDm()
    {
        // It only acts when the box is empty, so Up still moves the caret through typed text. It
        // returns false when it did nothing.
        if (DmMessageTextBox.Text.Length > 0) return false;
        var last = _displayedDmMessages.LastOrDefault(m => m.CanChange);
        if (last is null) return false;
        StartEditingDm(last);
        // Layout runs first so the edit box exists before the list is scrolled to the bottom.
        DmMessagesList.UpdateLayout();
        _dmScroll?.ToBottom();
        return true;
    }

    private async void DeleteDm_Click(object sender, RoutedEventArgs e)
    {
        var message = DmOf(sender);
        if (message is null || !message.CanChange) return;

        // Holding Shift while clicking the bin skips the "are you sure?" and deletes straight away -
        // a faster path for people deleting lots of messages, while the confirmation is still the
        // default for anyone just clicking through.
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
        {
            await DeleteDmAsync(message);
            return;
        }

        await ConfirmAndDeleteDmAsync(message);
    }

    private async Task ConfirmAndDeleteDmAsync(DirectMessageInfo message)
    {
        if (!message.CanChange) return;

        // Long messages are cut for the question. A 100-character message shows its first 80
        // characters followed by "...".
        var preview = message.Text.Length > 80 ? message.Text[..80] + "..." : message.Text;
        // A picture with no words would otherwise show as an empty quote.
        if (preview.Length == 0 && message.Image is not null) preview = "(a picture)";

        var answer = MessageBox.Show(
            $"Delete this message?\n\n\"{preview}\"\n\n" +
            "It's gone for both of you, and can't be brought back. (Tip: hold Shift when you click the bin to skip this question.)",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        await DeleteDmAsync(message);
    }

    private async Task DeleteDmAsync(DirectMessageInfo message)
    {
        if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null) return;
        var withUsername = _currentDmUsername;
        try
        {
            var deleted = await _account.AskAsync(c => c.DeleteDmAsync(_userId, withUsername, message.Id));
            if (!deleted.Success)
                throw new InvalidOperationException(deleted.Message);
            _displayedDmMessages.Remove(message);
        }
        catch (Exception ex)
        {
            ShowDmChangeProblem(ex, "delete");
        }
        await RefreshDmMessagesAsync();
        RefreshDmConversationsAsync();
    }

    private static void ShowDmChangeProblem(Exception ex, string what)
        => MessageBox.Show(ex is InvalidOperationException && ex.Message.Length > 0
                ? ex.Message
                : "Couldn't " + what + " that message just now - check your connection and try again. " +
                  "(If this keeps happening, the service may need updating.)",
            "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);

    private void NoteDmFileLimits(DmMessagesPayload result)
    {
        // An older service doesn't make files at all, and an even older one doesn't know how to
        // answer the question - so the button only ever appears once this has been confirmed true.
        _dmFilesAllowed = result.Files && result.MaxFileBytes > 0;
        // A zero or missing limit keeps the previous value rather than setting it to nothing.
        if (result.MaxFileBytes > 0)
            _dmMaxFileBytes = result.MaxFileBytes;
        if (result.FileChunkBytes > 0)
            _dmFileChunkBytes = result.FileChunkBytes;
    }

    private string? WhyNoDmFiles()
    {
        if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null) return "Open a conversation first.";
        if (!_dmFilesAllowed) return "The MIVOVO service needs updating before files can be sent in Direct Messages.";
        if (_dmFileSending) return "A file is already on its way - wait for it to finish.";
        return null;
    }

    private bool CanSendDmFiles => WhyNoDmFiles() is null && DmView.Visibility == Visibility.Visible;

    private void UploadDmFile_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = false;
        if (!CanSendDmFiles) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a file to send",
            Filter = "All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        StageDmFile(dialog.FileName);
    }

    // Showing the file in the compose area is not uploading it - the upload only starts when it's
    // sent, so pressing Escape or changing conversation simply discards it.
    private void StageDmFile(string path)
    {
        // Nothing new can be staged while an upload is running.
        if (_dmFileSending) return;

        FileInfo info;
        try { info = new FileInfo(path); }
        catch { return; }
        if (!info.Exists)
            return;

        if (info.Length == 0)
        {
            MessageBox.Show("That file is empty.", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The limit is checked here, at staging, against the last limit the service reported.
        if (info.Length > _dmMaxFileBytes)
        {
            MessageBox.Show(
                $"\"{info.Name}\" is {DmFileInfo.DescribeSize(info.Length)} - files in Direct Messages can be up to {_dmMaxFileBytes / (1024 * 1024)} MB.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only one thing waits in the compose area at a time - a picture and a file together
        // would otherwise have nowhere sensible to go when the message was sent.
        ClearPendingDmPicture();

        _pendingDmFile = path;
        DmPendingFileText.Text = info.Name + "  ·  " + DmFileInfo.DescribeSize(info.Length);
        DmPendingFileHint.Text = "Press Enter to send it - type a message first if you'd like one with it.";
        DmPendingFileHint.Visibility = Visibility.Visible;
        DmPendingFileProgress.Visibility = Visibility.Collapsed;
        DmPendingFileBar.Visibility = Visibility.Visible;
        DmMessageTextBox.Focus();
    }

    private void RemovePendingDmFile_Click(object sender, RoutedEventArgs e)
    {
        if (_dmFileSending)
        {
            // Cancel the upload rather than removing it while it's still going.
            _dmFileCancel?.Cancel();
            return;
        }
        ClearPendingDmFile();
    }

    private void ClearPendingDmFile()
    {
        // The file can't be dropped mid-upload; that goes through cancelling instead.
        if (_dmFileSending) return;
        _pendingDmFile = null;
        DmPendingFileProgress.Visibility = Visibility.Collapsed;
        DmPendingFileBar.Visibility = Visibility.Collapsed;
    }

    private async void DownloadDmFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DirectMessageInfo { File: { Removed: false } @file } message }) return;
        if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null) return;

        if (_dmFileStates.TryGetValue(file.Id, out var state) && state.Item3)
            return; // already on its way - don't start it a second time

        // Only a kind of file that can run programs is asked about - anything else saves straight
        // away, since making people confirm a Word document would just teach them to click through.
        if (DmFileInfo.IsRisky(file.Name))
        {
            var who = message.IsMine ? "you" : string.IsNullOrEmpty(message.FromDisplayName) ? message.FromUsername : message.FromDisplayName;
            var answer = MessageBox.Show(
                $"\"{file.Name}\" is a kind of file that can run programs on your PC.\n\n" +
                $"Only open it if you trust {who} and were expecting it. Save it anyway?",
                "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
        }

        var extension = Path.GetExtension(file.Name);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the file",
            FileName = file.Name,
            Filter = extension.Length > 1
                ? extension.TrimStart('.').ToUpperInvariant() + " file|*" + extension + "|All files|*.*"
                : "All files|*.*",
            OverwritePrompt = true
        };
        // Offer the same place a browser would, rather than wherever this app last happened to look.
        try
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // If there's no Downloads folder, the dialog keeps its own default.
            if (Directory.Exists(downloads)) dialog.InitialDirectory = downloads;
        }
        catch { }
        if (dialog.ShowDialog(this) != true) return;

        await DownloadDmFileAsync(file, _currentDmUsername, dialog.FileName);
    }

    private async Task DownloadDmFileAsync(DmFileInfo file, string withUsername, string destination)
    {
        // Read once up front and held for every chunk request of this download.
        var me = _userId!;
        // Chunks go to a side file next to the destination. The chosen name is only written once
        // every byte has arrived, so a failed download never leaves a half-file under it.
        var temporary = destination + ".mivovo-download";
        SetDmFileState(file.Id, "Downloading...  0%", null, true);

        try
        {
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                long offset = 0;
                // If the size is zero the loop never runs, and an empty file is saved.
                var size = file.Size;
                while (offset < size)
                {
                    // Copy the offset into a fresh local on each pass. The lambda captures a
                    // variable, not a value, and offset keeps growing while the request is still
                    // in flight.
                    var at = offset;
                    var part = await _account.AskAsync(
                        c => c.GetDmFileChunkAsync(me, withUsername, file.Id, at), DmFileChunkTimeout);
                    if (part.Missing)
                    {
                        // The whole thing is only ever written to the destination once, complete, so
                        // this temporary file is thrown away here rather than renamed over anything.
                        output.Close();
                        TryDeleteFile(temporary);
                        SetDmFileState(file.Id, "That file is no longer available - it was removed to save space.", null, false);
                        return;
                    }

                    var data = Convert.FromBase64String(part.Data ?? "");
                    // An empty chunk before the expected size means the offset would never move,
                    // so the loop would spin forever. It's treated as a broken download instead. A
                    // null Data ends up here too.
                    if (data.Length == 0)
                        throw new IOException("The download stopped part-way.");
                    // The loop bound can change part-way through. Once the service reports a size,
                    // it replaces the one listed on the message.
                    if (part.Size > 0) size = part.Size; // authoritative once the service has seen it

                    await output.WriteAsync(data);
                    offset += data.Length;
                    // Max(1, size) keeps a zero size from dividing by zero, and Min caps the
                    // figure if more arrives than expected. For example, 3,000,000 of 4,000,000
                    // bytes shows "75%".
                    SetDmFileState(file.Id, $"Downloading...  {Math.Min(100, offset * 100 / Math.Max(1, size))}%", null, true);
                }
            }

            // overwrite is fine here because the save dialog has already asked about replacing an
            // existing file.
            File.Move(temporary, destination, overwrite: true);
            MarkAsDownloaded(destination);
            SetDmFileState(file.Id, "Saved to " + Path.GetDirectoryName(destination), destination, false);
        }
        catch (Exception ex)
        {
            // Any failure, including a bad base64 chunk, removes the partial side file. The
            // destination is left as it was.
            TryDeleteFile(temporary);
            SetDmFileState(file.Id, "The download didn't finish: " + ex.Message, null, false);
        }
    }

    // Marks where the file came from, so Windows asks about it when it's opened rather than
    // trusting it - the same thing a browser's Save does. Best-effort only: a filesystem that
    // can't keep alternate data streams just misses the mark, which isn't worth failing over.
    private static void MarkAsDownloaded(string path)
    {
        try
        {
            // ZoneId=3 is the Internet zone, the same mark a browser leaves on a downloaded file.
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private void ShowDmFileInFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkContentElement)?.DataContext is not DirectMessageInfo { FileSavedPath: { } path }) return;
        try
        {
            // /select opens the folder with the file highlighted. If the file has since gone, just
            // the folder is opened, provided it still exists.
            if (File.Exists(path))
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else
            {
                var folder = Path.GetDirectoryName(path);
                if (folder is not null && Directory.Exists(folder))
                    Process.Start("explorer.exe", "\"" + folder + "\"");
            }
        }
        catch { }
    }
}
