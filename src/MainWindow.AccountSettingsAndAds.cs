using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using WF = System.Windows.Forms;
using Mivovo.Models;
using Mivovo.Services;
using Microsoft.Win32;

namespace Mivovo
{
    public partial class MainWindow : Window
    {
        private void OpenAccountSettings_Click(object sender, RoutedEventArgs e)
        {
            // For a username login the first field is the username;
            // otherwise it shows the account name the server sent back.
            SettingsUsernameText.Text = string.IsNullOrEmpty(_accountUsername) ? _settings.LoginUsername : _accountUsername;
            RefreshKeepSignedIn();
            SettingsDisplayNameTextBox.Text = _settings.Username;
            SettingsAccountServerHostTextBox.Text = _settings.AccountServerHost;
            AccountSettingsStatusText.Text = "";
            ClearPasswordFields();
            RefreshAccountSettingsPreviews();
            BuildCardBackPicker();
            CardBackStatusText.Text = "";
            FillAudioDeviceLists();
            RefreshPushToTalkDisplay();
            RefreshAboutPage();
            SelectSettingsTab(SettingsTabMyAccount);
            AccountSettingsOverlay.Visibility = Visibility.Visible;
            // Not awaited, so the overlay shows at once and the developer check finishes
            // afterwards.
            CheckDeveloperAsync();
        }

        /// <summary>
        /// Closes the settings window and clears the password boxes, so old attempts
        /// don't stay in memory.
        /// </summary>
        private void CloseAccountSettings_Click(object sender, RoutedEventArgs e)
        {
            // Key capture and the mic test stop with the overlay, so neither keeps running unseen.
            if (_choosingPushToTalkKey)
                StopChoosingPushToTalkKey();
            StopMicTest();
            ClearPasswordFields();
            AccountSettingsOverlay.Visibility = Visibility.Collapsed;
        }

        private void ClearPasswordFields()
        {
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            ChangePasswordStatusText.Text = "";
        }

