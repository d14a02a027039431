using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task PushAvatarAsync(bool toAccount = true)
        {
            // Reading and scaling the image runs off the UI thread.
            var base64 = await System.Threading.Tasks.Task.Run(() =>
                Services.SharpScale.FileToBase64(_settings.AvatarImagePath, ModuleIconCanvas, ModuleIconCanvas));
            // If there is no usable image, nothing is sent anywhere.
            if (base64 == null) return;
            if (_chatClient.IsConnected)
            {
                // A failed live update is ignored; the account upload still goes ahead.
                try { await _chatClient.UpdateAvatarAsync(base64); } catch { }
            }
            if (!toAccount) return;
            await PushAvatarToAccountServerAsync(base64);
            // The stored hash comes from what the account server returns, so the next sync
            // compares against the server's copy.
            await RememberAccountAvatarAsync();
        }
        private async System.Threading.Tasks.Task SyncAvatarWithAccountAsync()
        {
            // Without a user id there is no account to sync with.
            if (string.IsNullOrEmpty(_userId)) return;
            string? remote;
            try { remote = await _account.AskAsync(c => c.GetMyAccountAvatarAsync(_userId)); }
            catch { return; }

            // The account has no avatar: a local picture, if its file still exists, is uploaded
            // instead.
            if (string.IsNullOrEmpty(remote))
            {
                if (!string.IsNullOrEmpty(_settings.AvatarImagePath) && File.Exists(_settings.AvatarImagePath))
                    await PushAvatarAsync();
                return;
            }

            var hash = AvatarHash(remote);
            // Nothing is downloaded when the account avatar is unchanged and the local file is
            // still there.
            if (hash == _settings.AccountAvatarHash && !string.IsNullOrEmpty(_settings.AvatarImagePath) &&
                File.Exists(_settings.AvatarImagePath))
                return;

            try
            {
                var bytes = Convert.FromBase64String(remote);
                // The file name uses the first 12 hex characters of the hash; a file already on
                // disk with that name is reused without rewriting.
                var path = System.IO.Path.Combine(AppFolders.Roaming, "account_avatar_" + hash[..12] + ".jpg");
                if (!File.Exists(path)) await File.WriteAllBytesAsync(path, bytes);
                // If the image fails to load, settings keep the previous avatar.
                if (!TryLoadImage(path, out var image)) return;
                _settings.AvatarImagePath = path;
                _settings.AccountAvatarHash = hash;
                SaveSettings();
                YourAvatar.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                RefreshYourTileAppearance();
            }
            catch { }
        }
        private async System.Threading.Tasks.Task RememberAccountAvatarAsync()
        {
            if (string.IsNullOrEmpty(_userId)) return;
            try
            {
                var remote = await _account.AskAsync(c => c.GetMyAccountAvatarAsync(_userId));
                if (string.IsNullOrEmpty(remote)) return;
                _settings.AccountAvatarHash = AvatarHash(remote);
                SaveSettings();
            }
            catch { }
        }
        /// <summary>
        /// SHA-256 of the base64 text itself, as 64 uppercase hex characters.
        /// </summary>
        private static string AvatarHash(string avatarBase64) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.ASCII.GetBytes(avatarBase64)));
        private void InitializePushToTalk()
        {
            _pushToTalk = _settings.PushToTalkEnabled;
            // 163 is the right Ctrl key.
            _pushToTalkKey = PushToTalkKeys.CanBeChosen(_settings.PushToTalkKey) ? _settings.PushToTalkKey : 163;

            // Fast enough that a quick tap of the key is noticed, slow enough to cost nothing.
            _pushToTalkTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
            {
                Interval = PushToTalkPollInterval,
            };
            _pushToTalkTimer.Tick += (_, _) => PollPushToTalkKey();
            ApplyPushToTalk();
        }
        private void ApplyPushToTalk()
        {
            _audioClient.PushToTalk = _pushToTalk;
            var polling = _pushToTalk && _currentVoiceChannel != null;
            // The timer is started or stopped only on a change in state.
            if (_pushToTalkTimer != null && _pushToTalkTimer.IsEnabled != polling)
            {
                if (polling) _pushToTalkTimer.Start();
                else _pushToTalkTimer.Stop();
            }
            // Outside voice or with push-to-talk off, talking is released so nothing stays open.
            if (!polling) SetPushToTalkHeld(false);

            SetYourStatusText(YourVoiceStatusText());
            RefreshPushToTalkDisplay();
        }

        private string YourVoiceStatusText()
        {
            if (_muted) return "🔇 Muted";
            return _pushToTalk ? "⌨ Push-to-talk" : "🟢 Speaking";
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        private void PollPushToTalkKey()
        {
            var now = DateTime.UtcNow;
            // The high bit of GetAsyncKeyState's result is set while the key is down.
            var pressed = (GetAsyncKeyState(_pushToTalkKey) & 0x8000) != 0;

            // If the key is also typing, we only talk when they're not typing.
            if (pressed && IsActive && PushToTalkKeys.IsTypingKey(_pushToTalkKey) && IsTypingInTextField())
                pressed = false;
            // While a new key is being chosen, nothing is ever sent.
            if (_choosingPushToTalkKey) pressed = false;

            // Only a real press refreshes the release timer, so the grace period runs from the
            // last press seen.
            if (pressed) _pushToTalkLastDownUtc = now;

            // Keep talking a beat past the last sighting - covers Windows' key auto-repeat gap.
            SetPushToTalkHeld(pressed || now - _pushToTalkLastDownUtc < PushToTalkReleaseDelay);
        }

        private void SetPushToTalkHeld(bool held)
        {
            // Both flags are compared, so a drifted audio client is brought back in line even when
            // the local flag already matches.
            if (_pushToTalkHeld == held && _audioClient.PushToTalkHeld == held) return;
            _pushToTalkHeld = held;
            _audioClient.PushToTalkHeld = held;
            RefreshPushToTalkDisplay();
        }

        private void SetPushToTalkEnabled(bool enabled)
        {
            _pushToTalk = enabled;
            _settings.PushToTalkEnabled = enabled;
            SaveSettings();
            ApplyPushToTalk();
        }

        private void RefreshPushToTalkDisplay()
        {
            var keyName = PushToTalkKeys.NameOf(_pushToTalkKey);
            PushToTalkButton.Content = _pushToTalk ? $"⌨  Push-to-Talk: hold {keyName}" : "⌨  Push-to-Talk: Off";

            if (_currentVoiceChannel != null)
            {
                VoiceBarChannelText.Text = !_pushToTalk ? _currentVoiceChannel
                    : _muted ? _currentVoiceChannel + " · muted"
                    : _pushToTalkHeld ? _currentVoiceChannel + " · talking"
                    : _currentVoiceChannel + " · hold " + keyName + " to talk";
            }

            PushToTalkCheckBox.IsChecked = _pushToTalk;
            RefreshUserPanelButtons();
            if (!_choosingPushToTalkKey) PushToTalkKeyText.Text = keyName;
        }

        /// <summary>
        /// Lights Mute and Deafen in your panel while they're on, and Push-to-Talk while it's in use.
        /// </summary>
        private void RefreshUserPanelButtons()
        {
            MuteButton.Background = _muted ? PanelButtonOn : PanelButtonOff;
            DeafenButton.Background = _deafened ? PanelButtonOn : PanelButtonOff;
            PushToTalkButton.Background = _pushToTalk ? PanelTileActive : PanelTileNormal;
        }

        private void PushToTalk_Click(object sender, RoutedEventArgs e)
        {
            SetPushToTalkEnabled(!_pushToTalk);
        }

        private void PushToTalkCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SetPushToTalkEnabled(PushToTalkCheckBox.IsChecked == true);
        }

        private void ChangePushToTalkKey_Click(object sender, RoutedEventArgs e)
        {
            if (_choosingPushToTalkKey)
            {
                StopChoosingPushToTalkKey();
                return;
            }

            _choosingPushToTalkKey = true;
            PushToTalkKeyText.Text = "Press a key or mouse button...";
            ChangePushToTalkKeyButton.Content = "Cancel";
        }

        private void StopChoosingPushToTalkKey()
        {
            _choosingPushToTalkKey = false;
            ChangePushToTalkKeyButton.Content = "Change key";
            RefreshPushToTalkDisplay();
        }

        private void ChoosePushToTalkKey(int virtualKey)
        {
            // Keys that can't be chosen are ignored, and choosing mode stays on.
            if (!PushToTalkKeys.CanBeChosen(virtualKey)) return;

            _pushToTalkKey = virtualKey;
            _settings.PushToTalkKey = virtualKey;
            SaveSettings();

            // Start silent on the new key, even if they're holding the old one.
            _pushToTalkLastDownUtc = DateTime.MinValue;
            StopChoosingPushToTalkKey();
            ApplyPushToTalk();
        }

        private static bool IsTypingInTextField()
        {
            return Keyboard.FocusedElement is TextBoxBase or PasswordBox;
        }

        private static int VirtualKeyOf(System.Windows.Input.KeyEventArgs e)
        {
            // Alt combinations and F10 arrive as Key.System, and IME or dead-key input arrives
            // under their own codes. The underlying key is taken so the real virtual key is
            // stored.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey
                : e.Key == System.Windows.Input.Key.ImeProcessed ? e.ImeProcessedKey
                : e.Key == System.Windows.Input.Key.DeadCharProcessed ? e.DeadCharProcessedKey
                : e.Key;
            return System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        }

        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_choosingPushToTalkKey)
            {
                e.Handled = true;
                // Escape cancels and so can't itself be chosen. Auto-repeats are ignored so
                // holding a key picks it once.
                if (e.Key == System.Windows.Input.Key.Escape)
                    StopChoosingPushToTalkKey();
                else if (!e.IsRepeat)
                    ChoosePushToTalkKey(VirtualKeyOf(e));
                return;
            }
            SwallowPushToTalkKey(e);
        }
        private void MainWindow_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key-up events are swallowed too while choosing, so the chosen key's release reaches
            // nothing else.
            if (_choosingPushToTalkKey) e.Handled = true;
            else SwallowPushToTalkKey(e);
        }

        /// <summary>
        /// When the push-to-talk key is also a typing key and no text field has focus,
        /// its keystrokes are swallowed while you're in voice.
        /// </summary>
        private void SwallowPushToTalkKey(System.Windows.Input.KeyEventArgs e)
        {
            // Keystrokes are swallowed only in voice with push-to-talk on, and never while a text
            // field has focus.
            if (!_pushToTalk || _currentVoiceChannel == null) return;
            if (!PushToTalkKeys.IsTypingKey(_pushToTalkKey) || IsTypingInTextField()) return;
            if (VirtualKeyOf(e) == _pushToTalkKey)
                e.Handled = true;
        }

        /// <summary>
        /// While a key is being chosen, the middle and side mouse buttons can be chosen too.
        /// </summary>
        private void MainWindow_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_choosingPushToTalkKey) return;
            // These are the Windows virtual-key codes for the middle and two side buttons. Left
            // and right clicks fall through and can't be chosen.
            var virtualKey = e.ChangedButton switch
            {
                MouseButton.XButton1 => 0x05,
                MouseButton.XButton2 => 0x06,
                MouseButton.Middle => 0x04,
                _ => 0,
            };
            if (virtualKey == 0) return;
            e.Handled = true;
            ChoosePushToTalkKey(virtualKey);
        }

        /// <summary>
        /// The voice-user count the rail shows for a server.
        /// </summary>
        private void ApplyRailVoice(RecentServerView view)
        {
            if (_voiceKeeper != null && SameServer(view.Host, view.Port, _voiceAwayHost, _voiceAwayPort))
            {
                // While you're kept in voice on another server, that server counts at least 1
                // (you). If it is also the current server, the larger of the two counts wins.
                view.InVoice = Math.Max(view.IsCurrent ? _currentServerInVoice : 0, Math.Max(1, _awayServerInVoice));
                return;
            }

            if (view.IsCurrent) view.InVoice = _currentServerInVoice;
            else view.InVoice = view.ServerId.Length > 0 && _railVoice.TryGetValue(view.ServerId, out var inVoice) ? inVoice : 0;
        }

        /// <summary>
        /// What's happening on the server you're kept in voice on.
        /// </summary>
        private void ShowAwayServerVoice(Dictionary<string, List<VoiceParticipant>>? state)
        {
            // A null state zeroes the count but leaves the rail cache as it was.
            _awayServerInVoice = state == null ? 0 : CountInVoice(state);
            if (state != null)
            {
                var awayView = _serverRail.FirstOrDefault(v => SameServer(v.Host, v.Port, _voiceAwayHost, _voiceAwayPort));
                KeepRailVoiceFresh(awayView, _awayServerInVoice);
            }
            foreach (var view in _serverRail) ApplyRailVoice(view);
        }
        private void KeepRailVoiceFresh(RecentServerView? view, int inVoice)
        {
            // Rows without a server id are skipped, and negative counts are stored as 0.
            if (view != null && view.ServerId.Length > 0) _railVoice[view.ServerId] = Math.Max(0, inVoice);
        }
        private void TakeYourselfOffAwayRailVoice()
        {
            var awayView = _serverRail.FirstOrDefault(v => SameServer(v.Host, v.Port, _voiceAwayHost, _voiceAwayPort));
            // Takes you out of the away server's cached count. The floor of 1 before subtracting
            // keeps the result at 0 or more: 0 or 1 gives 0, 3 gives 2.
            KeepRailVoiceFresh(awayView, Math.Max(1, _awayServerInVoice) - 1);
        }

        /// <summary>
        /// How many people are in voice across every channel.
        /// </summary>
        private static int CountInVoice(Dictionary<string, List<VoiceParticipant>> state)
        {
            // A person is counted once however many channels list them. They are identified by
            // Key, or by User when Key is empty, and compared ignoring case. So "Ann" in two
            // channels counts as 1.
            return state.Values
                .SelectMany(list => list)
                .Select(p => p.Key.Length > 0 ? p.Key : p.User)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Keeps each joined server's voice-user count, so a server you're connected to
        /// at once shows who's in voice without having to switch to it.
        /// </summary>
        private void RememberRailVoice(IEnumerable<MyServerInfo> servers)
        {
            // Each full server list replaces the cache, so servers no longer listed drop out.
            _railVoice.Clear();
            foreach (var server in servers)
                if (!string.IsNullOrEmpty(server.ServerId)) _railVoice[server.ServerId] = server.InVoice;
            foreach (var view in _serverRail) ApplyRailVoice(view);
        }

        /// <summary>
        /// Keeps each joined server's unread chat as the MIVOVO service counts it, so the rail
        /// marks a server with something new without having to switch to it.
        /// </summary>
        private void RememberRailUnread(IEnumerable<MyServerInfo> servers)
        {
            _railUnread.Clear();
            foreach (var server in servers)
                if (!string.IsNullOrEmpty(server.ServerId)) _railUnread[server.ServerId] = (server.Unread, server.Mentions);
            foreach (var view in _serverRail) view.HasUnread = RailHasUnread(view.ServerId);
        }
        /// <summary>
        /// A server is marked when it has unread chat or at least one mention; unknown ids are
        /// never marked.
        /// </summary>
        private bool RailHasUnread(string serverId) =>
            _railUnread.TryGetValue(serverId, out var unread) && (unread.Unread || unread.Mentions > 0);
        private void ShowCurrentServerVoice(Dictionary<string, List<VoiceParticipant>>? state)
        {
            _currentServerInVoice = state == null ? 0 : CountInVoice(state);
            if (state != null)
            {
                var current = _serverRail.FirstOrDefault(v => v.IsCurrent);
                KeepRailVoiceFresh(current, _currentServerInVoice);
            }
            foreach (var view in _serverRail) ApplyRailVoice(view);
        }
        /// <summary>
        /// Used when the server sent no owner role; it holds every permission.
        /// </summary>
        private RoleInfo OwnerRole => _serverOwnerRole ?? new RoleInfo
        {
            Id = OwnerRoleId, Name = OwnerRoleId,
            Color = "#F1C40F", IconEmoji = "👑",
            Permissions = RolePermissions.All.Select(p => p.Key).ToList(),
        };
        private bool ServerHasEditableRoles => _serverRoles != null;

        /// <summary>
        /// Used when the server hasn't sent its roles. List order sets rank, so Admin outranks the
        /// default role.
        /// </summary>
        private List<RoleInfo> CurrentRoles => _serverRoles ?? new List<RoleInfo>
        {
            new() { Id = "Admin", Name = "Admin", Color = "#E67E22", Permissions = RolePermissions.OldAdmin.ToList() },
            new() { Id = DefaultRoleId, Name = DefaultRoleId, Color = "#99AAB5", Permissions = RolePermissions.Basic.ToList() },
        };
        /// <summary>
        /// A role id from the server wins. Otherwise only the owner or "Admin" names are kept, and
        /// anything else counts as the default role.
        /// </summary>
        private string MyRoleId => _myRoleIdFromServer ?? (_myRole is OwnerRoleId or "Admin" ? _myRole : DefaultRoleId);
        private bool Can(string permission)
        {
            // While not connected, every permission check passes.
            if (!_chatClient.IsConnected) return true;
            // A permission set sent by the server replaces the role lookup entirely, even for the
            // owner.
            if (_myPermissionsFromServer != null) return _myPermissionsFromServer.Contains(permission);
            if (MyRoleId == OwnerRoleId) return true;
            return CurrentRoles.FirstOrDefault(r => r.Id == MyRoleId)?.Permissions.Contains(permission) == true;
        }
        private int RankOf(string roleId)
        {
            if (roleId == OwnerRoleId) return -1;
            var roles = CurrentRoles;
            var index = roles.FindIndex(r => r.Id == roleId);
            // A lower number is a higher rank. Owner is -1, above every listed role. A role id not
            // in the list ranks with the last role. With the two fallback roles, Admin is 0 and
            // both the default role and any unknown id are 1.
            return index < 0 ? roles.Count - 1 : index;
        }
        private bool AmAbove(string roleId)
        {
            // The comparison is strict, so two members of equal rank can't act on each other.
            return RankOf(MyRoleId) < RankOf(roleId);
        }
        private static string RoleIdOf(UserRoleInfo entry)
        {
            return string.IsNullOrEmpty(entry.RoleId) ? entry.Role : entry.RoleId;
        }
        private bool CanEditServerIdentity() => Can("ManageServer");
        private bool CheckCanEditIdentityOrWarn() =>
            CheckCanOrWarn("ManageServer", "Your role can't change this server's name, pictures or Org Home (that takes Manage Server).");
        private bool CheckCanOrWarn(string permission, string why)
        {
            if (Can(permission))
                return true;
            MessageBox.Show(why, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        private void RefreshIdentityEditVisibility()
        {
            var mayEdit = CanEditServerIdentity();
            var anyGear = mayEdit || Can("ManageRoles") || Can("KickMembers");

            ServerSettingsGearButton.Visibility = anyGear ? Visibility.Visible : Visibility.Collapsed;

            EditHomeTitleButton.Visibility = mayEdit ? Visibility.Visible : Visibility.Collapsed;
            EditHomeDescriptionButton.Visibility = mayEdit ? Visibility.Visible : Visibility.Collapsed;

            RefreshCategoryHeaderEditing();
            RefreshMessageBoxPermission();
            RefreshAllMessageActions();
            ApplyServerModules();
            if (ServerSettingsOverlay.Visibility == Visibility.Visible) RefreshServerSettingsAccess();
        }

        /// <summary>
        /// What the server settings offer your role: the soundboard tab, and what the role editor
        /// lets you change.
        /// </summary>
        private void RefreshServerSettingsAccess()
        {
            RefreshSoundboardSettingsTab();
            RefreshRolesEditor();
        }
        private void OnRosterReceived(List<UserRoleInfo> roster)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _roster = roster;
                // The role is applied before the list is rebuilt, since ranks and badges depend on
                // it.
                ApplyMyRole();
                RebuildMembersList();
            });
        }

        /// <summary>
        /// The members list from the roster: online first, then by role, then by name - each row
        /// with its picture, its name in its colour (dimmed when offline), its role and its level.
        /// </summary>
        private void RebuildMembersList()
        {
            var roles = EditorRoles;
            _members.Clear();
            foreach (var entry in _roster
                         .OrderByDescending(r => r.Online)
                         .ThenBy(r => RankOf(RoleIdOf(r)))
                         .ThenBy(r => r.Username, StringComparer.CurrentCultureIgnoreCase))
            {
                // You are matched by member key once the server has sent it, and before that by
                // username ignoring case.
                var isYou = _myMemberKey != null
                    ? entry.Key == _myMemberKey
                    : string.Equals(entry.Username, _chatClient.Username, StringComparison.OrdinalIgnoreCase);
                // Your own name colour comes from settings; other members use colours received for
                // them, or white when none is known.
                var hex = isYou ? _settings.NameColor : _remoteNameColors.GetValueOrDefault(entry.Username);
                var hasPicture = TryResolveAvatarBrush(entry.Username, out var avatar);
                var row = new MemberRowView
                {
                    Key = entry.Key,
                    Username = entry.Username,
                    Account = entry.Account,
                    DisplayText = entry.Username,
                    RoleId = RoleIdOf(entry),
                    RoleName = roles.FirstOrDefault(r => r.Id == RoleIdOf(entry))?.Name ?? entry.Role,
                    IsYou = isYou,
                    NameBrush = StatusLook.Normal(entry.Status, entry.Online) == StatusLook.Offline ? StatusLook.DimName
                        : hex == null ? Brushes.White : SafeBrush(hex),
                    AvatarBrush = avatar,
                    InitialVisibility = hasPicture ? Visibility.Collapsed : Visibility.Visible,
                };
                ApplyLevel(row);
                _members.Add(row);
            }
            RefreshMailMarks();
        }

        /// <summary>
        /// A member's menu as it opens: Add Friend as it stands, then what your role lets you do to
        /// them - give a role below your own, kick, hand the server over, stop their trading.
        /// </summary>
        private void MemberMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: MemberRowView member, ContextMenu: { } menu }) return;
            SetAddFriendItem(menu, AccountOf(member), member.IsYou);
            // Items added on an earlier opening carry the "role-items" tag and are removed first,
            // so reopening the menu doesn't stack duplicates.
            foreach (var old in menu.Items.OfType<FrameworkElement>().Where(i => Equals(i.Tag, "role-items")).ToList())
                menu.Items.Remove(old);

            var items = new List<MenuItem>();
            // Role and kick items appear only for someone ranked below you, and never for
            // yourself.
            if (_chatClient.IsConnected && !member.IsYou && AmAbove(member.RoleId))
            {
                var give = new MenuItem { Header = "Give Role" };
                foreach (var role in CurrentRoles.Where(CanEditRole))
                {
                    var item = new MenuItem { Header = role.Name, IsChecked = role.Id == member.RoleId };
                    var roleId = role.Id;
                    item.Click += (_, _) => _chatClient.SetRoleAsync(member.Username, roleId, member.Key);
                    give.Items.Add(item);
                }
                if (give.Items.Count > 0) items.Add(give);
                if (Can("KickMembers"))
                {
                    var kick = new MenuItem { Header = "Kick" };
                    kick.Click += async (_, _) =>
                    {
                        if (MessageBox.Show($"Remove {member.Username} from this server?", "MIVOVO",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                            await _chatClient.KickMemberAsync(member.Username, member.Key);
                    };
                    items.Add(kick);
                }
            }
            // Transfer needs a member key; members without one are never offered it.
            if (CanTransferOwnership && !member.IsYou && member.Key.Length > 0)
            {
                var transfer = new MenuItem { Header = "Transfer Ownership..." };
                transfer.Click += (_, _) => TransferOwnershipTo(member);
                items.Add(transfer);
            }
            if (TradeBlockMenuItem(member) is { } tradeBlock) items.Add(tradeBlock);

            // The separator is added only when both the existing items and the new ones are
            // non-empty.
            if (items.Count > 0 && menu.Items.Count > 0) menu.Items.Add(new Separator { Tag = "role-items" });
            foreach (var item in items)
            {
                item.Tag = "role-items";
                menu.Items.Add(item);
            }
            // Marking the event handled stops an empty menu from opening.
            e.Handled = menu.Items.Count == 0;
        }
        private void OnOwnMembershipReceived(OwnMembershipPayload own, int generation)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Drops payloads that arrive after a reconnect, which belong to an earlier
                // connection.
                if (generation != _chatClient.CurrentGeneration) return;
                // Mention flags, unread counts and reactions depend on your member key, so they
                // are recomputed only when it changes.
                var keyChanged = _myMemberKey != own.Key;
                _myRoleFromServer = own.Role;
                _myMemberKey = own.Key;
                _myRoleIdFromServer = own.RoleId;
                _myPermissionsFromServer = own.Permissions?.ToHashSet();
                ApplyMyRole();
                RebuildMembersList();
                if (keyChanged)
                {
                    foreach (var message in _allMessages) FlagMention(message);
                    UpdateUnread();
                    RefreshAllReactions();
                }
            });
        }
        private void OnServerRolesReceived(ServerRolesPayload payload, int generation)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Same generation guard: roles from an earlier connection are ignored.
                if (generation != _chatClient.CurrentGeneration) return;
                _serverRoles = payload.Roles;
                _serverOwnerRole = payload.Owner;
                // The owner role's Id is forced to OwnerRoleId so that the rank and permission
                // checks recognise it.
                if (_serverOwnerRole != null) _serverOwnerRole.Id = OwnerRoleId;
                RebuildMembersList();
                RefreshIdentityEditVisibility();
                RefreshRolesEditor();
            });
        }

        /// <summary>
        /// The server refused something: a role being saved says so under the role, anything
        /// else in a box.
        /// </summary>
        private void OnPermissionDenied(string why)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A pending role save takes only the first denial; later denials go to a message
                // box.
                if (_roleSavePending)
                {
                    _roleSavePending = false;
                    RoleEditorStatusText.Foreground = Brushes.IndianRed;
                    RoleEditorStatusText.Text = why;
                    return;
                }
                MessageBox.Show(why, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }
        private void ForgetOwnMembership()
        {
            _myRoleFromServer = null;
            _myMemberKey = null;
            _myRoleIdFromServer = null;
            _myPermissionsFromServer = null;
            _serverRoles = null;
            _serverOwnerRole = null;
        }
        private void ApplyMyRole()
        {
            if (_myRoleFromServer != null)
            {
                _myRole = _myRoleFromServer;
            }
            else
            {
                var me = _roster.FirstOrDefault(r => string.Equals(r.Username, _chatClient.Username, StringComparison.OrdinalIgnoreCase));
                // Without a role from the server, your role is read from the roster by username,
                // falling back to the default role.
                _myRole = me?.Role ?? DefaultRoleId;
            }

            // The default role shows no badge.
            YourRoleBadge.Text = MyRoleId == DefaultRoleId ? "" : _myRole;
            RefreshIdentityEditVisibility();
            RefreshFleetMembersButton();
        }
    }
}
