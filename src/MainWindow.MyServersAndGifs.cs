using Mivovo.Models;
using Mivovo.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;
using WinForms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFontFamily = System.Windows.Media.FontFamily;

namespace Mivovo
{
    public partial class MainWindow
    {
        /// <summary>
        /// One round trip to the account service for the things that are about the person rather than
        /// about one server - the owned-server list, invite codes, joining by code. The server the
        /// client is currently connected to may not be the account service at all (a direct connection
        /// by address is a server you joined the long way round), so these always go to the hosted
        /// service and never touch the server connection it might otherwise drop mid-question.
        /// </summary>
        private async Task<T> AskAccountServerAsync<T>(Func<Services.ChatClient, Task<T>> ask, T unanswered)
        {
            // Any exception, including the service not answering, returns the fallback. Callers
            // read its Success and Message as a failure.
            try
            {
                return await _account.AskAsync(ask);
            }
            catch
            {
                return unanswered;
            }
        }

        private bool IsOnCentralService()
        {
            return _currentHost != null && _currentIsCentral;
        }

        private RecentServerEntry? CurrentServerEntry()
        {
            if (_currentHost == null)
            {
                return null;
            }

            return _settings.RecentServers.FirstOrDefault(r =>
                string.Equals(r.Host, _currentHost, StringComparison.OrdinalIgnoreCase) && r.Port == _currentPort);
        }

        private string CurrentServerId()
        {
            if (!IsOnCentralService())
            {
                return "";
            }

            // A hand-added server, or one with no saved entry, gives "", the same as when not on
            // the central service.
            return CurrentServerEntry()?.ServerId ?? "";
        }

        private int CurrentCentralPort()
        {
            if (!IsOnCentralService())
            {
                return 0;
            }

            // Off the central service the port is 0, matching the empty id from CurrentServerId.
            return _currentPort;
        }

        private async Task SyncMyServersAsync()
        {
            // With no signed-in user there is nothing to ask the account service about.
            if (string.IsNullOrEmpty(_userId))
            {
                return;
            }

            if (_serverSyncRunning)
            {
                // A join or leave landed while the last sync was still finishing its reply - everything
                // it knows may already be out of date, so queue another pass rather than pretend nothing
                // changed. The loop means a burst of joins becomes one sync per burst, not one per join.
                _serverSyncQueued = true;
                return;
            }

            _serverSyncRunning = true;
            try
            {
                do
                {
                    // The flag is cleared before each pass, so any number of requests during a
                    // pass add exactly one more pass.
                    _serverSyncQueued = false;
                    await SyncMyServersOnceAsync();
                } while (_serverSyncQueued);
            }
            catch
            {
                // A failed sync joins nothing and removes nothing: the next one tries again.
            }
            finally
            {
                // This is in finally so that a pass that throws doesn't block every later sync.
                _serverSyncRunning = false;
            }
        }

