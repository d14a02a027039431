using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mivovo.Models;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace Mivovo
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens a conversation with the member named on the row, using their account when it has
        /// one and their username otherwise; your own row does nothing here.
        /// </summary>
        private async void MemberMailMark_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not MemberRowView member || member.IsYou) return;
            // Marked handled so the click stops here and isn't taken as a click on the row as
            // well.
            e.Handled = true;
            await StartDmByUsernameAsync(member.Account.Length > 0 ? member.Account : member.Username);
        }

        /// <summary>
        /// A click on your own row shows your card; a click on anyone else's row opens a
        /// conversation with them.
        /// </summary>
        private async void MemberRow_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not MemberRowView member) return;
            // The mail mark answers its own clicks, so the row leaves those alone.
            if (IsOnMailMark(e.OriginalSource as DependencyObject, sender as DependencyObject)) return;
            e.Handled = true;
            if (member.IsYou)
            {
                ShowMemberCard(member);
                return;
            }
            // Any card still open from before is shut when a conversation is opened.
            MemberCardPopup.IsOpen = false;
            await StartDmByUsernameAsync(member.Account.Length > 0 ? member.Account : member.Username);
        }

        /// <summary>
        /// A member's card by the mouse: their picture, name, account, role and level.
        /// </summary>
        private void ShowMemberCard(MemberRowView member)
        {
            var role = new System.Windows.Controls.TextBlock { Text = member.RoleName, Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 8, 0, 0) };
            // The level pill is added only when the member has a level text.
            if (member.LevelText is not { } level)
            {
                ShowPersonCard(member, member.NameBrush, member.DisplayText, member.Account, role);
                return;
            }
            var pill = LevelPill(level, member.LevelBrush, member.LevelForeground);
            pill.ToolTip = member.LevelTip;
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.Margin = new Thickness(0, 8, 0, 0);
            ShowPersonCard(member, member.NameBrush, member.DisplayText, member.Account, role, pill);
        }

        /// <summary>
        /// The card of a member or a friend, by the mouse: their picture, name and @account, then the caller's lines.
        /// </summary>
        private void ShowPersonCard(object person, Brush nameBrush, string displayName, string account, params UIElement[] lines)
        {
            var picture = new System.Windows.Controls.ContentControl
            {
                Content = person, ContentTemplate = (DataTemplate)FindResource("Avatar"),
                Width = 64, Height = 64, FontSize = 26, HorizontalAlignment = HorizontalAlignment.Left
            };
            var name = new System.Windows.Controls.TextBlock { Foreground = nameBrush, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
            EmojiText.SetLabel(name, displayName);

            var card = new System.Windows.Controls.StackPanel();
            card.Children.Add(picture);
            card.Children.Add(name);
            // The @account line is left out when there's no account, so the caller's lines follow
            // the name directly.
            if (account.Length > 0)
                card.Children.Add(new System.Windows.Controls.TextBlock { Text = "@" + account, Foreground = StatusLook.DimName, FontSize = 13 });
            foreach (UIElement line in lines)
                card.Children.Add(line);

            // Closed first, so setting IsOpen to true below reopens it with the new card even when
            // a card is already showing.
            MemberCardPopup.IsOpen = false;
            MemberCardPopup.Child = new System.Windows.Controls.Border
            {
                Width = 260,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(0x22, 0x27, 0x33)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x33, 0x40)),
                BorderThickness = new Thickness(1),
                Child = card
            };
            MemberCardPopup.IsOpen = true;
        }

        // Whether a click on a member row landed on its mail mark (Tag "mail"), which answers it on its own.
        private static bool IsOnMailMark(DependencyObject? from, DependencyObject? row)
        {
            // Text elements such as a Run aren't Visual, so the walk falls back to their logical
            // parent. It stops at the row, so marks outside this row never count.
            for (DependencyObject? at = from; at != null && at != row; at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
                if (at is FrameworkElement { Tag: "mail" }) return true;
            return false;
        }

        // A member who sent you direct messages you haven't read gets the mail mark on their row.
        private void RefreshMailMarks()
        {
            // Your own row never gets the mark. Names are compared without regard to case, and
            // against the same account the row opens conversations with.
            foreach (MemberRowView member in _members)
                member.HasMail = !member.IsYou && _dmConversations.Any(c => c.HasUnread && string.Equals(c.Username, AccountOf(member), StringComparison.OrdinalIgnoreCase));
        }

        private async void MyTradeItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not MyTradeItem item) return;
            RecentServerView? server = _serverRail.FirstOrDefault(s => s.ServerId == item.ServerId);
            if (server == null)
            {
                ShowMyTradesStatus("Couldn't find " + item.ServerName + " in your server list.");
                return;
            }
            // Already on that server with the listing loaded: open it at once, with no server
            // switch.
            if (string.Equals(server.Host, _currentHost, StringComparison.OrdinalIgnoreCase)
                && server.Port == _currentPort
                && _trades != null
                && _trades.Listings.Any(l => l.Id == item.Id))
            {
                OpenTradeHub(item.Id);
                return;
            }
            // Remembers the listing to open once the server is reached. The entry expires 30
            // seconds from now.
            _openListingOnArrival = (server.Host, server.Port, item.Id, DateTime.UtcNow.AddSeconds(30));
            ShowMyTradesStatus("Opening " + item.ServerName + "'s Trade Hub...");
            await GoToRailServerAsync(server);
        }

        private async Task RefreshDmMessagesAsync()
        {
            // The name is captured so the check after the await compares against the conversation
            // that was open when the request went out.
            if (string.IsNullOrEmpty(_userId) || _currentDmUsername == null) return;
            string withUsername = _currentDmUsername;
            // Stamped before the request rather than after, so the time counts from when the fetch
            // began.
            _dmMessagesFetchedUtc = DateTime.UtcNow;
            try
            {
                DmMessagesPayload result = await _account.AskAsync<DmMessagesPayload>(c => c.GetDmMessagesAsync(_userId, withUsername));
                // Another conversation was opened meanwhile: this answer isn't for it.
                if (!string.Equals(_currentDmUsername, withUsername, StringComparison.OrdinalIgnoreCase)) return;
                if (!result.Success)
                {
                    DmStatusText.Text = result.Message;
                    return;
                }
                _currentDmUserId = result.WithUserId;
                NoteDmPictureLimits(result);
                NoteDmFileLimits(result);
                DmChatTitle.Text = result.WithDisplayName;
                DmStatusText.Text = "@" + result.WithUsername;
                // Must come after the status line is set, because it appends the blocked note to
                // that text.
                ShowDmBlocked(result.YouBlocked, result.WithDisplayName);

                BitmapImage? theirAvatar = null;
                if (!string.IsNullOrEmpty(result.WithAvatarBase64) && TryDecodeAvatar(result.WithAvatarBase64, out BitmapImage decoded))
                    theirAvatar = decoded;
                Brush theirBrush = string.IsNullOrEmpty(result.WithNameColor) ? Brushes.CornflowerBlue : ColorBrushFromHex(result.WithNameColor);

                // Don't rebuild the list under an edit in progress.
                if (_displayedDmMessages.Any(m => m.IsEditing)) return;

                // The signature sums up everything shown on screen. When none of it has changed,
                // the list isn't rebuilt. A removed file adds "x" to its id, so a removal alone
                // still changes it; edits add their ticks, and 0 when unedited.
                DirectMessageInfo? last = result.Messages.LastOrDefault();
                string pictures = string.Join(",", result.Messages.Select(m => m.Image?.Id ?? ""));
                string files = string.Join(",", result.Messages.Select(m => m.File != null ? m.File.Id + (m.File.Removed ? "x" : "") : ""));
                string edits = string.Join(",", result.Messages.Select(m => m.Id + ":" + (m.EditedAtUtc?.Ticks ?? 0L)));
                string reactions = string.Join(",", result.Messages.Select(m => m.Reactions != null
                    ? string.Join("+", m.Reactions.Select(r => r.Emoji + ":" + string.Join("/", r.UserIds)))
                    : ""));
                string signature = $"{result.Messages.Count}|{last?.SentAtUtc:o}|{last?.Text}|{result.WithNameColor}|{result.WithAvatarBase64?.Length}|{pictures}|{files}|{edits}|{reactions}";
                if (signature == _dmShownSignature) return;

                // A null signature means nothing has been shown yet. That first show scrolls to
                // the bottom, and so does a refresh whose last message is yours.
                bool firstShow = _dmShownSignature == null;
                _dmShownSignature = signature;
                _displayedDmMessages.Clear();
                foreach (DirectMessageInfo message in result.Messages)
                {
                    message.IsMine = message.FromUserId == _userId;
                    message.NameBrush = message.IsMine ? ColorBrushFromHex(_settings.NameColor) : theirBrush;
                    // Picture order: your own picture, then their decoded avatar, then one found
                    // by display name. Any picture hides the initials.
                    if (message.IsMine && YourAvatar.Fill is ImageBrush mine)
                    {
                        message.AvatarBrush = mine;
                        message.InitialVisibility = Visibility.Collapsed;
                    }
                    else if (!message.IsMine && theirAvatar != null)
                    {
                        message.AvatarBrush = new ImageBrush(theirAvatar) { Stretch = Stretch.UniformToFill };
                        message.InitialVisibility = Visibility.Collapsed;
                    }
                    else if (TryResolveAvatarBrush(message.FromDisplayName, out Brush resolved))
                    {
                        message.AvatarBrush = resolved;
                        message.InitialVisibility = Visibility.Collapsed;
                    }
                    ShowDmExtras(message, result.WithDisplayName);
                    ShowDmFileState(message);
                    _displayedDmMessages.Add(message);
                }
                // Pictures are loaded only after the list holds every message.
                LoadVisibleDmPictures();
                if (firstShow || last?.FromUserId == _userId)
                    _dmScroll?.ToBottom();
            }
            catch (Exception ex)
            {
                DmStatusText.Text = "Couldn't reach the account server: " + ex.Message;
            }
        }

        // While you have blocked them the box stays shut, and the header says why.
        private void ShowDmBlocked(bool blocked, string name)
        {
            // The box is turned back on whenever the answer says you haven't blocked them.
            DmMessageTextBox.IsEnabled = !blocked;
            if (blocked) DmStatusText.Text += "  ·  You've blocked " + name + ": neither of you can write here.";
        }

        // The file bar's line while a file goes out; the bar fills with the percent, and hides for none.
        private void ShowDmFileProgress(string status, double? percent)
        {
            DmPendingFileHint.Text = status;
            DmPendingFileHint.Visibility = Visibility.Visible;
            DmPendingFileProgress.Visibility = percent == null ? Visibility.Collapsed : Visibility.Visible;
            // Always a set value, never the looping bar, so the percent shows.
            DmPendingFileProgress.IsIndeterminate = false;
            DmPendingFileProgress.Value = percent ?? 0;
        }

        /// <summary>
        /// Returns null when no file is waiting or no one is signed in, true once the file and its
        /// message are sent, and false on failure or cancel.
        /// </summary>
        private async Task<bool?> SendPendingDmFileAsync(string toUsername, string text)
        {
            void Report(string status, double? percent) => ShowDmFileProgress(status, percent);

            string? path = _pendingDmFile;
            if (path == null || string.IsNullOrEmpty(_userId)) return null;
            string me = _userId;
            string name = Path.GetFileName(path);

            bool Fail(string why)
            {
                Report("Couldn't send " + name + ": " + why, null);
                return false;
            }

            CancellationTokenSource cancel;
            // The source is kept in a field so the send can be cancelled from elsewhere. The
            // finally clears that field only if no newer send has replaced it.
            _dmFileCancel = cancel = new CancellationTokenSource();
            _dmFileSending = true;
            string? uploadId = null;
            try
            {
                await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
                long size = stream.Length;
                if (size == 0) return Fail("That file is empty.");
                // Whole megabytes, rounded down: a limit of 26214400 bytes reads "25 MB".
                if (size > _dmMaxFileBytes) return Fail($"It's bigger than {_dmMaxFileBytes / 1048576L} MB now.");

                Report("Sending " + name + "...  0%", 0d);
                DmFileUploadPayload begun = await _account.AskAsync<DmFileUploadPayload>(c => c.BeginDmFileAsync(me, toUsername, name, size));
                if (!begun.Ok) return Fail(begun.Message);
                uploadId = begun.UploadId;

                // The server's chunk size is used when it gives one above zero; otherwise the
                // local default applies.
                byte[] buffer = new byte[begun.ChunkBytes > 0 ? begun.ChunkBytes : _dmFileChunkBytes];
                long sent = 0;
                while (sent < size)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    int count = 0;
                    // Reads until the buffer is full or the file ends, so every chunk but the last
                    // is full size.
                    while (count < buffer.Length)
                    {
                        int read = await stream.ReadAsync(buffer.AsMemory(count, buffer.Length - count), cancel.Token);
                        if (read == 0) break;
                        count += read;
                    }
                    // No bytes before the recorded size was reached means the file shrank after it
                    // was opened.
                    if (count == 0) return Fail("The file changed while it was being sent.");

                    // Copied into locals so the request sees this chunk's id and offset.
                    string id = uploadId;
                    long offset = sent;
                    DmFileUploadPayload chunk = await _account.AskAsync<DmFileUploadPayload>(c => c.SendDmFileChunkAsync(me, id, offset, buffer, count), DmFileChunkTimeout);
                    if (!chunk.Ok) return Fail(chunk.Message);

                    sent += count;
                    // 3 MB sent of 12 MB shows 25%. The percent text uses whole-number division;
                    // the bar gets the exact fraction.
                    Report($"Sending {name}...  {sent * 100L / size}%  ({DmFileInfo.DescribeSize(sent)} of {DmFileInfo.DescribeSize(size)})", sent * 100d / size);
                }

                cancel.Token.ThrowIfCancellationRequested();
                Report("Sending " + name + "...", 100);
                string? replyToId = TakeDmReplyId();
                string upload = uploadId;
                (bool ok, string message, string _) = await _account.AskAsync<(bool, string, string)>(c => c.SendDmAsync(me, toUsername, text, replyToId: replyToId, fileUploadId: upload));
                if (!ok) return Fail(message);

                // Cleared so the finally doesn't cancel an upload the message now uses.
                uploadId = null;
                _dmFileSending = false;
                ClearPendingDmFile();
                return true;
            }
            catch (OperationCanceledException)
            {
                _dmFileSending = false;
                ClearPendingDmFile();
                // The typed text is put back in the box, but only if nothing new has been typed
                // there since.
                if (text.Length > 0 && DmMessageTextBox.Text.Length == 0)
                    DmMessageTextBox.Text = text;
                return false;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
            finally
            {
                // Any upload begun but not attached to a sent message is cancelled on the server
                // without waiting. The continuation reads the task's exception so a failure there
                // isn't left unobserved.
                if (uploadId != null)
                {
                    string id = uploadId;
                    _ = _account.AskAsync<DmFileUploadPayload>(c => c.CancelDmFileAsync(me, id))
                        .ContinueWith(t => t.Exception, TaskScheduler.Default);
                }
                _dmFileSending = false;
                if (_dmFileCancel == cancel) _dmFileCancel = null;
                cancel.Dispose();
            }
        }

        private enum CropTarget
        {
            Avatar,
            ServerBanner,
            TopBanner,
            UserTopBanner,
            HomeImage,
            NewServerIcon,
            ServerIcon,
            FleetTile,
            TreasuryIcon,
            ModuleIcon,
            EventPicture,
            DailyDriver,
            SpotlightPicture,
            Pics
        }

        /// <summary>
        /// Mirrors the Win32 FLASHWINFO structure: the fields must stay in this order and keep
        /// these types.
        /// </summary>
        private struct FlashInfo
        {
            public uint Size;
            public nint Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        // Flashes the taskbar button until the window comes to the front.
        private void FlashTaskbar()
        {
            var info = new FlashInfo
            {
                Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FlashInfo>(),
                Window = new System.Windows.Interop.WindowInteropHelper(this).Handle,
                Flags = 2 | 12, // FLASHW_TRAY | FLASHW_TIMERNOFG
                Count = uint.MaxValue,
            };
            FlashWindowEx(ref info);
        }
    }
}
