using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow
{
    private Task StagePictureFileAsync(string path) =>
        StagePictureAsync(() =>
        {
            var info = new FileInfo(path);
            // A file this large can't possibly end up as a small JPEG, so don't
            // read the whole thing into memory just to say so.
            if (info.Length > 64L * 1024 * 1024)
            {
                throw new PicturePreparer.PictureProblem("That file is far too big to be a picture MIVOVO can send.");
            }
            // This runs inside the Task.Run in StagePictureAsync, so the file is read off the UI
            // thread.
            return File.ReadAllBytes(path);
        }, display: Path.GetFileName(path));

    /// <summary>
    /// Puts a picture in the tray above the message box, preparing it on a
    /// background thread.
    /// </summary>
    private async Task StagePictureAsync(Func<byte[]> read, string display)
    {
        // Captured once, so the limits used stay the same even if new features arrive during
        // preparation.
        var features = _serverFeatures;
        if (features is null)
        {
            return; // No picture limits known for this server.
        }

        PendingPictureText.Text = "Getting the picture ready...";
        PendingPictureHint.Visibility = Visibility.Collapsed;
        PendingPictureThumb.Source = null;
        PendingPictureBar.Visibility = Visibility.Visible;
        _pendingPicture = null;
        // Every stage and every clear bumps this counter. A result is applied only if nothing
        // newer has happened since it started.
        var staging = ++_pictureStaging;

        try
        {
            var prepared = await Task.Run(() => PicturePreparer.Prepare(read(), features.MaxPictureBytes, features.MaxPreviewBytes));
            if (staging != _pictureStaging) return; // removed, or another picture staged since
            _pendingPicture = prepared;
            PendingPictureThumb.Source = prepared.Thumbnail;
            PendingPictureText.Text = $"{display}  ·  {prepared.Width} x {prepared.Height}  ·  {DescribeSize(prepared.Picture.Length)}";
            PendingPictureHint.Visibility = Visibility.Visible;
            MessageTextBox.Focus();
        }
        catch (Exception ex)
        {
            // Errors from a staging that was replaced or removed are dropped silently too.
            if (staging != _pictureStaging) return;
            ClearPendingPicture();
            MessageBox.Show(
                ex is PicturePreparer.PictureProblem ? ex.Message : $"That picture couldn't be used: {ex.Message}",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RemovePendingPicture_Click(object sender, RoutedEventArgs e) => ClearPendingPicture();

    private void ClearPendingPicture()
    {
        // Bumping the counter makes any preparation still running discard its result.
        _pictureStaging++;
        _pendingPicture = null;
        PendingPictureThumb.Source = null;
        PendingPictureHint.Visibility = Visibility.Collapsed;
        PendingPictureBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sends the staged picture with <paramref name="text"/> as its description.
    /// Returns false if there's nothing staged to send.
    /// </summary>
    private async Task<bool> SendPendingPictureAsync(string text)
    {
        var pending = _pendingPicture;
        if (pending is null || !CanPostPictures)
        {
            return false;
        }

        // Cleared before the await, so a second send while this one is in flight finds nothing
        // staged.
        ClearPendingPicture();
        SetConnectionStatus("Sending picture...");

        try
        {
            await _chatClient.SendChatWithPictureAsync(_currentTextChannel, text, pending.Picture, pending.Preview, TakeReplySeq());
            SetConnectionStatus($"Connected to {_currentHost}");
        }
        catch (Exception ex)
        {
            SetConnectionStatus($"The picture couldn't be sent: {ex.Message}");
        }

        // True means a picture was taken for sending, even if sending then failed; the error shows
        // in the status.
        return true;
    }

    private static string DescribeSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / (1024.0 * 1024.0):0.0} MB";

    // -------- Showing and loading pictures in the chat ------------------------

    /// <summary>
    /// Only marks the state of a message's picture; the loading itself is done
    /// for the displayed messages (see <see cref="LoadVisiblePictures"/>).
    /// </summary>
    private static void PreparePictureDisplay(ChatMessage message)
    {
        if (message.Image is null)
        {
            return;
        }

        // An id the cache rejects is marked unavailable and never fetched.
        if (!PictureCache.IsValidId(message.Image.Id))
        {
            message.PictureStatus = "Picture no longer available";
            return;
        }

        // Only sets the status when none is set yet, so an earlier error isn't overwritten.
        if (message.PicturePreview is null && message.PictureStatus.Length == 0)
        {
            message.PictureStatus = "Loading picture...";
        }
    }

    private void LoadVisiblePictures()
    {
        foreach (var message in _displayedMessages)
        {
            // PictureLoading stops repeated passes from starting a second fetch for the same
            // message.
            if (message.Image is not null
                && message.PicturePreview is null
                && !message.PictureLoading
                && PictureCache.IsValidId(message.Image.Id)
                && message.PictureStatus != "Picture no longer available")
            {
                _ = LoadPreviewAsync(message);
            }
        }
    }

    private async Task LoadPreviewAsync(ChatMessage message)
    {
        var id = message.Image!.Id; // null-forgiving: guarded by the caller
        message.PictureLoading = true;
        try
        {
            // full: false fetches only the preview.
            var (bytes, missing) = await GetPictureAsync(id, full: false);
            if (missing)
            {
                message.PictureStatus = "Picture no longer available";
                return;
            }

            // A decode that fails isn't a missing picture - say so, so the next
            // LoadVisiblePictures pass can try again instead of leaving
            // "Loading picture..." up forever.
            var preview = bytes is null ? null : await Task.Run(() => PicturePreparer.Decode(bytes));
            if (preview is null)
            {
                // Any status other than "Picture no longer available" lets the next
                // LoadVisiblePictures pass try again.
                message.PictureStatus = "Couldn't load this picture - it'll be tried again.";
                return;
            }

            message.PicturePreview = preview;
            message.PictureStatus = "";
        }
        finally
        {
            message.PictureLoading = false;
        }
    }

    /// <summary>
    /// A picture's bytes and state - from the cache if it's there, otherwise off
    /// the server (limited by a shared gate on concurrent fetches).
    /// `Missing` means the server no longer has it; `Bytes` null with Missing
    /// false means the fetch itself failed, and may be worth trying again.
    ///
    /// The disk reads here, and the decode that usually follows in the
    /// callers, happen off the UI thread.
    /// </summary>
    private async Task<(byte[]? Bytes, bool Missing)> GetPictureAsync(string id, bool full)
    {
        var cached = await Task.Run(() => _pictureCache.Get(id, full));
        if (cached is not null)
        {
            return (cached, false);
        }
        // Being offline counts as a failed fetch (Missing false), not a gone picture, so it can be
        // retried.
        if (!_chatClient.IsConnected)
        {
            return (null, false);
        }

        // The Release in finally returns the slot even when the request throws.
        await _pictureFetches.WaitAsync();
        try
        {
            var fetched = await _chatClient.RequestPictureAsync(id, full);
            if (fetched.Data is { } data)
            {
                // Off the UI thread: a full picture can be large.
                _ = Task.Run(() => _pictureCache.Put(id, full, data));
            }
            return (fetched.Data, fetched.Missing);
        }
        finally
        {
            _pictureFetches.Release();
        }
    }

    // -------- The full-size viewer ---------------------------------------------

    private void Picture_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ChatMessage { Image: not null } message })
        {
            return;
        }
        OpenPictureViewer(message, message.Image, message.User, message.PicturePreview,
            () => GetPictureAsync(message.Image.Id, full: true));
    }

    private async void OpenPictureViewer(object owner, PictureInfo image, string who, ImageSource? preview,
        Func<Task<(byte[]? Bytes, bool Missing)>> fetchFull)
    {
        if (!PictureCache.IsValidId(image.Id))
        {
            return;
        }

        // _viewerMessage marks which picture the viewer is showing. It's checked after each await,
        // so a closed or switched viewer is never overwritten.
        _viewerMessage = owner;
        _viewerImage = image;
        // Stays null until the full picture has decoded, so Save and Ctrl+C stay off until then.
        _viewerBytes = null;
        PictureViewerImage.Source = preview;
        PictureViewerStatus.Text = "Loading the full picture...";
        PictureViewerTitle.Text = $"{who}  ·  {image.W} x {image.H}  ·  {DescribeSize(image.Bytes)}";
        SavePictureButton.IsEnabled = false;
        PictureViewerOverlay.Visibility = Visibility.Visible;

        (byte[]? Bytes, bool Missing) fetched;
        try
        {
            fetched = await fetchFull();
        }
        catch
        {
            fetched = (null, false);
        }
        if (_viewerMessage != owner)
        {
            return; // The viewer moved on to another picture while this loaded.
        }

        var (bytes, missing) = fetched;
        var decoded = bytes is null ? null : await Task.Run(() => PicturePreparer.Decode(bytes));
        // The decode is a second await, so the viewer may have moved on during it too.
        if (_viewerMessage != owner)
        {
            return;
        }

        if (decoded is not null)
        {
            PictureViewerImage.Source = decoded;
            PictureViewerStatus.Text = "";
            // Set only after a successful decode, so only readable bytes can be saved or copied.
            _viewerBytes = bytes;
            SavePictureButton.IsEnabled = true;
        }
        else
        {
            PictureViewerStatus.Text = missing
                ? "This picture is no longer available."
                : "The full picture couldn't be loaded. Try again in a moment.";
        }
    }

    private void SavePicture_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerBytes is null || _viewerImage is null)
        {
            return;
        }
        SavePictureBytes(_viewerBytes, _viewerImage.Kind);
    }

    private void SavePictureBytes(byte[] bytes, string kind)
    {
        // Any kind other than png or gif is saved with a .jpg name.
        var extension = kind switch { "png" => ".png", "gif" => ".gif", _ => ".jpg" };
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save a copy of the picture",
            FileName = $"mivovo-picture-{DateTime.Now:yyyy-MM-dd-HHmmss}{extension}",
            Filter = $"Picture|*{extension}"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            File.WriteAllBytes(dialog.FileName, bytes);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't save it there: {ex.Message}", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClosePictureViewer_Click(object sender, RoutedEventArgs e) => ClosePictureViewer();

    private void PictureViewerBackdrop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes the viewer, not one that bubbled up from the
        // picture.
        if (e.OriginalSource == sender)
        {
            ClosePictureViewer();
        }
    }

    private void ClosePictureViewer()
    {
        // Clearing _viewerMessage makes any OpenPictureViewer still loading return at its checks.
        _viewerMessage = null;
        _viewerImage = null;
        _viewerBytes = null;
        PictureViewerImage.Source = null;
        PictureViewerOverlay.Visibility = Visibility.Collapsed;
    }
}