        private async Task SyncMyServersOnceAsync()
        {
            // Every hosted server is recorded under the account service's host, whatever address
            // it was first joined at.
            string host = ResolveAccountServerHost();
            Dictionary<string, string> knownIcons = new();
            foreach (RecentServerEntry entry in _settings.RecentServers)
            {
                // A hash is only reported when its icon file still exists, so a lost file isn't
                // reported as already held.
                if (entry.ServerId.Length > 0 && entry.IconHash.Length > 0 &&
                    entry.IconImagePath != null && File.Exists(entry.IconImagePath))
                {
                    knownIcons[entry.ServerId] = entry.IconHash;
                }
            }

            MyServersPayload result = await AskAccountServerAsync(
                c => c.GetMyServersAsync(_userId, knownIcons), new MyServersPayload());
            // An unanswered or refused request changes nothing locally.
            if (!result.Success)
            {
                return;
            }

            RememberRailUnread(result.Servers);
            RememberRailVoice(result.Servers);

            List<RecentServerEntry> servers = _settings.RecentServers;
            bool changed = false;
            int appendOrder = 0;
            foreach (MyServerInfo server in result.Servers)
            {
                if (string.IsNullOrEmpty(server.ServerId))
                {
                    continue;
                }

                // Match by id first, then by address for an entry this build's predecessor created and
                // that has not told us its id yet - without that fallback every first sync after moving
                // to ids would add every server a second time.
                RecentServerEntry? existing = servers.FirstOrDefault(e => e.ServerId == server.ServerId)
                    ?? servers.FirstOrDefault(e => e.ServerId.Length == 0 && e.Port == server.Port
                        && string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // Each new entry is 1 ms later than the one before. The rail sorts by
                    // FirstConnectedUtc, so three servers added now get now, now+1ms and now+2ms
                    // and keep the service's order.
                    DateTime firstConnected = DateTime.UtcNow.AddMilliseconds(appendOrder++);
                    existing = new RecentServerEntry
                    {
                        ServerName = server.Name,
                        FirstConnectedUtc = firstConnected,
                        LastConnectedUtc = firstConnected
                    };
                    servers.Add(existing);
                    changed = true;
                }

                if (existing.ServerId != server.ServerId)
                {
                    existing.ServerId = server.ServerId;
                    changed = true;
                }

                if (existing.Port != server.Port)
                {
                    existing.Port = server.Port;
                    changed = true;
                }

                if (existing.IsOwner != server.IsOwner)
                {
                    existing.IsOwner = server.IsOwner;
                    changed = true;
                }

                if (!string.Equals(existing.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    existing.Host = host;
                    changed = true;
                }

                // Only a server we are NOT connected to right now can be adopted from this list. While we
                // are connected, the server's own ServerIdentity push is the fresher word, and adopting here
                // too would overwrite its just-renamed name with the account service's copy.
                bool connectedToIt = _chatClient.IsConnected && _currentPort == existing.Port
                    && string.Equals(_currentHost, existing.Host, StringComparison.OrdinalIgnoreCase);
                // An unavailable server keeps the name and icon it had last time.
                if (!server.Available || connectedToIt)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(server.Name) && existing.ServerName != server.Name)
                {
                    existing.ServerName = server.Name;
                    changed = true;
                }

                if (server.IconHash.Length == 0)
                {
                    if (existing.IconImagePath != null || existing.IconHash.Length > 0)
                    {
                        // The server has no icon now (it was removed): drop the old one rather than keep
                        // showing something that is no longer what the server is.
                        existing.IconImagePath = null;
                        existing.IconHash = "";
                        changed = true;
                    }
                }
                else if (server.IconImageBase64 != null)
                {
                    // The icon file is named by host and port, so a server's icon keeps the same
                    // file name across syncs.
                    string fileName = $"icon_{SanitizeForFileName($"{host}_{server.Port}")}.png";
                    string? savedPath = SaveSyncedImage(server.IconImageBase64, fileName);
                    // If saving fails, the old icon and its old hash are kept, so the next sync
                    // still reports the old one.
                    if (savedPath != null)
                    {
                        existing.IconImagePath = savedPath;
                        existing.IconHash = server.IconHash;
                        changed = true;
                    }
                }
            }

            // A hosted server that is no longer on the account service's list has been deleted, or we
            // were removed from it: either way it should disappear from this list on every PC rather than
            // sit there offering a join that can only fail. Servers added by hand are never touched.
            HashSet<string> stillMember = result.Servers.Select(s => s.ServerId).ToHashSet();
            // Only entries with an id are removed, since hand-added entries have none.
            if (servers.RemoveAll(e => e.ServerId.Length > 0 && !stillMember.Contains(e.ServerId)) > 0)
            {
                changed = true;
            }

            // A server's id identifies it, so switching addresses after its entry was made by hand would
            // otherwise leave both: the one still carrying the address we connected to and the one the
            // account service knows by id. Dropping that plainer entry keeps the server's name and icon.
            HashSet<string> hostedPlaces = servers.Where(e => e.ServerId.Length > 0)
                .Select(e => $"{e.Host.ToLowerInvariant()}:{e.Port}").ToHashSet();
            if (servers.RemoveAll(e => e.ServerId.Length == 0
                && hostedPlaces.Contains($"{e.Host.ToLowerInvariant()}:{e.Port}")) > 0)
            {
                changed = true;
            }

            // Nothing is saved or redrawn when the pass changed nothing.
            if (!changed)
            {
                return;
            }

            SaveSettings();
            RefreshRecentServersList();
        }

