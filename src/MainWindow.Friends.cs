/*
 * Backs the main window's friends and fleet overlays and a floating text-format bar.
 * RefreshFriendsAsync fetches one payload from the account server and refills the shared friend,
 * request and server-invite collections that several lists bind to. A five-second timer started in
 * InitializeFriends re-runs that refresh, and the button and key handlers call it again after each
 * change. The format bar tracks one text box at a time through _formatBox, which RefreshFormatBar
 * sets and HideFormatBar clears. ToggleFormat adds or removes paired markdown markers around the
 * trimmed selection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mivovo.Models;
using Mivovo.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Mivovo;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the fleet card list from _fleetMembers on every call, filtered by the search box.
    /// The summary line always counts every member and ship, whatever the filter. The cleared panel
    /// stays empty when _fleetMembers is null.
    /// </summary>
    private void FillFleetMembers()
    {
        FleetMembersPanel.Children.Clear();
        if (_fleetMembers == null) return;
        var members = _fleetMembers.Members;
        // Sums Count rather than counting entries, so one entry with Count 3 adds three ships.
        int totalShips = members.Sum(m => m.Ships.Sum(s => s.Count));
        FleetMembersSummary.Text = members.Count == 0
            ? "Nobody has entered any ships yet. Members add theirs in Fleet View, on My Home."
            : $"{members.Count} member{(members.Count == 1 ? " has" : "s have")} entered ships - " +
              $"{totalShips} altogether. Only you can see this.";

        // A member is kept when the search text appears, case-insensitively in the current
        // culture, in their name or in any of their ship names.
        var search = FleetMembersSearch.Text.Trim();
        var shown = search.Length == 0
            ? members
            : members.Where(m => m.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                                 m.Ships.Any(s => s.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
                  .ToList();
        var dim = new SolidColorBrush(Color.FromRgb(141, 148, 163));
        foreach (var member in shown)
        {
            // A search that matched the member shows all of them; one that matched only
            // the ship shows the ships holding it.
            var ships = search.Length == 0 || member.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                ? member.Ships
                : member.Ships.Where(s => s.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Counted over all of the member's ships, not the filtered ones. For example,
            // searching "frig" against Frigate ×2 plus one Cruiser shows only the Frigate chip but
            // still reads "3 ships".
            int memberShips = member.Ships.Sum(s => s.Count);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var count = new TextBlock
            {
                Text = $"{memberShips} ship{(memberShips == 1 ? "" : "s")}",
                Foreground = new SolidColorBrush(Color.FromRgb(92, 198, 255)),
                FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            var label = new TextBlock
            {
                Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis
            };
            EmojiText.SetLabel(label, member.Name);
            row.Children.Add(label);
            var shipsPanel = new WrapPanel();
            // A chip shows "×N" only when the ship's Count exceeds one.
            foreach (var ship in ships)
                shipsPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(27, 32, 43)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(42, 58, 84)), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6),
                    Child = new TextBlock
                    {
                        Text = ship.Count > 1 ? $"{ship.Name}  ×{ship.Count}" : ship.Name,
                        FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(221, 225, 232))
                    }
                });
            var card = new StackPanel();
            card.Children.Add(row);
            card.Children.Add(shipsPanel);
            FleetMembersPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(34, 39, 51)), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 6),
                Margin = new Thickness(0, 0, 0, 8), Child = card
            });
        }
        // Shown only when members exist but the filter removed them all. The summary text already
        // covers an empty fleet.
        if (shown.Count == 0 && members.Count > 0)
            FleetMembersPanel.Children.Add(new TextBlock { Text = "Nobody matches that.", Foreground = dim, FontSize = 13, Margin = new Thickness(2, 4, 0, 0) });
    }
    private void CloseFleetMembers_Click(object sender, RoutedEventArgs e) => FleetMembersOverlay.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Clicks on the dimmed backdrop close the overlay.
    /// </summary>
    private void FleetMembersOverlay_BackgroundClick(object sender, MouseButtonEventArgs e) => FleetMembersOverlay.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Marks clicks inside the dialog handled, so they stop there and don't reach the backdrop
    /// handler and close it.
    /// </summary>
    private void FleetMembersDialog_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Wires the three formattable boxes to the shared format bar. The window events close the bar
    /// because a popup keeps its screen position when the window moves, resizes or loses focus.
    /// </summary>
    private void InitializeFormatBar()
    {
        TextBox[] formattable = { MessageTextBox, DmMessageTextBox, HomeDescriptionTextBox };
        foreach (var box in formattable)
        {
            box.SelectionChanged += (_, _) => RefreshFormatBar(box);
            // Hides the bar only if this box owns it. Otherwise focus leaving one box could close
            // a bar that another box just opened.
            box.LostKeyboardFocus += (_, _) => { if (ReferenceEquals(_formatBox, box)) HideFormatBar(); };
            box.PreviewKeyDown += FormatShortcut;
        }
        LocationChanged += (_, _) => HideFormatBar();
        SizeChanged += (_, _) => HideFormatBar();
        Deactivated += (_, _) => HideFormatBar();
    }

    /// <summary>
    /// Opens or moves the bar just above the start of a non-blank selection in a focused box, and
    /// makes that box the target of bar clicks.
    /// </summary>
    private void RefreshFormatBar(TextBox box)
    {
        if (!box.IsKeyboardFocused || box.SelectionLength == 0 || string.IsNullOrWhiteSpace(box.SelectedText))
        {
            // A box only closes the bar it owns, so a selection change in another box leaves it
            // alone.
            if (ReferenceEquals(_formatBox, box)) HideFormatBar();
            return;
        }
        _formatBox = box;
        var rect = box.GetRectFromCharacterIndex(box.SelectionStart);        // where the selection starts
        // GetRectFromCharacterIndex can return an empty rectangle with infinite coordinates before
        // layout is ready, so those are treated as 0.
        double x = double.IsInfinity(rect.X) || double.IsNaN(rect.X) ? 0 : rect.X;
        FormatBarPopup.PlacementTarget = box;
        FormatBarPopup.Placement = PlacementMode.Relative;
        // Keeps the bar inside the box. With the selection at x=100 in a 400-wide box, the offset
        // is min(80, 170) = 80. In a box narrower than 230 it pins to 0.
        FormatBarPopup.HorizontalOffset = Math.Max(0, Math.Min(x - 20, box.ActualWidth - 230));
        // Lifts the bar 44 units above the selection's line. A line at the very top gives -44, so
        // the bar sits above the box.
        FormatBarPopup.VerticalOffset = (double.IsInfinity(rect.Top) || double.IsNaN(rect.Top) ? 0 : Math.Max(0, rect.Top)) - 44;
        if (!FormatBarPopup.IsOpen) FormatBarPopup.IsOpen = true;
        else { FormatBarPopup.HorizontalOffset += 0.01; FormatBarPopup.HorizontalOffset -= 0.01; }   // force a re-placement
    }

    private void HideFormatBar()
    {
        FormatBarPopup.IsOpen = false;
        _formatBox = null;
    }

    private void FormatBar_Click(object sender, RoutedEventArgs e)
    {
        // Each bar button carries its marker string in Tag. Nothing happens when no box currently
        // owns the bar.
        if (sender is not Button { Tag: string mark } || _formatBox is not { } box) return;
        ToggleFormat(box, mark);
    }

    private void FormatShortcut(object sender, KeyEventArgs e)
    {
        // Requires Control alone, so Ctrl+Shift+B and similar keys fall through to the box.
        if (sender is not TextBox box || Keyboard.Modifiers != ModifierKeys.Control) return;
        string? mark = e.Key switch { Key.B => "**", Key.I => "*", Key.U => "__", _ => null };
        if (mark == null) return;
        // Marking the key handled keeps the text box's own handling of the shortcut from also
        // running.
        e.Handled = true;
        ToggleFormat(box, mark);
    }

    /// <summary>
    /// Toggles a marker around the selection. The marker is removed if it sits just outside the
    /// selection or at both ends inside it. Otherwise it is added. The selection is re-selected
    /// over the same words afterwards.
    /// </summary>
    private static void ToggleFormat(TextBox box, string mark)
    {
        var text = box.Text;
        int start = box.SelectionStart, length = box.SelectionLength;
        // Trims whitespace from both ends of the selection. For example, "hello " at 4 in "say
        // hello now" becomes "hello" (length 5), which wraps to "say **hello** now" with 6..11
        // selected.
        while (length > 0 && char.IsWhiteSpace(text[start])) { start++; length--; }     // keep spaces out of the marks
        while (length > 0 && char.IsWhiteSpace(text[start + length - 1])) length--;
        int m = mark.Length;
        // Outside-marker case: with "**hi**", "hi" selected and "**", both pairs match, and the
        // text becomes "hi" with 0..2 selected.
        if (length > 0 && start >= m && start + length + m <= text.Length &&
            string.CompareOrdinal(text, start - m, mark, 0, m) == 0 && string.CompareOrdinal(text, start + length, mark, 0, m) == 0)
        {
            // unwrap, unless this lands a * marker next to a * we didn't add (italic would eat bold's stars)
            if (mark != "*" || !IsDoubled(text, start - m, start + length, '*'))
            {
                box.Text = text.Remove(start + length, m).Remove(start - m, m);
                box.Select(start - m, length);
                return;
            }
        }
        var chosen = text.Substring(start, length);
        // Requires more than the two markers' length, so a selection made only of markers, such as
        // "****", is wrapped again rather than emptied.
        if (length > 2 * m && chosen.StartsWith(mark, StringComparison.Ordinal) && chosen.EndsWith(mark, StringComparison.Ordinal))
        {
            // Already wrapped inside the selection: unwrap it.
            if (mark != "*" || !chosen.StartsWith("**", StringComparison.Ordinal) || !chosen.EndsWith("**", StringComparison.Ordinal) || chosen.StartsWith("***", StringComparison.Ordinal))
            {
                var unwrapped = chosen.Substring(m, length - 2 * m);
                box.Text = text.Remove(start, length).Insert(start, unwrapped);
                box.Select(start, unwrapped.Length);
                return;
            }
        }
        // Inserts the closing marker first, so start still points at the selection when the
        // opening marker goes in.
        box.Text = text.Insert(start + length, mark).Insert(start, mark);
        box.Select(start + m, length);
    }

    /// <summary>
    /// Checks the character just before the opening marker at before and just after the closing one
    /// at after, for single-character markers only.
    /// </summary>
    private static bool IsDoubled(string text, int before, int after, char c) =>
        (before > 0 && text[before - 1] == c) || (after + 1 < text.Length && text[after + 1] == c);

    /// <summary>
    /// Binds the lists to the shared collections once. Later refreshes only clear and refill those
    /// collections, so the bindings stay valid. The quick-invite list shares the same friend
    /// collection.
    /// </summary>
    private void InitializeFriends()
    {
        FriendsListControl.ItemsSource = _friends;
        OutgoingRequestsList.ItemsSource = _outgoingRequests;
        NotificationFriendRequestsList.ItemsSource = _incomingRequests;
        NotificationServerInvitesList.ItemsSource = _incomingServerInvites;
        QuickInviteFriendsList.ItemsSource = _friends;
        RefreshStatusDisplay();
        int ticks = 0;
        // Ticks every five seconds, so a refresh happens every 5 s while home or DMs are visible
        // and every 15 s otherwise.
        _notificationsPollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _notificationsPollTimer.Tick += (_, _) =>
        {
            ticks++;
            // Every tick while home or the DMs are open, otherwise every third.
            if (UserHomeView.Visibility == Visibility.Visible || DmView.Visibility == Visibility.Visible || ticks % 3 == 0)
            { RefreshFriendsAsync(); RefreshDmConversationsAsync(); }
        };
        _notificationsPollTimer.Start();
    }

    // Friends live on the account server, not the mivovo server - the account server holds every user.
    private string ResolveAccountServerHost()
    {
        // A configured host always wins. A blank or whitespace setting falls back to the built-in
        // host.
        if (!string.IsNullOrWhiteSpace(_settings.AccountServerHost))
            return _settings.AccountServerHost;
        return "203.0.113.10";
    }

    /// <summary>
    /// Rebuilds all friend-related lists from one account-server payload and then updates every
    /// header and empty-state text. Any failure, including a missing payload, leaves the previous
    /// lists as they were.
    /// </summary>
    private async Task RefreshFriendsAsync()
    {
        if (string.IsNullOrEmpty(_userId)) return;
        try
        {
            var payload = await _account.AskAsync(c => c.GetFriendsAsync(_userId));
            _friends.Clear();
            // Online first, then offline; the offline group gets one header.
            int offline = payload.Friends.Count(f => !f.Online);
            // The offline header appears only when at least one friend is online, so a list that
            // is entirely offline has no header.
            bool offlineHeader = payload.Friends.Count > offline;
            bool headered = false;
            // Online friends come first, each group ordered by display name, or by username when
            // the display name is empty.
            foreach (var friend in payload.Friends.OrderByDescending(f => f.Online).ThenBy(f => string.IsNullOrEmpty(f.DisplayName) ? f.Username : f.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                ApplyAvatar(friend);
                // Cleared on every friend so that only the first offline friend after sorting
                // carries the header. With 5 friends and 2 offline, the fourth one gets "OFFLINE —
                // 2".
                friend.SectionHeader = null;
                if (!friend.Online && !headered && offlineHeader)
                { friend.SectionHeader = $"OFFLINE — {offline}"; headered = true; }
                _friends.Add(friend);
            }
            int online = _friends.Count(f => f.Online);
            FriendsHeaderText.Text = _friends.Count == 0 ? "ALL FRIENDS" : $"ALL FRIENDS — {online} ONLINE";
            _incomingRequests.Clear();
            foreach (var request in payload.Incoming) _incomingRequests.Add(request);
            _outgoingRequests.Clear();
            foreach (var request in payload.Outgoing) _outgoingRequests.Add(request);
            _incomingServerInvites.Clear();
            foreach (var invite in payload.ServerInvites) _incomingServerInvites.Add(invite);
            ApplyMyStatus(payload.MyStatus);
            RefreshMailMarks();
            NoFriendsText.Visibility = _friends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            OutgoingRequestsHeader.Visibility = _outgoingRequests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NoNotificationsText.Visibility = _incomingRequests.Count == 0 && _incomingServerInvites.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            RefreshNotices();
        }
        catch
        {
            // If the account server isn't reachable right now, the list simply doesn't refresh.
        }
    }

    /// <summary>
    /// Enter in the box sends the request, just as the button does.
    /// </summary>
    private void AddFriendTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        AddFriend_Click(sender, e);
    }

    private async void AddFriend_Click(object sender, RoutedEventArgs e)
    {
        string friendUsername = AddFriendTextBox.Text.Trim();
        if (string.IsNullOrEmpty(friendUsername) || string.IsNullOrEmpty(_userId)) return;
        // Stops any pending clear, so an earlier countdown can't blank the "Sending request..."
        // text.
        _addFriendStatusTimer?.Stop();
        AddFriendStatusText.Foreground = Brushes.IndianRed;
        AddFriendStatusText.Text = "Sending request...";
        try
        {
            var result = await _account.AskAsync(c => c.AddFriendAsync(_userId, friendUsername));
            AddFriendStatusText.Foreground = result.Success ? Brushes.LightGreen : Brushes.IndianRed;
            AddFriendStatusText.Text = result.Message;
            // Success messages clear after 6 seconds and failures after 12.
            ClearAddFriendStatusSoon(result.Success ? 6 : 12);
            if (result.Success)
            {
                AddFriendTextBox.Clear();
                // Refreshes after a success so the new outgoing request appears at once rather
                // than on the next poll.
                await RefreshFriendsAsync();
            }
        }
        catch (Exception ex)
        {
            AddFriendStatusText.Foreground = Brushes.IndianRed;
            AddFriendStatusText.Text = "Couldn't reach the account server: " + ex.Message;
            ClearAddFriendStatusSoon(12);
        }
    }

    /// <summary>
    /// Creates one timer on first use and reuses it after that. Restarting it resets the countdown,
    /// so only the latest message's delay counts. The tick stops the timer, so the text is cleared
    /// once.
    /// </summary>
    private void ClearAddFriendStatusSoon(int seconds)
    {
        if (_addFriendStatusTimer is null)
        {
            _addFriendStatusTimer = new DispatcherTimer();
            _addFriendStatusTimer.Tick += (_, _) => { _addFriendStatusTimer.Stop(); AddFriendStatusText.Text = ""; };
        }
        _addFriendStatusTimer.Stop();
        _addFriendStatusTimer.Interval = TimeSpan.FromSeconds(seconds);
        _addFriendStatusTimer.Start();
    }

    private async void AcceptFriendRequest_Click(object sender, RoutedEventArgs e)
    {
        await RespondToRequestAsync(sender, accept: true);
    }

    private async void DeclineFriendRequest_Click(object sender, RoutedEventArgs e)
    {
        await RespondToRequestAsync(sender, accept: false);
    }

    private async Task RespondToRequestAsync(object sender, bool accept)
    {
        // The request row's button carries its FriendInfo in Tag. Other senders are ignored.
        if (sender is not Button { Tag: FriendInfo request }) return;
        if (string.IsNullOrEmpty(_userId)) return;
        try
        {
            await _account.AskAsync(c => c.RespondToFriendRequestAsync(_userId, request.UserId, accept));
            await RefreshFriendsAsync();
        }
        catch
        {
            // Non-fatal: the row will still be here on next refresh, ready to retry.
        }
    }

    /// <summary>
    /// Prefers a decoded picture and falls back to a brush found by display name. When neither
    /// works, the brush and the initial's visibility are left as they were.
    /// </summary>
    private void ApplyAvatar(FriendInfo friend)
    {
        if (!string.IsNullOrEmpty(friend.AvatarBase64) && TryDecodeAvatar(friend.AvatarBase64, out var image))
        {
            friend.AvatarBrush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            friend.InitialVisibility = Visibility.Collapsed;
        }
        else if (TryResolveAvatarBrush(friend.DisplayName, out var brush))
        {
            friend.AvatarBrush = brush;
            friend.InitialVisibility = Visibility.Collapsed;
        }
    }

    // A friend's card, where the mouse is, built as a member's: their picture, names and whether they're online.
    private void ShowFriendCard(FriendInfo friend)
        => ShowPersonCard(friend, Brushes.White, friend.DisplayName, friend.Username, new TextBlock
        {
            Text = friend.Online ? "Online" : "Offline", Foreground = friend.Online ? StatusLook.Green : StatusLook.DimName, FontSize = 13, Margin = new Thickness(0, 8, 0, 0)
        });

    /// <summary>
    /// A failed push is dropped, and nothing retries it.
    /// </summary>
    private async Task PushAvatarToAccountServerAsync(string avatarBase64)
    {
        if (string.IsNullOrEmpty(_userId)) return;
        try { await _account.AskAsync(c => c.SetAvatarAsync(_userId, avatarBase64)); }
        catch { /* account server unreachable */ }
    }

    private async Task PushDisplayNameToAccountServerAsync(string displayName)
    {
        // Blank names are never sent, so the server keeps the last non-blank one.
        if (string.IsNullOrEmpty(_userId) || string.IsNullOrWhiteSpace(displayName)) return;
        try { await _account.AskAsync(c => c.SetDisplayNameAsync(_userId, displayName)); }
        catch { /* account server unreachable */ }
    }

    private void QuickInvite_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled so the click that opens the overlay doesn't also reach elements underneath.
        e.Handled = true;
        QuickInviteStatusText.Text = "";
        QuickInviteNoFriendsText.Visibility = _friends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        bool admin = CanManageInviteCode();
        // The words follow the capability: a person who cannot cut a code is not offered one.
        QuickInviteSubtitle.Text = admin
            ? "Send the invite code to anyone you'd like here, or invite a friend directly."
            : "Invite a friend to join this server.";
        QuickInviteFriendsHeader.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        QuickInviteOverlay.Visibility = Visibility.Visible;
        LoadInviteCodeAsync(false);
    }

    private void CloseQuickInvite_Click(object sender, RoutedEventArgs e)
        => QuickInviteOverlay.Visibility = Visibility.Collapsed;

    private async void QuickInviteFriend_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FriendInfo friend }) return;
        await SendServerInviteAndReportAsync(friend, QuickInviteStatusText);
    }

    /// <summary>
    /// Reports progress and the server's answer in the given status text. The invite is refused
    /// locally when no server is connected.
    /// </summary>
    private async Task SendServerInviteAndReportAsync(FriendInfo friend, TextBlock statusText)
    {
        if (string.IsNullOrEmpty(_userId)) return;
        if (_currentHost == null)
        {
            statusText.Foreground = Brushes.IndianRed;
            statusText.Text = "Connect to or create a server first to invite someone.";
            return;
        }
        statusText.Foreground = Brushes.IndianRed;
        statusText.Text = "Inviting " + friend.DisplayName + "...";
        // Taken before the await, so a switch of server in between can't mix them up.
        string host = _currentHost;
        int port = _currentPort;
        string serverId = CurrentServerId();
        try
        {
            // Sends the friend's username, not their display name, along with the captured server
            // details.
            var result = await _account.AskAsync(c => c.InviteToServerAsync(_userId, friend.Username, _settings.ServerName, host, port, serverId));
            statusText.Foreground = result.Success ? Brushes.LightGreen : Brushes.IndianRed;
            statusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            statusText.Foreground = Brushes.IndianRed;
            statusText.Text = "Couldn't reach the account server: " + ex.Message;
        }
    }

    private async void JoinServerInvite_Click(object sender, RoutedEventArgs e)
    {
        await RespondToInviteAsync(sender, accept: true);
    }

    private async void DeclineServerInvite_Click(object sender, RoutedEventArgs e)
    {
        await RespondToInviteAsync(sender, accept: false);
    }

    /// <summary>
    /// Answers a server invite. Success removes the row locally without waiting for a poll, and an
    /// accepted invite then connects to the invited server.
    /// </summary>
    private async Task RespondToInviteAsync(object sender, bool accept)
    {
        if (sender is not Button { Tag: ServerInviteInfo invite }) return;
        if (string.IsNullOrEmpty(_userId)) return;
        try
        {
            var result = await _account.AskAsync(c => c.RespondToServerInviteAsync(_userId, invite.InviteId, accept));
            // On failure, only an accept shows the server's message. Both answers refresh the
            // lists so the row matches the server's state.
            if (!result.Success)
            {
                if (accept) MessageBox.Show(result.Message, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshFriendsAsync();
                return;
            }
            _incomingServerInvites.Remove(invite);
            NoNotificationsText.Visibility = _incomingRequests.Count == 0 && _incomingServerInvites.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            RefreshNotices();
            if (accept)
            {
                bool hasServerId = !string.IsNullOrEmpty(invite.ServerId);
                // Invites that carry a server id connect through the account-server host. Others
                // use the host stored in the invite.
                string host = hasServerId ? ResolveAccountServerHost() : invite.Host;
                await ConnectToHostAsync(host, invite.Port, true, hasServerId);
                SyncMyServersAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't answer the invite to {invite.ServerName}: {ex.Message}", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// A frozen brush can't be changed later and can be shared across threads.
    /// </summary>
    private static Brush MakeFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
