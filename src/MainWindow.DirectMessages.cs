using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

/// <summary>
/// Sending and showing add-on parts in direct messages: the picture that waits
/// above the message box, getting a picture out of the clipboard or a dragged
/// file, loading the pictures into the conversation and opening them in the
/// picture viewer. Also editing and deleting chat messages.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Keeps a file's state by its id, not with the view, and shows it on every
    /// displayed message that carries that file.
    /// </summary>
    private void SetDmFileState(string fileId, string status, string savedPath, bool busy)
    {
        // Replaces any earlier state for this file id, then refreshes every displayed message that
        // carries the file.
        _dmFileStates[fileId] = (status, savedPath, busy);

        foreach (var shown in _displayedDmMessages)
            if (shown.File?.Id == fileId) ShowDmFileState(shown);
    }

    /// <summary>
    /// Takes a file's kept state onto a message as it's drawn; a message whose
    /// file has no kept state is left as it is.
    /// </summary>
    private void ShowDmFileState(DirectMessageInfo message)
    {
        if (message.File == null || !_dmFileStates.TryGetValue(message.File.Id, out var state))
            return;
        (message.FileStatus, message.FileSavedPath, message.FileBusy) = state;
    }

    private void NoteDmPictureLimits(DmMessagesPayload result)
    {
        // A service that says it takes pictures but gives a zero limit is treated as not taking
        // them. The limits are kept either way.
        _dmPicturesAllowed = result.Pictures && result.MaxPictureBytes > 0;
        _dmMaxPictureBytes = result.MaxPictureBytes;
        _dmMaxPreviewBytes = result.MaxPreviewBytes;
    }

    /// <summary>Why a picture can't be sent right now, or null when it can be.</summary>
    private string? WhyNoDmPictures()
    {
        if (string.IsNullOrEmpty(_userId) || _currentDmUsername == null)
            return "Open a conversation first.";

        return _dmPicturesAllowed
            ? null
            : "The MIVOVO service is an older version that doesn't take pictures in Direct Messages yet. " +
              "If it's your own account server, close it and start the rebuilt one.";
    }

    /// <summary>True when a picture could be sent to the open conversation.</summary>
    private bool CanSendDmPictures => WhyNoDmPictures() == null && DmView.Visibility == Visibility.Visible;

    /// <summary>Lets a picture file be chosen and stages it for the open
    /// conversation.</summary>
    private void ChooseDmPicture()
    {
        if (!CanSendDmPictures) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture to send",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        _ = StageDmPictureFileAsync(dialog.FileName);
    }

    /// <summary>Return sends the message and Up edits your own last message;
    /// Ctrl+V with an image (or a copied picture file) on the clipboard stages
    /// it as a picture for the open conversation.</summary>
    private void DmMessageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown runs before the text box acts on the key, so handling Return here stops
        // the line break. Shift+Return falls through and inserts one.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            _ = SendCurrentDmAsync();
            return;
        }
        // Up is taken only when there's an own message to edit; otherwise the caret moves as
        // usual.
        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None && TryEditLastOwnDm())
        {
            e.Handled = true;
            return;
        }
        // HasFlag means Ctrl+Shift+V counts too. Without a conversation that takes pictures, paste
        // is left entirely to the text box.
        if (e.Key != Key.V || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || !CanSendDmPictures) return;

        // Clipboard calls can throw, for instance while another program holds the clipboard. A
        // failure before the key is marked handled leaves it to the ordinary paste.
        try
        {
            // A picture on the clipboard (screenshot, copied image). Leaving it
            // unhandled otherwise keeps ordinary text paste.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                e.Handled = true;
                // Once frozen, the bitmap can be read from the worker thread that the prepare runs
                // on.
                image.Freeze();
                _ = StageDmPictureAsync(() => PicturePreparer.FromClipboardImage(image), "Pasted picture");
                return;
            }

            // An image file copied from a file manager (Ctrl+C on a picture).
            if (Clipboard.ContainsFileDropList() &&
                Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsPictureFile) is { } path)
            {
                e.Handled = true;
                _ = StageDmPictureFileAsync(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>Lets pictures be dragged out of a file manager onto the
    /// direct-message page.</summary>
    private void DmView_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered when any dropped path is a picture or an existing file that can be sent;
        // anything else shows no-drop.
        var paths = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        bool picture = CanSendDmPictures && paths is not null && paths.Any(IsPictureFile);
        bool file = CanSendDmFiles && paths is not null && paths.Any(File.Exists);
        e.Effects = picture || file ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>A dropped picture is staged to send; any other dropped file is
    /// staged as a file; a dropped folder gets a note that it has to be zipped
    /// first.</summary>
    private void DmView_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

        // Only one item is staged. The first picture wins even when other files come with it, and
        // otherwise the first existing file.
        if (CanSendDmPictures && paths.FirstOrDefault(IsPictureFile) is { } path)
        {
            e.Handled = true;
            _ = StageDmPictureFileAsync(path);
            return;
        }
        if (CanSendDmFiles && paths.FirstOrDefault(File.Exists) is { } filePath)
        {
            e.Handled = true;
            StageDmFile(filePath);
            return;
        }
        if (paths.Any(Directory.Exists))
        {
            MessageBox.Show("Folders can't be sent - put it in a .zip first (right-click it, then Compress to ZIP file).",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The size check and the read both run inside the delegate, which StageDmPictureAsync runs on
    /// a worker thread. The limit is 64 MiB (67,108,864 bytes), and the PictureProblem message is
    /// shown as it stands.
    /// </summary>
    private Task StageDmPictureFileAsync(string path) =>
        StageDmPictureAsync(() =>
        {
            // Reject anything enormous before reading it into memory.
            if (new FileInfo(path).Length > 64 * 1024 * 1024)
                throw new PicturePreparer.PictureProblem("That file is far too big to be a picture MIVOVO can send.");
            return File.ReadAllBytes(path);
        }, Path.GetFileName(path));

    /// <summary>Shows the chosen picture above the message box, reduced first.
    /// Picking the same limits when the prepare starts keeps the thumbnail in
    /// step with what the server advertises.</summary>
    private async Task StageDmPictureAsync(Func<byte[]> read, string name)
    {
        // The limits are copied before the await, so one prepare uses a single pair of limits even
        // if they change in the meantime.
        int maxPicture = _dmMaxPictureBytes;
        int maxPreview = _dmMaxPreviewBytes;

        DmPendingPictureText.Text = "Getting the picture ready...";
        DmPendingPictureHint.Visibility = Visibility.Collapsed;
        DmPendingPictureThumb.Source = null;
        DmPendingPictureBar.Visibility = Visibility.Visible;
        // No picture is pending while the prepare runs, so a send in the meantime carries none.
        _pendingDmPicture = null;
        ClearPendingDmFile(); // a message holds one attachment, not two
        // Each stage and each clear bumps this number, and a prepare that finishes holding an
        // older number is dropped, whether it worked or failed. For example, pasting A (5) and
        // then B (6) before A is ready throws A's result away.
        var staging = ++_dmPictureStaging;

        try
        {
            var prepared = await Task.Run(() => PicturePreparer.Prepare(read(), maxPicture, maxPreview));
            if (staging != _dmPictureStaging) return; // removed, or another picture staged since
            _pendingDmPicture = prepared;
            DmPendingPictureThumb.Source = prepared.Thumbnail;
            DmPendingPictureText.Text = $"{name}  ·  {prepared.Width} x {prepared.Height}  ·  " +
                                        $"{DescribeSize(prepared.Picture.Length)}";
            DmPendingPictureHint.Visibility = Visibility.Visible;
            DmMessageTextBox.Focus();
        }
        catch (Exception ex)
        {
            if (staging != _dmPictureStaging) return;
            ClearPendingDmPicture();
            // PictureProblem messages are written for the user and shown unchanged; other errors
            // get a prefix.
            MessageBox.Show(
                ex is PicturePreparer.PictureProblem ? ex.Message : "That picture couldn't be used: " + ex.Message,
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RemovePendingDmPicture_Click(object sender, RoutedEventArgs e) => ClearPendingDmPicture();

    private void ClearPendingDmPicture()
    {
        // Bumping the number makes any prepare still running discard its result.
        _dmPictureStaging++;
        _pendingDmPicture = null;
        DmPendingPictureThumb.Source = null;
        DmPendingPictureHint.Visibility = Visibility.Collapsed;
        DmPendingPictureBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Sends the staged picture into the open conversation, text and
    /// all in one message. Returns whether it was sent; null when no picture
    /// is staged.</summary>
    private async Task<bool?> SendPendingDmPictureAsync(string toUsername, string text)
    {
        // The picture is taken and cleared before the first await, so a second send during this
        // one can't send it again.
        var picture = _pendingDmPicture;
        // Returning null instead of false tells the caller there was no picture to send.
        if (picture is null || string.IsNullOrEmpty(_userId)) return null;

        ClearPendingDmPicture();
        string restore = DmStatusText.Text;
        DmStatusText.Text = "Sending picture...";

        try
        {
            string me = _userId;
            string? replyToId = TakeDmReplyId();
            var (sent, note, _) = await _account.AskAsync(
                client => client.SendDmAsync(me, toUsername, text, picture.Picture, picture.Preview, replyToId, null),
                DmPictureTimeout);
            // On success the earlier status comes back; on a refusal the service's note stays.
            DmStatusText.Text = sent ? restore : note;
            return sent;
        }
        catch (Exception ex)
        {
            DmStatusText.Text = "The picture couldn't be sent: " + ex.Message;
            return false;
        }
    }

    /// <summary>Downloads the picture of every shown message that doesn't have
    /// one yet; a picture that's already loading is skipped until it lands.
    /// Concurrency is limited inside <see cref="GetDmPictureAsync"/>, so a
    /// conversation full of pictures doesn't flood the connection with
    /// requests.</summary>
    private void LoadVisibleDmPictures()
    {
        string? withUsername = _currentDmUsername;
        if (withUsername is null) return;

        foreach (var message in _displayedDmMessages)
        {
            // Skips messages with no picture, with a preview already shown, or with a load in
            // progress.
            if (message.Image is null || message.PicturePreview is not null || message.PictureLoading)
                continue;

            // An impossible reference can only be stale or broken, so there's
            // nothing to wait for.
            if (!PictureCache.IsValidId(message.Image.Id))
            {
                message.PictureStatus = "Picture no longer available";
                continue;
            }
            // The status texts double as state. This exact string marks a picture as gone for good
            // and stops retries, so it has to match wherever it's set.
            if (message.PictureStatus == "Picture no longer available") continue;
            // A retry message stays while the picture loads again; only an empty status becomes
            // "Loading picture...".
            if (message.PictureStatus.Length == 0) message.PictureStatus = "Loading picture...";
            _ = LoadDmPreviewAsync(message, withUsername);
        }
    }

    private async Task LoadDmPreviewAsync(DirectMessageInfo message, string withUsername)
    {
        // Set before the first await, so another pass of LoadVisibleDmPictures skips this message.
        // It is cleared in finally so a failed load can be tried again.
        message.PictureLoading = true;
        try
        {
            var (bytes, gone) = await GetDmPictureAsync(withUsername, message.Image!.Id, full: false);
            if (gone) { message.PictureStatus = "Picture no longer available"; return; }

            // Decoding runs off the UI thread. Missing bytes and an undecodable picture both give
            // the retry message, not "gone".
            var preview = bytes is null ? null : await Task.Run(() => PicturePreparer.Decode(bytes));
            if (preview is null) { message.PictureStatus = "Couldn't load this picture - it'll be tried again."; return; }

            message.PicturePreview = preview;
            message.PictureStatus = "";
        }
        finally
        {
            message.PictureLoading = false;
        }
    }

    /// <summary>A picture's bytes: the local cache first, then the server, with
    /// no more than a few downloads running at once. The bool says a fetch was
    /// answered and the picture is definitively gone - as opposed to a failed
    /// fetch (null bytes, false gone), which means being offline for a moment
    /// and is worth trying again later.</summary>
    private async Task<(byte[]? bytes, bool gone)> GetDmPictureAsync(string withUsername, string id, bool full)
    {
        // The cache is read on a worker thread and doesn't count against the download limit. Only
        // the server fetch waits on the semaphore.
        byte[]? cached = await Task.Run(() => _pictureCache.Get(id, full));
        if (cached is not null) return (cached, false);

        string? me = _userId;
        if (string.IsNullOrEmpty(me)) return (null, false);

        await _pictureFetches.WaitAsync();
        try
        {
            var fetch = await _account.AskAsync(client => client.GetDmImageAsync(me, withUsername, id, full), DmPictureTimeout);
            if (fetch.Data is { } data)
                _ = Task.Run(() => _pictureCache.Put(id, full, data));
            return (fetch.Data, fetch.Missing);
        }
        catch
        {
            // Any exception counts as a passing failure, not as a picture that's gone.
            return (null, false);
        }
        finally
        {
            // Released in finally so a failed fetch doesn't hold a slot for good.
            _pictureFetches.Release();
        }
    }

    /// <summary>Opens a direct-message picture in the picture viewer, fetching
    /// the full-size picture from the cache or the server.</summary>
    private void DmPicture_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DirectMessageInfo { Image: { } picture } message) return;
        if (_currentDmUsername is not { } withUsername) return;

        // Uses the sender's display name, or the username when there isn't one.
        string who = string.IsNullOrEmpty(message.FromDisplayName) ? message.FromUsername : message.FromDisplayName;

        OpenPictureViewer(message, picture, who, message.PicturePreview, () =>
            GetDmPictureAsync(withUsername, picture.Id, full: true));
    }

    /// <summary>Whether the server will take edits to messages. Older services
    /// (and a momentarily missing features reply) leave the edit controls out
    /// rather than offering a command that would be silently dropped.</summary>
    private bool ServerCanEditMessages =>
        _chatClient.IsConnected && (_serverFeatures?.EditMessages ?? false);

    private void InitializeEditMessages()
    {
        _chatClient.MessageEdited += OnMessageEdited;
        _chatClient.MessageDeleted += OnMessageDeleted;
        _chatClient.MessageReactionsChanged += OnMessageReactionsChanged;
    }

    /// <summary>Re-derives what a message offers (edit, delete, the action
    /// bar), so a handler can act on the flags alone.</summary>
    private void RefreshMessageActions(ChatMessage message)
    {
        // Only chat messages with a server sequence number above 0 can be edited or deleted,
        // because edits and deletes name the message by channel and Seq.
        bool supported = ServerCanEditMessages && message.Type == "chat" && message.Seq > 0;
        bool mine = supported && IsMine(message);
        // Your own messages in a read-only channel can't be edited.
        message.CanEdit = mine && !IsReadOnlyChannel(message.Channel);
        // Anyone may delete their own message; deleting someone else's needs ManageMessages.
        message.CanDelete = supported && (mine || Can("ManageMessages"));
        // An edit in progress is closed when the message can no longer be edited.
        if (!message.CanEdit) message.IsEditing = false;
        message.HasBar = supported;
    }

    private void RefreshAllMessageActions()
    {
        foreach (var message in _allMessages)
            RefreshMessageActions(message);
    }

    private static ChatMessage? MessageOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as ChatMessage;

    // ---- editing ------------------------------------------------------------

    private void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageOf(sender) is { CanEdit: true } message)
            StartEditing(message);
    }

    private void StartEditing(ChatMessage message)
    {
        // Only one message is edited at a time. The draft is a copy, so Escape leaves the text as
        // it was.
        foreach (var other in _allMessages.Where(m => m.IsEditing && !ReferenceEquals(m, message)))
            other.IsEditing = false;
        message.EditDraft = message.Text;
        message.IsEditing = true;
    }

    /// <summary>Moves the caret to the end and takes the keys once an edit box
    /// is on screen. BeginInvoke rather than Focus at once: the freshly loaded
    /// item isn't realised yet at this point.</summary>
    private void EditMessageBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox box || e.NewValue is not true) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// async void because it's an event handler. The edit box is closed before any await.
    /// </summary>
    private async void EditMessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: ChatMessage message }) return;

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            message.IsEditing = false;
            MessageTextBox.Focus();
            return;
        }

        // Return saves, exactly as in the message box; shift-return keeps its
        // line break.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;

        e.Handled = true;
        string text = message.EditDraft.Trim();
        message.IsEditing = false;
        MessageTextBox.Focus();

        // Both sides are trimmed before comparing, so whitespace-only changes aren't sent.
        if (text == message.Text.Trim()) return;      // nothing changed
        // An edit emptied to nothing goes to the delete question instead. A message with a picture
        // can be emptied and keeps its picture.
        if (text.Length == 0 && message.Image is null)
        {
            await ConfirmAndDeleteAsync(message);     // emptied out: offer the delete
            return;
        }
        if (_chatClient.IsConnected)
            await _chatClient.EditMessageAsync(message.Channel, message.Seq, text);
    }

    /// <summary>Up in the empty message box opens your own last message for
    /// editing, the way Discord does.</summary>
    private bool TryEditLastOwnMessage()
    {
        // Works only from an empty box, so Up still moves the caret through typed text.
        if (MessageTextBox.Text.Length > 0) return false;
        var last = _displayedMessages.LastOrDefault(m => m.CanEdit);
        if (last is null) return false;

        StartEditing(last);
        // UpdateLayout makes the edit box exist before the scroll.
        MessagesList.UpdateLayout();
        ScrollChatToBottomSoon();
        return true;
    }

    // ---- deleting -----------------------------------------------------------

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageOf(sender) is not { CanDelete: true } message) return;

        // Holding shift while pressing the bin skips the question.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // CanDelete is still required; only the question is skipped.
            if (_chatClient.IsConnected)
                await _chatClient.DeleteMessageAsync(message.Channel, message.Seq);
            return;
        }
        await ConfirmAndDeleteAsync(message);
    }

    /// <summary>Asks (naming what's about to go) and then deletes - the dialog
    /// is what makes the button safe to leave where it is. Called when an edit
    /// is saved down to nothing as well: that is the other way to say "delete",
    /// and it shouldn't work silently while the button asks.</summary>
    private async Task ConfirmAndDeleteAsync(ChatMessage message)
    {
        // Checked again here because the edit path calls this without going through the button.
        if (!message.CanDelete) return;

        // Longer texts are cut to 80 characters plus "...".
        string preview = message.Text.Length > 80
            ? message.Text[..80] + "..."
            : message.Text;
        if (preview.Length == 0 && message.Image is not null) preview = "(a picture)";
        string whose = IsMine(message) ? "this message" : "this message from " + message.User;
        // No is the default button, so pressing Return doesn't delete.
        var choice = MessageBox.Show(
            $"Delete {whose}?\n\n\"{preview}\"\n\nIt's gone for everyone, and can't be brought back. " +
            "(Tip: hold Shift when you click the bin to skip this question.)",
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (choice != MessageBoxResult.Yes) return;

        if (_chatClient.IsConnected)
            await _chatClient.DeleteMessageAsync(message.Channel, message.Seq);
    }

    // ---- incoming -----------------------------------------------------------

    private ChatMessage? FindMessage(string channel, long seq) =>
        _allMessages.FirstOrDefault(m => m.Seq == seq &&
                                         string.Equals(m.Channel, channel, StringComparison.OrdinalIgnoreCase));

    private void OnMessageEdited(string channel, MessageEditedPayload edit, int generation)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Events carry the connection generation they came on. The check runs on the UI
            // thread, so an event queued before a reconnect is dropped when it finally runs.
            if (generation != _chatClient.CurrentGeneration) return;
            // The message is matched by Seq and channel, ignoring the channel's case. An edit to a
            // message not held here is ignored.
            if (FindMessage(channel, edit.Seq) is not { } message) return;

            message.Text = edit.Text;
            message.EditedAt = edit.EditedAt;
            message.Mentions = edit.Mentions;
            // Mentions can change with the text, so mention state and unread counts are worked out
            // again.
            FlagMention(message);
            UpdateUnread();
        }));
    }

    private void OnMessageDeleted(string channel, long seq, int generation)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;
            if (FindMessage(channel, seq) is not { } message) return;

            // Removed from both the full list and the displayed list.
            _allMessages.Remove(message);
            _displayedMessages.Remove(message);
            UpdateUnread();
        }));
    }
}