        /// <summary>The server rail's rows; the rail binds to it.</summary>
        public System.Collections.ObjectModel.ObservableCollection<RecentServerView> ServerRail => _serverRail;

        /// <summary>
        /// Fills the server rail from the saved server list, in the order the servers were first joined.
        /// </summary>
        private void RefreshRecentServersList()
        {
            // The rail is rebuilt from scratch each time, so its current, owner, unread and voice
            // marks all come from the present state.
            _serverRail.Clear();
            foreach (RecentServerEntry entry in _settings.RecentServers.OrderBy(r => r.FirstConnectedUtc))
            {
                RecentServerView view = new RecentServerView
                {
                    ServerId = entry.ServerId,
                    Host = entry.Host,
                    Port = entry.Port,
                    Name = entry.ServerName,
                    IconSource = entry.IconImagePath != null && TryLoadImage(entry.IconImagePath, out var icon) ? icon : null,
                    IsCurrent = IsCurrentServer(entry),
                    IsOwner = OwnsServer(entry),
                    HasUnread = RailHasUnread(entry.ServerId)
                };
                ApplyRailVoice(view);
                _serverRail.Add(view);
            }
        }

        /// <summary>
        /// Keeps the connected server in the list, under the name and icon it has now.
        /// </summary>
        private void UpdateRecentServer(string? host, int port, string name, string? iconPath)
        {
            if (host == null)
            {
                return;
            }

            RecentServerEntry? entry = _settings.RecentServers.FirstOrDefault(r =>
                string.Equals(r.Host, host, StringComparison.OrdinalIgnoreCase) && r.Port == port);
            if (entry == null)
            {
                // A direct connection gets no ServerId. The next sync can still match it by host
                // and port.
                entry = new RecentServerEntry { Host = host, Port = port, FirstConnectedUtc = DateTime.UtcNow };
                _settings.RecentServers.Add(entry);
            }

            entry.ServerName = name;
            // A null iconPath clears the saved icon.
            entry.IconImagePath = iconPath;
            entry.LastConnectedUtc = DateTime.UtcNow;
            SaveSettings();
            RefreshRecentServersList();
        }