        // Tabbed settings navigation.
        private void SettingsTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button tab)
                SelectSettingsTab(tab);
        }

        /// <summary>Lights the tab and shows its page - the one its Tag names - hiding the others of its list.</summary>
        private void ShowTabPage(Panel tabs, Button selected)
        {
            foreach (Button tab in tabs.Children.OfType<Button>())
            {
                var isSelected = ReferenceEquals(tab, selected);
                tab.Background = isSelected ? new SolidColorBrush(Color.FromRgb(46, 51, 64)) : Brushes.Transparent;
                tab.Foreground = isSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(181, 186, 193));
                // A tab with no Tag, or one whose Tag names no element, only changes colour.
                if (tab.Tag is string panel && FindName(panel) is FrameworkElement content)
                    content.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SelectSettingsTab(Button selected)
        {
            // Moving to any other tab stops key capture and the mic test. Selecting Voice again
            // leaves them running.
            if (!ReferenceEquals(selected, SettingsTabVoice))
            {
                if (_choosingPushToTalkKey)
                    StopChoosingPushToTalkKey();
                StopMicTest();
            }
            ShowTabPage(SettingsTabList, selected);
            SettingsPageTitle.Text = selected.Content as string
                ?? (ReferenceEquals(selected, SettingsTabDeveloper) ? "Developer Tools" : "");
            SettingsPageScroll.ScrollToTop();
            if (ReferenceEquals(selected, SettingsTabDeveloper))
                LoadDeveloperPageAsync();
            if (ReferenceEquals(selected, SettingsTabPrivacy))
                LoadBlockedListAsync();
        }

        /// <summary>Fills the Privacy tab with the people you've blocked, as the account server has them.</summary>
        private async Task LoadBlockedListAsync()
        {
            // Bound before fetching, so the previous entries still show when the fetch fails or
            // nobody is signed in.
            BlockedUsersList.ItemsSource = _blockedUsers;
            if (string.IsNullOrEmpty(_userId))
                return;
            try
            {
                var payload = await _account.AskAsync(c => c.GetBlockedAsync(_userId));
                // Cleared only once an answer has arrived, so a failed fetch leaves the list as it
                // was.
                _blockedUsers.Clear();
                foreach (var blocked in payload.Blocked)
                    _blockedUsers.Add(blocked);
            }
            catch
            {
                // Account server unreachable: the list stays as it was.
            }
        }

        /// <summary>Unblocks one person on the Privacy tab, then shows the list as the account server has it.</summary>
        private async void Unblock_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not BlockedUserInfo blocked || string.IsNullOrEmpty(_userId))
                return;
            try
            {
                // false asks for an unblock.
                var (success, message, _) = await _account.AskAsync(c => c.BlockUserAsync(_userId, blocked.UserId, blocked.Username, false));
                if (!success)
                    MessageBox.Show(message, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                MessageBox.Show(ServiceDidNotAnswer, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Reloaded whether the unblock worked or not, so the list matches the server.
            await LoadBlockedListAsync();
        }

        private void RefreshAboutPage()
        {
            var version = MivovoUpdater.CurrentVersion;
            // An empty version string shows as "Version unknown".
            AboutVersionText.Text = version.Length > 0 ? "Version " + version : "Version unknown";
            AboutUpdatesText.Text = "MIVOVO keeps itself up to date: it checks when it starts and every "
                + "few hours, and tells you when a new version is ready.";
            AboutUpdatesText.Visibility = MivovoUpdater.CanUpdate ? Visibility.Visible : Visibility.Collapsed;

            // The icon loads once; later visits keep the picture already set.
            if (AboutIconImage.Source == null
                && TryLoadImage(Path.Combine(AppContext.BaseDirectory, "Assets", "app_icon.png"),
                    out var icon))
            {
                AboutIconImage.Source = icon;
            }
        }

        /// <summary>
        /// Every few hours, looks for a newer MIVOVO. One found is downloaded, then put in and
        /// started once you aren't in the middle of typing.
        /// </summary>
        private void InitializeUpdates()
        {
            // Without update support, no timer is created at all.
            if (!MivovoUpdater.CanUpdate) return;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = UpdateCheckInterval };
            timer.Tick += async (_, _) =>
            {
                var update = await MivovoUpdater.CheckAsync(TimeSpan.FromSeconds(8));
                // A version that failed a moment ago is skipped here too, the same as at start-up.
                if (update == null || MivovoUpdater.TriedJustNow(update.TargetFullRelease.Version.ToString())) return;
                // Stopped while downloading and installing, so a later tick can't start a second
                // update alongside this one.
                timer.Stop();
                try
                {
                    await MivovoUpdater.DownloadAsync(update);
                    while (Keyboard.FocusedElement is TextBox { Text.Length: > 0 }) await Task.Delay(TimeSpan.FromSeconds(5));
                    // Runs after the wait above, which checks every 5 s while a text box with text
                    // in it has focus, so a half-typed message isn't cut off by the restart.
                    await MivovoUpdater.ApplyAndRestartAsync(update);
                }
                catch
                {
                    // Only a failure restarts the timer. A successful install restarts the app
                    // instead.
                    timer.Start(); // not this time: the next check tries again
                }
            };
            timer.Start();
        }

        // Profile previews.
        private void RefreshAccountSettingsPreviews()
        {
            SettingsAvatarPreview.Fill = _settings.AvatarImagePath != null && TryLoadImage(_settings.AvatarImagePath, out var avatar)
                ? SettingsAvatarPreview.Fill = new ImageBrush(avatar) { Stretch = Stretch.UniformToFill }
                : new SolidColorBrush(Color.FromRgb(88, 101, 242));
            SettingsUserBannerPreview.Source = _settings.UserTopBannerImagePath != null
                                               && TryLoadImage(_settings.UserTopBannerImagePath, out var userBanner)
                ? userBanner
                : null;
        }

        // Card backs: the plain back, then every bundled pattern; yours is outlined, and a click makes it yours.
        private void BuildCardBackPicker()
        {
            CardBackPicker.Children.Clear();
            // With no pick, the name is "", which outlines the Plain tile.
            var mine = CardBacks.NameFor(_accountUsername) ?? "";
            // Plain comes first, with the empty name.
            foreach (var (name, label) in CardBacks.All.Prepend(("", "Plain")))
            {
                var tile = new Border
                {
                    Width = 150, Height = 40, Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                    Background = CardBacks.Make(name, PickerColor), BorderThickness = new Thickness(2),
                    BorderBrush = name == mine ? AdsMivovoBlue : Brushes.Transparent, ToolTip = label,
                    Child = new TextBlock { Text = label, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center }
                };
                tile.MouseLeftButtonUp += async (_, _) =>
                {
                    if (string.IsNullOrEmpty(_userId))
                        return;
                    CardBackStatusText.Text = "Saving...";
                    try
                    {
                        var (success, message, _) = await _account.AskAsync(c => c.SetCardBackAsync(_userId, name));
                        if (!success)
                        {
                            CardBackStatusText.Text = message;
                            return;
                        }
                        // Records when you picked, so a card-back answer asked for before this
                        // moment can't overwrite the pick.
                        _cardBackPickedUtc = DateTime.UtcNow;
                        CardBacks.SetOne(_accountUsername, name);
                        // Rebuilt so the outline moves to the new pick.
                        BuildCardBackPicker();
                        CardBackStatusText.Text = "Saved.";
                    }
                    catch
                    {
                        CardBackStatusText.Text = ServiceDidNotAnswer;
                    }
                };
                CardBackPicker.Children.Add(tile);
            }
        }

        /// <summary>
        /// Keeps everyone shown here drawn with their own card back: asked for again as soon as someone new
        /// is shown, and every CardBacksEvery anyway. An answer asked for before your own pick doesn't undo it.
        /// </summary>
        private void InitializeCardBacks()
        {
            // The 5 s tick only decides whether to ask. A request goes out when someone new is
            // shown or CardBacksEvery has passed.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += async (_, _) =>
            {
                // Empty names are dropped. The set ignores case, so "Ann" and "ann" are asked for
                // once.
                var shown = _members.Select(AccountOf).Concat(_friends.Select(f => f.Username)).Append(_accountUsername)
                    .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // && binds tighter than ||: skip when nobody is signed in, or when nobody new is
                // shown and the next ask isn't due yet.
                if (string.IsNullOrEmpty(_userId)
                    || shown.IsSubsetOf(_cardBacksAsked) && DateTime.UtcNow - _cardBacksAskedUtc < CardBacksEvery)
                    return;
                // The time the request left, compared below with your own pick time.
                var asked = DateTime.UtcNow;
                // The asked set and time are updated before the request. A failed request
                // therefore waits for the next due time, and ticks in between don't repeat it.
                _cardBacksAsked.Clear();
                _cardBacksAsked.UnionWith(shown);
                _cardBacksAskedUtc = asked;
                try
                {
                    var payload = await _account.AskAsync(c => c.GetCardBacksAsync(_userId, shown));
                    // For example, a request asked at 10 s and answered at 12 s, after a pick at
                    // 11 s, is thrown away.
                    if (_cardBackPickedUtc < asked)
                        CardBacks.Set(payload.CardBacks);
                }
                catch
                {
                    // Account server unreachable: the card backs in hand stay.
                }
            };
            timer.Start();
        }

        private async void SaveAccountSettings_Click(object sender, RoutedEventArgs e)
        {
            // The display name is checked first. On error, the host is not saved either.
            var error = await ApplyAndSaveDisplayNameAsync(SettingsDisplayNameTextBox.Text.Trim());
            if (error != null)
            {
                AccountSettingsStatusText.Foreground = new SolidColorBrush(Color.FromRgb(224, 108, 117));
                AccountSettingsStatusText.Text = error;
                SettingsDisplayNameTextBox.Text = _settings.Username;    // put the saved name back
                return;
            }
            var host = SettingsAccountServerHostTextBox.Text.Trim();
            // A blank host is saved as the default host.
            _settings.AccountServerHost = string.IsNullOrEmpty(host) ? "203.0.113.10" : host;
            SaveSettings();
            AccountSettingsStatusText.Foreground = Brushes.LightGreen;
            AccountSettingsStatusText.Text = "Saved.";
        }

        // The settings window's pickers: choose a picture, then crop it; the crop overlay
        // returns to the settings window afterwards.
        private void SettingsChangeAvatar_Click(object sender, MouseButtonEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Choose your avatar image", Filter = ImageFileFilter };
            if (dialog.ShowDialog() != true)
                return;
            AccountSettingsOverlay.Visibility = Visibility.Collapsed;
            // Tells the crop overlay to reopen the settings window when it finishes.
            _cropReturnToAccountSettings = true;
            ShowCropOverlay(dialog.FileName, CropTarget.Avatar);
        }

        private void SettingsChangeUserBanner_Click(object sender, MouseButtonEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Choose your personal banner image", Filter = ImageFileFilter };
            if (dialog.ShowDialog() != true)
                return;
            AccountSettingsOverlay.Visibility = Visibility.Collapsed;
            _cropReturnToAccountSettings = true;
            ShowCropOverlay(dialog.FileName, CropTarget.UserTopBanner);
        }

        // ===================== AUDIO DEVICES (My Account > Voice tab) =====================

        /// <summary>
        /// Enumerates the devices off the UI thread, then fills both pickers.
        /// </summary>
        private async void FillAudioDeviceLists()
        {
            List<string> inputs, outputs;
            // Enumeration runs on a worker thread. The await returns to the UI thread before the
            // pickers are touched.
            try
            {
                (inputs, outputs) = await Task.Run(() => (AudioClient.GetInputDeviceNames(),
                                                         AudioClient.GetOutputDeviceNames()));
            }
            catch
            {
                return;   // enumeration failed: leave the pickers as they are
            }

            // Suppresses the SelectionChanged handlers while the pickers are filled, so filling
            // doesn't save settings or reapply devices.
            _fillingAudioDevices = true;
            try
            {
                AudioInputDeviceCombo.ItemsSource = WithChosen(inputs, _settings.AudioInputDeviceName);
                AudioOutputDeviceCombo.ItemsSource = WithChosen(outputs, _settings.AudioOutputDeviceName);
                AudioInputDeviceCombo.SelectedItem = string.IsNullOrEmpty(_settings.AudioInputDeviceName)
                    ? "Default" : _settings.AudioInputDeviceName;
                AudioOutputDeviceCombo.SelectedItem = string.IsNullOrEmpty(_settings.AudioOutputDeviceName)
                    ? "Default" : _settings.AudioOutputDeviceName;
            }
            finally
            {
                _fillingAudioDevices = false;
            }
        }

        /// <summary>The device list with the chosen entry added when it isn't enumerated (not plugged in).</summary>
        private static List<string> WithChosen(List<string> names, string? chosen)
        {
            // Adds to the list it is given and returns that same list. A saved device that isn't
            // plugged in still shows as selected.
            if (!string.IsNullOrEmpty(chosen) && !names.Contains(chosen))
                names.Add(chosen);
            return names;
        }

        /// <summary>Keeps the pickers and any live mic test current as devices change.</summary>
        private void OnAudioDevicesChanged()
        {
            // BeginInvoke moves the work onto the UI thread before any control is touched.
            Dispatcher.BeginInvoke(() =>
            {
                // The lists refresh only while settings are open. Opening settings fills them
                // again anyway.
                if (AccountSettingsOverlay.Visibility == Visibility.Visible)
                    FillAudioDeviceLists();
                RestartMicTestIfRunning();
            });
        }

        private void AudioInputDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingAudioDevices || AudioInputDeviceCombo.SelectedItem == null)
                return;
            var name = AudioInputDeviceCombo.SelectedItem as string;
            // "Default" and an empty entry are both stored as null, the same as no choice.
            _settings.AudioInputDeviceName = string.IsNullOrEmpty(name) || name == "Default" ? null : name;
            SaveSettings();
            _audioClient.ApplyDeviceSelection(_settings.AudioInputDeviceName, _settings.AudioOutputDeviceName);
            RestartMicTestIfRunning();
        }

        private void AudioOutputDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingAudioDevices || AudioOutputDeviceCombo.SelectedItem == null)
                return;
            var name = AudioOutputDeviceCombo.SelectedItem as string;
            _settings.AudioOutputDeviceName = string.IsNullOrEmpty(name) || name == "Default" ? null : name;
            SaveSettings();
            _audioClient.ApplyDeviceSelection(_settings.AudioInputDeviceName, _settings.AudioOutputDeviceName);
            RestartMicTestIfRunning();
        }

        // Sign out: tell the account server the session is over (so the token can't be used again),
        // forget the saved password, then restart so the login window appears instead.
        private void LogOut_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Log out of this account?", "MIVOVO",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The token is captured before it is cleared, so the logout request still carries it.
            // That request isn't awaited.
            var token = ChatClient.SessionToken;
            ChatClient.SessionToken = null;                 // our requests need no long-lived token any more
            if (!string.IsNullOrEmpty(token))
                _ = AskAccountServerAsync(c => c.LogoutAsync(token), (false, "", null));
            RememberedLogin.Forget(_settings);
            SaveSettings();
            _chatClient.Disconnect();
            // Set before Close, so closing the main window doesn't end the app before the login
            // dialog opens. OpenMainWindow restores the mode.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Close();
            ((App)System.Windows.Application.Current).ShowLoginAgain();
        }

        // ===================== RIGHT-CLICKING A MEMBER OR A CHAT LINE =====================

        private void SetAddFriendItem(ContextMenu menu, string? account, bool isYou)
        {
            // A menu with no item tagged AddFriendTag is left as it is.
            if (menu.Items.OfType<MenuItem>().FirstOrDefault(i => Equals(i.Tag, AddFriendTag)) is not { } item)
                return;

            // Hidden for yourself, for a line with no known account, and while signed out.
            if (isYou || string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(_userId))
            {
                item.Visibility = Visibility.Collapsed;
                return;
            }

            item.Visibility = Visibility.Visible;
            // Checked in order: friends, then sent requests, then received ones. The first match
            // sets the label.
            if (_friends.Any(f => IsFriend(f, account)))
            {
                item.Header = "Friends ✓";
                item.IsEnabled = false;
            }
            else if (_outgoingRequests.Any(f => IsFriend(f, account)))
            {
                item.Header = "Friend Request Sent";
                item.IsEnabled = false;
            }
            else if (_incomingRequests.Any(f => IsFriend(f, account)))
            {
                item.Header = "Wants to be friends - see My Home";
                item.IsEnabled = false;
            }
            else
            {
                item.Header = "Add Friend";
                item.IsEnabled = true;
            }
        }

        /// <summary>
        /// The member who sent a chat line. Every other entry, or a sender who isn't in the
        /// member list, is null, and the caller decides what null means.
        /// </summary>
        private MemberRowView? MemberOfMessage(ChatMessage message)
        {
            // A chat line with From is matched by member key. Without From, it matches the
            // username, ignoring case.
            if (message.Type == "chat")
                return string.IsNullOrEmpty(message.From)
                    ? _members.FirstOrDefault(m => string.Equals(m.Username, message.User, StringComparison.OrdinalIgnoreCase))
                    : _members.FirstOrDefault(m => m.Key == message.From);
            return null;
        }

        /// <summary>
        /// The member's account, falling back to the username when it has none.
        /// </summary>
        private static string AccountOf(MemberRowView member)
            => member.Account.Length > 0 ? member.Account : member.Username;

        private void ChatMessageMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not FrameworkElement element || element.ContextMenu is not { } menu)
                return;
            var member = element.DataContext is ChatMessage message ? MemberOfMessage(message) : null;
            // With no known member, the item is treated as being for you and stays hidden.
            SetAddFriendItem(menu, member == null ? null : AccountOf(member), member?.IsYou ?? true);
        }

        private async void AddFriendFromMember_Click(object sender, RoutedEventArgs e)
        {
            var member = RightClickedItem<MemberRowView>(sender);
            if (member == null || member.IsYou)
                return;
            await SendFriendRequestAsync(AccountOf(member),
                member.DisplayText.Length > 0 ? member.DisplayText : member.Username);
        }

        private async void AddFriendFromChatMessage_Click(object sender, RoutedEventArgs e)
        {
            if (RightClickedItem<ChatMessage>(sender) is not { } message
                || MemberOfMessage(message) is not { } member
                || member.IsYou)
                return;
            await SendFriendRequestAsync(AccountOf(member),
                member.DisplayText.Length > 0 ? member.DisplayText : message.User);
        }

        private async Task SendFriendRequestAsync(string account, string shownName)
        {
            if (string.IsNullOrEmpty(_userId))
                return;
            try
            {
                var result = await _account.AskAsync(c => c.AddFriendAsync(_userId, account));
                MessageBox.Show(this, result.Success ? "Friend request sent to " + shownName + "." : result.Message,
                    "MIVOVO", MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                if (result.Success)
                    await RefreshFriendsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't send the friend request: " + ex.Message, "MIVOVO",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ===================== ADS =====================

        private void InitializeAds()
        {
            // The first refresh comes after 4 s. After that the interval becomes AdsRefreshEvery,
            // so ads load soon after start, then at the regular pace.
            _adsRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _adsRefreshTimer.Tick += (_, _) =>
            {
                _adsRefreshTimer.Interval = AdsRefreshEvery;
                _ = RefreshAdsAsync();
            };
            _adsRefreshTimer.Start();
            _adsRotateTimer = new System.Windows.Threading.DispatcherTimer { Interval = AdsRotateEvery };
            _adsRotateTimer.Tick += (_, _) => _ = NextAdAsync();
            _adsRotateTimer.Start();
            _adViewTimer = new System.Windows.Threading.DispatcherTimer { Interval = AdViewAfter };
            // One-shot: stopped on its first tick, so each start counts at most one view.
            _adViewTimer.Tick += (_, _) => { _adViewTimer.Stop(); CountAdView(); };
            // Round the picture's own corners (it clips its image), at the size it has now
            // and every size it is resized to after this.
            AdImage.SizeChanged += (_, _) => AdImage.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, AdImage.ActualWidth, AdImage.ActualHeight), 8, 8);
            // Re-check whether the ad fits whenever the window is resized, and restart the
            // view timer when the window comes back from being minimized.
            SizeChanged += (_, _) => UpdateAdBlock();
            StateChanged += (_, _) =>
            {
                // Coming back from minimized starts the view time again. Ticks while minimized are
                // ignored by CountAdView.
                if (WindowState != WindowState.Minimized && _showingAd != null)
                    _adViewTimer.Start();
            };
        }

        /// <summary>
        /// Asks the account server which ads to show. The ad on screen stays when it is still
        /// in the list (same id and version); otherwise the first ad with a picture is shown.
        /// </summary>
        private async Task RefreshAdsAsync()
        {
            // Prevents overlapping refreshes. The finally clears the flag on every path.
            if (_adsLoading || string.IsNullOrEmpty(_userId))
                return;
            _adsLoading = true;
            try
            {
                var payload = await _account.AskAsync(c => c.GetAdsAsync(_userId));
                // A failed answer keeps the previous list and the picture on screen.
                if (!payload.Success)
                    return;
                _ads = payload;
                if (payload.AdFree || payload.Ads.Count == 0)
                {
                    _showingAd = null;
                    UpdateAdBlock();
                    return;
                }
                // -1 means the ad on screen is gone or has a new version, and the list starts
                // again from its first ad.
                var keep = _showingAd == null ? -1
                    : payload.Ads.FindIndex(a => a.Id == _showingAd.Id && a.Version == _showingAd.Version);
                if (keep >= 0)
                {
                    _adIndex = keep;
                    _showingAd = payload.Ads[keep];               // same id and version - the picture in hand is still good
                    UpdateAdBlock();
                    return;
                }
                _adIndex = 0;
                await ShowAdAsync(0);
            }
            catch
            {
                // Account server unreachable: keep the picture that is up.
            }
            finally
            {
                _adsLoading = false;
            }
        }

        private async Task NextAdAsync()
        {
            if (_ads == null || _ads.AdFree || _ads.Ads.Count == 0)
                return;
            if (_ads.Ads.Count == 1)
            {                                     // nothing to rotate to
                if (AdBlock.Visibility == Visibility.Visible)
                    _adViewTimer?.Start();       // the view timer runs again for the same ad
                return;
            }
            // ShowAdAsync wraps the index, so stepping past the last ad goes back to the first.
            await ShowAdAsync(_adIndex + 1);
        }

        /// <summary>Shows the first ad from <paramref name="index"/> that has a picture, wrapping round.</summary>
        private async Task ShowAdAsync(int index)
        {
            if (_ads == null || _ads.Ads.Count == 0)
                return;
            // Each ad is tried at most once. With 3 ads starting at 2, the order is 2, 0, 1.
            for (var tries = 0; tries < _ads.Ads.Count; tries++)
            {
                var at = (index + tries) % _ads.Ads.Count;
                var ad = _ads.Ads[at];
                var frames = await AdPictureAsync(ad);
                if (frames == null)
                    continue;        // unreadable picture: the next ad that has one gets the tile
                _adIndex = at;
                _showingAd = ad;
                GifPlayer.Play(AdImage, frames);
                AdFrame.ToolTip = ad.Sponsor + " - " + LinkHost(ad.Link);
                UpdateAdBlock();
                _adViewTimer?.Stop();                  // the new ad's view time starts now
                _adViewTimer?.Start();
                return;
            }
            _showingAd = null;               // none of the ads has a readable picture
            UpdateAdBlock();
        }

        /// <summary>
        /// The picture of this ad, decoded, from the account server when there isn't one already in
        /// hand (or the one in hand is a different version). Null when there is
        /// no picture, the account server cannot be reached, or what came down will not decode.
        /// </summary>
        private async Task<GifPlayer.Frames?> AdPictureAsync(AdItem ad)
        {
            // The cache is keyed by ad id. A changed version fetches the picture again.
            if (_adPictures.TryGetValue(ad.Id, out var held) && held.Version == ad.Version)
                return held.Frames;                                   // the cached picture is still current
            if (string.IsNullOrEmpty(_userId))
                return null;
            try
            {
                var payload = await _account.AskAsync(c => c.GetAdImageAsync(_userId, ad.Id));
                if (!payload.Success || payload.Base64.Length == 0)
                    return null;
                // Malformed base64 throws and ends in the catch as null.
                var bytes = Convert.FromBase64String(payload.Base64);
                var frames = await Task.Run(() => GifPlayer.FromBytes(bytes));        // a big animation is decoded off the UI thread
                if (frames == null)
                    return null;
                // Only pictures that decode are cached, so a failed one is asked for again next
                // time.
                _adPictures[ad.Id] = (ad.Version, frames);
                return frames;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The tile shows while there is an ad we're allowed to have: none while you are ad-free or logged out, none while there is no picture to show, none while the window is too short for it.</summary>
        private void UpdateAdBlock()
        {
            // Before layout this height is 0, and then the height test below doesn't hold the tile
            // back.
            var windowHeight = (MembersPanelContent.Parent as FrameworkElement)?.ActualHeight ?? 0;
            // The space taken above the ad, at most 300 wide in a 300x250 proportion, plus a gap
            var cardBottom = Math.Min(300, Math.Max(0, MembersColumn.ActualWidth - LeaderboardRowHeight)) * 250 / 300 + 40;
            // The picture must be in the cache too, since the tile has nothing else to draw.
            var wantShown = _showingAd != null
                && !(_ads?.AdFree ?? true)
                && _adPictures.ContainsKey(_showingAd.Id)
                && (windowHeight <= 0 || windowHeight - cardBottom >= 260);
            var wasShown = AdBlock.Visibility == Visibility.Visible;
            AdBlock.Visibility = wantShown ? Visibility.Visible : Visibility.Collapsed;
            if (!wantShown)
            {
                GifPlayer.Stop(AdImage);                               // the animation stops with the tile, not keeps playing unseen
            }
            else if (!wasShown && _showingAd != null && _adPictures.TryGetValue(_showingAd.Id, out var held))
            {
                GifPlayer.Play(AdImage, held.Frames);                  // the tile was hidden - start the animation again
                _adViewTimer?.Stop();                                       // and a view that starts now is a view that gets to count
                _adViewTimer?.Start();
            }
            LeaveRoomForAd();
        }

        private void AdBlock_SizeChanged(object sender, SizeChangedEventArgs e) => LeaveRoomForAd();

        /// <summary>
        /// The banner overlays both lists on the right, so each of them stops at the banner's
        /// top instead of running underneath it.
        /// </summary>
        private void LeaveRoomForAd()
        {
            // The lists stop 6 px above the banner. With the banner hidden, they run to the
            // bottom.
            var bannerHeight = AdBlock.Visibility == Visibility.Visible ? AdBlock.ActualHeight + 6 : 0;
            MembersList.Margin = new Thickness(8, 0, 8, bannerHeight);
            if (FriendsScroll.Content is FrameworkElement friendsList)
                friendsList.Margin = new Thickness(8, 0, 8, bannerHeight);
        }

        /// <summary>Counts a view of the ad on screen, only while the tile is visible and the window isn't minimized.</summary>
        private void CountAdView()
        {
            var ad = _showingAd;
            // Checked again when the view is counted, because the tile can be hidden or the window
            // minimized after the timer started.
            if (ad == null || string.IsNullOrEmpty(_userId) || AdBlock.Visibility != Visibility.Visible
                || WindowState == WindowState.Minimized)
                return;
            _ = ReportAdAsync(ad.Id, click: false);
        }

        private async Task ReportAdAsync(string adId, bool click)
        {
            try
            {
                await _account.AskAsync(c => c.ReportAdAsync(_userId, adId, click));
            }
            catch
            {                                    // a missed count or no account server at all is no problem
            }
        }

        private void Ad_Click(object sender, MouseButtonEventArgs e)
        {
            var ad = _showingAd;                  // captured now, the link must be the ad on screen,
            if (ad != null)                       // not whichever ad is showing when the user comes back
                OpenSponsorLink(ad.Link, ad.Id);
        }

        /// <summary>Opens the link through the browser the user has set as their default, counting the click.</summary>
        private void OpenSponsorLink(string link, string adId)
        {
            // Only https links open. Plain http and other schemes are ignored.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                return;                          // only https links are opened
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });   // opens in the default browser
                // The click is counted only after the browser has started. A failed start shows
                // the error and counts nothing.
                if (adId.Length > 0 && !string.IsNullOrEmpty(_userId))
                    _ = ReportAdAsync(adId, click: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't open " + uri.Host + ": " + ex.Message, "MIVOVO",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private static string LinkHost(string link)
            => Uri.TryCreate(link, UriKind.Absolute, out var uri) ? uri.Host : link;

        private void WhyAds_Click(object sender, MouseButtonEventArgs e)
        {
            // Handled so the click doesn't also reach the tile and open the sponsor link.
            e.Handled = true;                  // the whole tile opens the link, the notice is its own click
            ShowWhyAds();
        }

        /// <summary>A small card over the tile: why there are ads, and what one does.</summary>
        private void ShowWhyAds()
        {
            var words = new StackPanel { Width = 260 };
            words.Children.Add(new TextBlock { Text = "Why ads?", Foreground = AdsMivovoBlue, FontSize = 15, FontWeight = FontWeights.Bold });
            words.Children.Add(WrappedText("Sponsors help pay for running MIVOVO.", AdsWords, 13, top: 6));
            words.Children.Add(WrappedText("An ad is only a picture: it opens its sponsor's page in your browser when you click it, "
                + "and MIVOVO counts its views and clicks for the sponsor.", AdsQuiet, 12, top: 8));
            // With StaysOpen false, the popup closes on any click outside it. No reference to it
            // is kept.
            new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = AdFrame, Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                StaysOpen = false, AllowsTransparency = true,
                Child = new Border { Background = new SolidColorBrush(PanelColor), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = words },
                IsOpen = true
            };
        }

        private static Brush FrozenAdsBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