        private async void RailServer_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is RecentServerView server)
            {
                await GoToRailServerAsync(server);
            }
        }

        /// <summary>
        /// Takes you to a server in the rail: the one you're on is just shown, any other is connected
        /// to (through the MIVOVO service when it hosts it).
        /// </summary>
        private async Task GoToRailServerAsync(RecentServerView server)
        {
            // If we are already connected to that server, its home is just shown, with no
            // reconnect.
            if (_chatClient.IsConnected && SameServer(server.Host, server.Port, _currentHost, _currentPort))
            {
                ShowOnlyView(ServerHomeView);
                return;
            }

            // Only entries with an id go through the service. A hand-added one connects directly.
            await ConnectToHostAsync(server.Host, server.Port, central: server.ServerId.Length > 0);
        }

        private static void SetInviteStatus(System.Windows.Controls.TextBlock target, string text, System.Windows.Media.Brush brush)
        {
            target.Foreground = brush;
            target.Text = text;
        }

        /// <summary>
        /// Joins the server whose invite code was typed, from whichever screen it was typed on (the
        /// no-server home page or the add-server panel). Returns true when the join went through and
        /// the code box should be emptied, and false when it did not.
        /// </summary>
        private async Task<bool> JoinWithInviteCodeAsync(string typedCode, System.Windows.Controls.TextBlock status, System.Windows.Controls.Button button)
        {
            string code = typedCode.Trim();
            if (code.Length == 0)
            {
                SetInviteStatus(status, "Enter an invite code.", StatusErrorBrush);
                return false;
            }

            SetInviteStatus(status, "Checking that code...", StatusNeutralBrush);
            // The button is disabled for the whole request. HomeJoinByCode_Click checks it, so
            // Enter can't send the same code twice.
            button.IsEnabled = false;
            try
            {
                JoinByInviteResultPayload joined = await AskAccountServerAsync(
                    c => c.JoinByInviteAsync(_userId, code),
                    new JoinByInviteResultPayload { Message = ServiceDidNotAnswer });

                if (!joined.Success)
                {
                    SetInviteStatus(status, joined.Message, StatusErrorBrush);
                    return false;
                }

                // The account service already linked this account, so the membership is real whatever
                // happens next: the server list picks it up from the same address it was joined at.
                string host = ResolveAccountServerHost();
                bool connectedAlready = _chatClient.IsConnected && _currentPort == joined.Port
                    && string.Equals(_currentHost, host, StringComparison.OrdinalIgnoreCase);
                if (connectedAlready)
                {
                    // Already there: just take the person to the server they typed a code into.
                    ShowOnlyView(ServerHomeView);
                }
                else
                {
                    SetInviteStatus(status, "Joining " + joined.Name + "...", StatusNeutralBrush);
                    if (!await ConnectToHostAsync(host, joined.Port, false, true))
                    {
                        // Not awaited: the sync puts the new membership on the rail even though
                        // connecting failed.
                        SyncMyServersAsync();
                        SetInviteStatus(status, $"You're now a member of {joined.Name}, but connecting to it didn't work. Click it in your server list to try again. ({_lastConnectFailure})", StatusErrorBrush);
                        return false;
                    }
                }

                // Not awaited: holding up the Join button - and the code box with it - behind a second
                // round trip would just make the person wait for nothing.
                SyncMyServersAsync();
                SetInviteStatus(status, "", StatusNeutralBrush);
                return true;
            }
            finally
            {
                // This runs on every path, so the button always comes back, even after a failure
                // or an exception.
                button.IsEnabled = true;
            }
        }

        private void HomeInviteCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            HomeJoinByCode_Click(sender, e);
        }

        private async void HomeJoinByCode_Click(object sender, RoutedEventArgs e)
        {
            // While a join is running the button is off, so Enter in the code box does nothing
            // until it finishes.
            if (!HomeInviteJoinButton.IsEnabled)
            {
                return;
            }

            if (await JoinWithInviteCodeAsync(HomeInviteCodeTextBox.Text, HomeInviteStatusText, HomeInviteJoinButton))
            {
                HomeInviteCodeTextBox.Clear();
            }
        }

        private void JoinServerCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            ConfirmJoinServer_Click(sender, e);
        }

        private void ToggleJoinAdvanced_Click(object sender, MouseButtonEventArgs e)
        {
            SetJoinAdvancedVisible(JoinAdvancedPanel.Visibility != Visibility.Visible);
            if (JoinAdvancedPanel.Visibility == Visibility.Visible)
            {
                JoinServerHostTextBox.Focus();
            }
        }

        private void SetJoinAdvancedVisible(bool visible)
        {
            JoinAdvancedPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            JoinAdvancedToggle.Text = visible ? "▾ Advanced: connect by address" : "▸ Advanced: connect by address";
        }

        // -- Invite codes (on a server's settings page, for someone allowed to manage it) ------------

        /// <summary>
        /// The invite code is only offered while we are connected to a server through the account
        /// service AND are allowed to run that server; the code is asked of the account service for
        /// the server we are looking at.
        /// </summary>
        private bool CanManageInviteCode()
        {
            return _chatClient.IsConnected && IsOnCentralService() && Can("ManageServer");
        }

        private async Task LoadInviteCodeAsync(bool reset)
        {
            if (!CanManageInviteCode())
            {
                InviteCodeSection.Visibility = Visibility.Collapsed;
                return;
            }

            InviteCodeSection.Visibility = Visibility.Visible;
            CopyInviteCodeButton.IsEnabled = false;
            ResetInviteCodeButton.IsEnabled = false;
            if (!reset)
            {
                // The placeholder only shows on a first load. A reset keeps the old code on show
                // until the new one arrives.
                InviteCodeText.Text = "· · · ·";
            }
            SetInviteStatus(InviteCodeStatusText, reset ? "Making a new code..." : "", StatusNeutralBrush);

            // The server this was asked of, so that an answer which arrives after the settings page has
            // been closed and reopened on a different server cannot paint the new server's screen.
            string askedHost = _currentHost;
            int askedPort = _currentPort;

            InviteCodeResultPayload result = await AskAccountServerAsync(
                c => c.GetInviteCodeAsync(_userId, CurrentServerId(), CurrentCentralPort(), reset),
                new InviteCodeResultPayload { Message = ServiceDidNotAnswer });

            // Only host and port are compared. A server reached at the same address counts as the
            // one that was asked about.
            if (askedHost != _currentHost || askedPort != _currentPort)
            {
                return;
            }

            if (!result.Success)
            {
                if (!reset)
                {
                    InviteCodeText.Text = "- - - -";
                }
                SetInviteStatus(InviteCodeStatusText, result.Message, StatusErrorBrush);
                // After a failed reset the old code is still on show, so both buttons come back.
                // After a failed first load there is no code, so they stay off.
                ResetInviteCodeButton.IsEnabled = reset;
                CopyInviteCodeButton.IsEnabled = reset;
                return;
            }

            InviteCodeText.Text = result.Code;
            CopyInviteCodeButton.IsEnabled = true;
            ResetInviteCodeButton.IsEnabled = true;
            SetInviteStatus(InviteCodeStatusText, result.Message, StatusGoodBrush);
        }

        private void CopyInviteCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Clipboard.SetText(InviteCodeText.Text);
                SetInviteStatus(InviteCodeStatusText, "Copied - paste it to whoever you want to invite.", StatusGoodBrush);
            }
            catch
            {
                SetInviteStatus(InviteCodeStatusText, "Couldn't copy just then - try again.", StatusErrorBrush);
            }
        }

        private async void ResetInviteCode_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                "Make a new invite code?\n\nThe current code will stop working straight away. Everyone who has already joined stays in the server.",
                "MIVOVO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await LoadInviteCodeAsync(reset: true);
        }

        private bool IsCurrentServer(RecentServerEntry entry)
        {
            return _chatClient.IsConnected && _currentPort == entry.Port
                && string.Equals(_currentHost, entry.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when this server is OURS to manage. A server someone else runs is always a guest on it,
        /// so the leave path stays open there.
        /// </summary>
        private bool OwnsServer(RecentServerEntry entry)
        {
            // The role check only applies to the server we're connected to. Any other server
            // relies on the IsOwner the last sync recorded.
            return entry.IsOwner || (IsCurrentServer(entry) && _myRole == OwnerRoleId);
        }

        private void ForgetHostedServer(RecentServerEntry entry, bool wasCurrent)
        {
            if (wasCurrent)
            {
                try
                {
                    // A disconnect that throws is ignored, and the entry is still forgotten.
                    _chatClient.Disconnect();
                }
                catch
                {
                    // already gone
                }
                ServerSettingsOverlay.Visibility = Visibility.Collapsed;
                ShowOnlyView(UserHomeView);
            }

            _settings.RecentServers.RemoveAll(r => r.ServerId == entry.ServerId);
            SaveSettings();
            RefreshRecentServersList();
        }

        /// <summary>
        /// Leaves the given hosted server: removes membership and clears the entry locally.
        /// Returns true if the leave succeeded (the UI is already updated by then).
        /// </summary>
        private async Task<bool> LeaveHostedServerAsync(RecentServerEntry entry, bool wantedDelete = false)
        {
            // Owners can't leave their own server. They either go on to delete it or just get told
            // how to.
            if (OwnsServer(entry))
            {
                if (wantedDelete)
                {
                    return await DeleteHostedServerAsync(entry);
                }

                System.Windows.MessageBox.Show(
                    "You own '" + entry.ServerName + "', so you can't leave it.\n\n" +
                    "If you're finished with it, you can delete it instead: right-click its icon in the server list and choose Delete Server.",
                    "MIVOVO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            if (System.Windows.MessageBox.Show(
                    "Leave '" + entry.ServerName + "'?\n\nIt will disappear from your server list on every PC, and you'll need a new invite to come back.",
                    "MIVOVO",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            // Capture this before the membership is gone, so the live connection to the server we are
            // walking out of can be closed afterwards.
            bool wasCurrent = IsCurrentServer(entry);
            if (wasCurrent)
            {
                // Voice is left while still connected, before the membership ends.
                await LeaveVoiceIfNeededAsync();
            }

            (bool success, string message, _) = await AskAccountServerAsync(
                c => c.LeaveServerAsync(_userId, entry.ServerId, entry.Port),
                (false, ServiceDidNotAnswer, null));

            if (!success)
            {
                System.Windows.MessageBox.Show(message, "MIVOVO - Couldn't leave", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            ForgetHostedServer(entry, wasCurrent);
            return true;
        }

        /// <summary>
        /// Deletes a hosted server outright - its channels, messages, bans and member list - for everyone,
        /// and removes it from the server list on every PC. Only offered for a server this user owns:
        /// deleting one someone else owns is not something to offer at all.
        /// </summary>
        private async Task<bool> DeleteHostedServerAsync(RecentServerEntry entry)
        {
            if (System.Windows.MessageBox.Show(
                    "Delete '" + entry.ServerName + "' for good?\n\n" +
                    "This erases the server for everyone: its channels, all of its messages and its member list. " +
                    "Everyone in it is removed, and its invite code stops working.\n\n" +
                    "This can't be undone.",
                    "MIVOVO - Delete server",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return false;
            }

            bool wasCurrent = IsCurrentServer(entry);
            if (wasCurrent)
            {
                await LeaveVoiceIfNeededAsync();
            }

            (bool success, string message, _) = await AskAccountServerAsync(
                c => c.DeleteServerAsync(_userId, entry.ServerId),
                (false, ServiceDidNotAnswer, null));

            if (!success)
            {
                System.Windows.MessageBox.Show(message, "MIVOVO - Couldn't delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Ask again rather than assume: the thing the service refused may have gone through anyway.
                SyncMyServersAsync();
                return false;
            }

            ForgetHostedServer(entry, wasCurrent);
            return true;
        }

        // -- Keep me signed in ---------------------------------------------------------------------

        private void RefreshKeepSignedIn()
        {
            // The guard keeps KeepSignedIn_Changed from acting while the box is being set from
            // settings.
            _fillingKeepSignedIn = true;
            // The box is only checked when the flag is set and a token is actually kept.
            KeepSignedInCheck.IsChecked = _settings.RememberMe && _settings.RememberedToken != null;
            _fillingKeepSignedIn = false;

            ShowKeepSignedInNote();
        }

        private void ShowKeepSignedInNote()
        {
            KeepSignedInNote.Text = KeepSignedInCheck.IsChecked == true
                ? "MIVOVO starts straight in, without asking for your password. Your password itself is never kept - only a login pass that works on this PC, for this Windows user."
                : "MIVOVO asks for your password each time it starts.";
        }

        private void KeepSignedIn_Changed(object sender, RoutedEventArgs e)
        {
            if (_fillingKeepSignedIn)
            {
                return;
            }

            // Keeping needs a live session token and user id. Without them, the login is forgotten
            // and RefreshKeepSignedIn unchecks the box again.
            if (KeepSignedInCheck.IsChecked == true && !string.IsNullOrEmpty(ChatClient.SessionToken) && !string.IsNullOrEmpty(_userId))
            {
                _settings.RememberMe = true;
                if (string.IsNullOrEmpty(_settings.LoginUsername))
                {
                    // The account service knows who this login is, so the form is filled with the right
                    // name even when a server login is what set the session up.
                    _settings.LoginUsername = _accountUsername;
                }
                RememberedLogin.Keep(_settings, ChatClient.SessionToken, _userId, _accountUsername);
            }
            else
            {
                _settings.RememberMe = false;
                RememberedLogin.Forget(_settings);
            }

            SaveSettings();
            // The box is read back from settings so it shows what was actually kept.
            RefreshKeepSignedIn();
        }

        private void ChatExpression_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks the starting tab, and "gifs" is used when it has none.
            OpenExpressions(MessageTextBox, sender as UIElement, (sender as FrameworkElement)?.Tag as string ?? "gifs");
        }

        private void DmExpression_Click(object sender, RoutedEventArgs e)
        {
            OpenExpressions(DmMessageTextBox, sender as UIElement, (sender as FrameworkElement)?.Tag as string ?? "gifs");
        }

        private void OpenExpressions(TextBox target, UIElement? button, string tab)
        {
            // The grid is bound to _klipyTiles once, on the first open.
            if (KlipyGrid.ItemsSource == null) KlipyGrid.ItemsSource = _klipyTiles;
            _emojiTarget = target;

            ExpressionTabs.Visibility = Visibility.Visible;
            EmojiPopup.PlacementTarget = button;
            EmojiPopup.IsOpen = true;
            ShowExpressionTab(tab);
        }

        private void ExpressionTab_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is string tab)
            {
                ShowExpressionTab(tab);
            }
        }

        private void ShowExpressionTab(string tab)
        {
            foreach (Button button in new[] { GifsTab, StickersTab, EmojiTab })
            {
                button.Background = Equals(button.Tag, tab) ? new SolidColorBrush(Color.FromRgb(43, 48, 64)) : MediaBrushes.Transparent;
            }

            if (tab == "emoji")
            {
                if (_emojiTarget != null) PrepareEmojiPanel(_emojiTarget);
                EmojiSearchBox.Focus();
                return;
            }

            // Klipy GIFs and stickers - same popup, different kind and shape.
            EmojiPanel.Visibility = Visibility.Collapsed;
            KlipyPanel.Visibility = Visibility.Visible;

            bool kindChanged = _klipyKind != tab;
            _klipyKind = tab;
            if (kindChanged)
            {
                // A fresh page of trending, not a GIF search left in the box from a minute ago.
                _klipySilent = true;
                KlipySearchBox.Text = "";
                _klipySilent = false;
                KlipySearchHint.Visibility = Visibility.Visible;
            }

            string wanted = _klipyKind + "|" + KlipySearchBox.Text.Trim();
            // A new search only starts when the kind or query differs from what the tiles were
            // filled for, or when there are no tiles.
            if (_klipyFilledFor != wanted || _klipyTiles.Count == 0)
            {
                StartKlipySearchAsync();
            }

            KlipySearchBox.Focus();
        }

        private void KlipySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            KlipySearchHint.Visibility = KlipySearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_klipySilent)
            {
                return;
            }

            // Wait for a breath in the typing before asking Klipy for anything - every keystroke
            // would otherwise become a request, and half of those requests are half-words.
            if (_klipyTyping == null)
            {
                // The timer is made once and restarted on every keystroke, so it fires 400 ms
                // after the last one.
                _klipyTyping = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _klipyTyping.Tick += (_, _) =>
                {
                    // The timer is stopped so each pause in typing starts a single search.
                    _klipyTyping.Stop();
                    StartKlipySearchAsync();
                };
            }
            _klipyTyping.Stop();
            _klipyTyping.Start();
        }

        private void KlipySearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the top match straight away rather than making someone reach for the mouse -
            // but only once the search has settled, so it never lands on a result that is about to change.
            if (e.Key == Key.Enter && _klipyTiles.Count > 0 && _klipyTyping?.IsEnabled != true)
            {
                e.Handled = true;
                // Not awaited: the top tile is sent and the key press returns at once.
                SendKlipyAsync(_klipyTiles[0]);
                return;
            }

            // Escape closes the popup.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EmojiPopup.IsOpen = false;
            }
        }

        private async Task StartKlipySearchAsync()
        {
            // Any delayed search still pending is cancelled, since this one covers it.
            _klipyTyping?.Stop();

            // Raising _klipyAsk marks every request still in flight as stale.
            _klipyAsk++;
            _klipyQuery = KlipySearchBox.Text.Trim();
            _klipyPage = 0;
            _klipyHasNext = false;
            // _klipyLoading is cleared so a stale request still waiting can't block the first page
            // of this search.
            _klipyLoading = false;
            _klipyTiles.Clear();
            KlipyNothingFound.Visibility = Visibility.Collapsed;

            KlipySectionTitle.Text = _klipyQuery.Length == 0
                ? (_klipyKind == "stickers" ? "Trending stickers" : "Trending GIFs")
                : "“" + _klipyQuery + "”";

            _klipyFilledFor = _klipyKind + "|" + _klipyQuery;
            KlipyScroll.ScrollToTop();

            await LoadMoreKlipyAsync();
        }

        private async Task LoadMoreKlipyAsync()
        {
            if (_klipyLoading || string.IsNullOrEmpty(_userId))
            {
                return;
            }
            // Page 0 means "ask"; after that there has to be a next page worth asking for, or
            // every scroll past the bottom would rebuild the same request the user just made.
            if (_klipyPage > 0 && !_klipyHasNext)
            {
                return;
            }

            _klipyLoading = true;
            int ask = _klipyAsk;
            string kind = _klipyKind;
            string query = _klipyQuery;
            // Pages are counted from 1. A _klipyPage of 0 means nothing has been loaded yet.
            int page = _klipyPage + 1;
            KlipyStatusText.Text = "Loading...";

            KlipyResultsPayload result;
            try
            {
                result = await _account.AskAsync(c => c.KlipySearchAsync(_userId, kind, query, page));
            }
            catch (Exception ex)
            {
                result = new KlipyResultsPayload { Message = "Couldn't reach the MIVOVO service: " + ex.Message };
            }

            // The person has moved on - typed another word, switched between GIFs and stickers -
            // while this asked, so this answer no longer belongs here.
            if (ask != _klipyAsk)
            {
                // A stale answer leaves _klipyLoading alone, because by now it belongs to the
                // newer search.
                return;
            }
            _klipyLoading = false;
            KlipyStatusText.Text = "";

            if (!result.Success)
            {
                KlipyNothingFound.Text = result.Message.Length > 0 ? result.Message : "That didn't work - try again in a moment.";
                // If a later page fails, the tiles already on show stay, and the message goes to
                // the status line instead.
                KlipyNothingFound.Visibility = _klipyTiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_klipyTiles.Count > 0)
                {
                    KlipyStatusText.Text = KlipyNothingFound.Text;
                }
                return;
            }

            _klipyPage = page;
            _klipyHasNext = result.HasNext;

            bool stickers = kind == "stickers";
            foreach (var item in result.Items)
            {
                // Both addresses, the preview included, have to be allowed, and an item already shown
                // is not added twice.
                if (!KlipyMedia.Allowed(item.Url) || !KlipyMedia.Allowed(item.PreviewUrl)
                    || _klipyTiles.Any(t => t.Slug == item.Slug))
                {
                    continue;
                }

                // Stickers are square tiles, and GIFs use their own width and height.
                double w = stickers ? StickerTile : GifTileWidth;
                double h = stickers ? StickerTile : GifTileHeight;
                _klipyTiles.Add(new KlipyTile
                {
                    Slug = item.Slug,
                    Url = item.Url,
                    Tip = item.Title.Length > 0 ? item.Title : (stickers ? "Sticker" : "GIF"),
                    TileWidth = w,
                    TileHeight = h,
                    View = KlipyMedia.Thumbnail(item.PreviewUrl, w, h, !stickers)
                });
            }

            // This only shows when nothing at all is on show. A later page that adds nothing keeps
            // the earlier tiles.
            if (_klipyTiles.Count == 0)
            {
                KlipyNothingFound.Text = query.Length == 0
                    ? "Nothing to show right now."
                    : "Nothing found for “" + query + "”.";
                KlipyNothingFound.Visibility = Visibility.Visible;
            }
        }

        private void KlipyScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Close to the bottom is the next page.
            if (KlipyScroll.ScrollableHeight > 0 && KlipyScroll.VerticalOffset >= KlipyScroll.ScrollableHeight - 160)
            {
                LoadMoreKlipyAsync();
            }
        }

        private void KlipyItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is KlipyTile tile)
            {
                SendKlipyAsync(tile);
            }
        }
    }
}
