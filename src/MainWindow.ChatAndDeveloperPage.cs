using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class MainWindow
    {
        // === Send buttons: the message box at the bottom, and the attach button ===

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            await SendCurrentMessageAsync();
        }

        private async void MessageTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await SendCurrentMessageAsync();
            }
            else if (e.Key == Key.Escape && _replyingTo != null)
            {
                // Marked handled only when it cancels a reply; otherwise Escape carries on to
                // other handlers.
                e.Handled = true;
                CancelReply();
            }
        }

        /// <summary>
        /// Sends whatever is in the box along with a picture that's ready to send, or the
        /// picture alone if the box was empty.
        /// </summary>
        private async Task SendCurrentMessageAsync()
        {
            // Trimmed, so a box of spaces counts as empty.
            string text = MessageTextBox.Text.Trim();

            // When offline nothing is cleared, so whatever was typed stays in the box.
            if (!_chatClient.IsConnected)
                return;

            // A picture that's ready goes with what's in the box - or on its own.
            if (_pendingPicture != null)
            {
                // The box is cleared first, but the trimmed text is already held in text. If the
                // picture send reports true, the text went with it and we're done. If it reports
                // false, the text falls through and goes as a plain message below.
                MessageTextBox.Clear();
                if (await SendPendingPictureAsync(text))
                    return;
            }

            // Nothing to send - leave the box as it is.
            if (string.IsNullOrEmpty(text))
                return;

            // Clear immediately so a second press, or a fast press-and-hold, can't send the
            // same line twice.
            MessageTextBox.Clear();
            await _chatClient.SendChatAsync(_currentTextChannel, text, TakeReplySeq());
        }

        // === Receiving chat ===

        private void OnMessageReceived(ChatMessage message)
        {
            // All UI work runs on the dispatcher, because the bound collections below can only
            // change on the UI thread. Each message is decorated before it joins any collection,
            // so its row is built with avatar, colour, mention flag and level already set.
            Dispatcher.BeginInvoke(() =>
            {
                ApplyAvatar(message);
                ApplyKnownNameColor(message);
                FlagMention(message);
                PreparePictureDisplay(message);
                RefreshMessageActions(message);
                ShowMessageExtras(message);
                ApplyLevel(message);

                // This is decided before the message is added, while the scroll position still
                // shows whether the reader was at the end. Your own message always scrolls, even
                // if you had scrolled up.
                bool shouldScroll = ChatIsAtBottom() || IsMine(message);

                // Every message is kept, whatever its channel; only the channel in front of you
                // goes into the displayed list.
                _allMessages.Add(message);

                if (message.Channel == _currentTextChannel)
                {
                    _displayedMessages.Add(message);

                    // The preview load isn't awaited; it fills in after the row is shown.
                    if (message.Image != null)
                        LoadPreviewAsync(message);

                    if (shouldScroll)
                        ScrollChatToBottomSoon();
                }

                // This runs after the add, so the unread counts include this message.
                OnChatMessageArrived(message);
            });
        }

        /// <summary>
        /// History arrives as a batch. Every message is decorated first, then the whole batch is
        /// added, and only then do quotes and reactions run, so FindMessage is called with the full
        /// batch already in _allMessages. OnChatMessageArrived is never called here, so history
        /// plays no sound or mention ping.
        /// </summary>
        private void OnChatHistoryReceived(List<ChatMessage> history)
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (ChatMessage message in history)
                {
                    ApplyAvatar(message);
                    ApplyKnownNameColor(message);
                    FlagMention(message);
                    PreparePictureDisplay(message);
                    RefreshMessageActions(message);
                    ApplyLevel(message);
                }

                _allMessages.AddRange(history);
                foreach (ChatMessage message in history) ShowMessageExtras(message);
                // The visible list is rebuilt once for the whole batch rather than per message.
                RefreshDisplayedMessages();
                UpdateUnread();
            });
        }

        /// <summary>
        /// Fills the message's avatar slot from whatever's already in the cache, hiding
        /// the initial letter when a picture is found.
        /// </summary>
        private void ApplyAvatar(ChatMessage message)
        {
            // With nothing cached, the brush and the initial are left as they were.
            if (TryResolveAvatarBrush(message.User, out var brush))
            {
                message.AvatarBrush = brush;
                message.InitialVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sent by this member, by its member key on this server.
        /// </summary>
        private bool IsMine(ChatMessage message) => ReadTracker.IsFrom(message, _myMemberKey ?? "");

        /// <summary>
        /// Marks a message that speaks to this member - by name or to everyone.
        /// </summary>
        private void FlagMention(ChatMessage message) =>
            message.MentionsMe = ReadTracker.IsMentionOf(message, _myMemberKey ?? "");

        /// <summary>
        /// The quote of the message this one answers, when that one is here, and its reactions.
        /// </summary>
        private void ShowMessageExtras(ChatMessage message)
        {
            // The quote only shows when the message answers one and that one is found in its
            // channel. Your own quoted message reads "You".
            if (message.ReplyTo is { } seq && FindMessage(message.Channel, seq) is { } quoted)
                message.Extras.SetReply(IsMine(quoted) ? "You" : quoted.User, quoted.Text, quoted.Image != null);
            ShowReactions(message);
        }

        private bool ChatIsAtBottom() => _chatScroll.Stuck;

        /// <summary>
        /// Once the new rows are laid out, so the end it scrolls to is the real one.
        /// </summary>
        private void ScrollChatToBottomSoon() =>
            Dispatcher.BeginInvoke(new Action(_chatScroll.ToBottom), System.Windows.Threading.DispatcherPriority.Loaded);

        /// <summary>
        /// After a message is in: its sound or the mention ping, unless the channel is in front of you, and the unread counts.
        /// </summary>
        private void OnChatMessageArrived(ChatMessage message)
        {
            // The message counts as seen only when all four hold: its channel is current, the chat
            // view is showing, and the window is active and not minimized.
            bool looking = message.Channel == _currentTextChannel && ChatView.Visibility == Visibility.Visible
                           && IsActive && WindowState != WindowState.Minimized;
            MaybePlayChannelMessageSound(message, looking);
            // The mention ping only plays when the message isn't in front of you. The channel
            // sound decides for itself from the same flag.
            if (message.MentionsMe && !looking) SoundEffects.PlayMention(_audioClient.OutputDeviceNumber);
            UpdateUnread();
        }

        // === Top bar ===

        private void RefreshConnectionText()
        {
            string serverName = (_settings.ServerName ?? "").Trim();
            bool inSpace = _chatClient.IsConnected && serverName.Length > 0;
            // Looking at the account itself rather than at an org - the top bar names no space then.
            bool viewingElsewhere = UserHomeView.Visibility == Visibility.Visible ||
                                    DmView.Visibility == Visibility.Visible;

            string text;
            // First match wins: an away voice channel, then a voice channel in this server, then
            // the server name unless home or DMs are showing, else the app name. With server
            // "Garage" and voice channel "Lounge" the bar reads "Garage: Lounge".
            if (VoiceIsAway && _currentVoiceChannel != null)
                text = _voiceAwayName.Trim() + ": " + _currentVoiceChannel;
            else if (inSpace && _currentVoiceChannel != null)
                text = serverName + ": " + _currentVoiceChannel;
            else if (inSpace && !viewingElsewhere)
                text = "Connected to " + serverName;
            else
                text = "Connected to MIVOVO!";

            EmojiText.SetLabel(ConnectionText, text);
            ConnectionText.ToolTip = text;
        }

        // === Copying message text ===

        private void CopyMessageText_Click(object sender, RoutedEventArgs e)
        {
            if (MessageOf(sender) is { } message)
                CopyToClipboard(SelectionIn(sender) ?? message.Text);
        }

        private void CopyDmText_Click(object sender, RoutedEventArgs e)
        {
            if (DmOf(sender) is { } message)
                CopyToClipboard(SelectionIn(sender) ?? message.Text);
        }

        /// <summary>
        /// The words inside this part of a conversation that are highlighted, if the
        /// copy came from a right-click inside one. Without this a copy would still be
        /// the whole message after dragging over part of it and right-clicking.
        /// </summary>
        private static string SelectionIn(object sender)
        {
            // Only a menu item inside a context menu placed on a MessageTextView has a selection
            // to offer. Any other sender, or an empty selection, gives null, and the caller copies
            // the whole message.
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: MessageTextView pieces } })
            {
                var selected = pieces.SelectedPlainText();
                if (!string.IsNullOrEmpty(selected))
                    return selected;
            }
            return null;
        }

        /// <summary>
        /// Puts text on the system clipboard. Retries briefly, because something else
        /// often has it open for a moment and a grab at that instant fails where a
        /// second one a beat later wouldn't.
        /// </summary>
        private static void CopyToClipboard(string text)
        {
            // Empty or null text leaves the clipboard as it was.
            if (string.IsNullOrEmpty(text))
                return;

            // Up to five tries, 30 ms apart, on the UI thread, so a clipboard that stays busy
            // holds the window for about 150 ms. After the fifth failure the copy is dropped
            // without a message.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return;
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    Thread.Sleep(30);
                }
            }
        }

        // === Daily driver page ===

        /// <summary>
        /// Shows the saved daily driver picture full-bleed behind the border, or the
        /// placeholder when there isn't one or it can't be loaded.
        /// </summary>
        private void RefreshDailyDriverTile()
        {
            // The editor's Remove button below follows the saved path, not a successful load, so a
            // picture that no longer loads can still be removed.
            string path = _settings.DailyDriverImagePath;

            if (path != null && TryLoadImage(path, out var bitmap))
            {
                DailyDriverPicture.Background = new ImageBrush(bitmap)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = System.Windows.Media.AlignmentX.Center,
                    AlignmentY = System.Windows.Media.AlignmentY.Center
                };
                DailyDriverShade.Visibility = Visibility.Visible;
                DailyDriverEmptyHint.Visibility = Visibility.Collapsed;
                DailyDriverTile.ToolTip = "Click to change the picture (right-click for the module editor and its title)";
            }
            else
            {
                DailyDriverPicture.Background = null;
                DailyDriverShade.Visibility = Visibility.Collapsed;
                DailyDriverEmptyHint.Visibility = Visibility.Visible;
                DailyDriverTile.ToolTip = "Click to choose a picture of your daily driver (right-click for the module editor)";
            }

            // If the editor is open on this page, its Remove button should match too
            if (_moduleBeingEdited == DailyDriverModule)
                ModuleEditorRemovePictureButton.IsEnabled = path != null;
        }

        private void DailyDriverTile_Click(object sender, RoutedEventArgs e)
        {
            ChooseDailyDriverPicture();
        }

        /// <summary>
        /// Right-click on the tile opens the page's module editor.
        /// </summary>
        private void DailyDriverTile_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right-click stops here.
            e.Handled = true;
            OpenModuleEditor(DailyDriverModule);
        }

        /// <summary>
        /// Right-click on the Fleet View tile opens its module editor, where its picture is chosen
        /// (a plain click opens your fleet).
        /// </summary>
        private void FleetViewTile_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenModuleEditor(FleetViewModule);
        }

        private void ChooseDailyDriverPicture()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a picture of your daily driver",
                Filter = ImageFileFilter
            };
            // Cancelling or closing the dialog gives false or null; only true goes on.
            if (dialog.ShowDialog() != true)
                return;

            // Through the crop panel rather than straight to a bitmap, so a tall phone
            // photo gets a say in what part of itself fills the tile - same as an avatar.
            ShowCropOverlay(dialog.FileName, CropTarget.DailyDriver);
        }

        /// <summary>
        /// Clears the saved picture.
        /// </summary>
        private void RemoveDailyDriverPicture()
        {
            // Only the saved path is cleared here.
            _settings.DailyDriverImagePath = null;
            SaveSettings();
            RefreshDailyDriverTile();
        }

        /// <summary>
        /// Shows the saved Fleet View picture behind its tile, or none.
        /// </summary>
        private void RefreshFleetTile()
        {
            string path = _settings.FleetTileImagePath;
            // Unlike the daily driver tile, there is no placeholder. No path, or a failed load,
            // leaves an empty background.
            FleetViewPicture.Background = path != null && TryLoadImage(path, out var bitmap)
                ? new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill }
                : null;

            // If the editor is open on this module, its Remove button should match too
            if (_moduleBeingEdited == FleetViewModule)
                ModuleEditorRemovePictureButton.IsEnabled = path != null;
        }

        /// <summary>
        /// The module editor's Choose picture button: picks and crops the picture of the tile it is open on.
        /// </summary>
        private void ModuleEditorChoosePicture_Click(object sender, RoutedEventArgs e)
        {
            // Any module other than the daily driver one is treated as Fleet View here.
            if (_moduleBeingEdited == DailyDriverModule)
            {
                ChooseDailyDriverPicture();
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a picture for your Fleet View",
                Filter = ImageFileFilter
            };
            if (dialog.ShowDialog() != true)
                return;

            ShowCropOverlay(dialog.FileName, CropTarget.FleetTile);
        }

        /// <summary>
        /// The module editor's Remove picture button: clears the picture of the tile it is open on.
        /// </summary>
        private void ModuleEditorRemovePicture_Click(object sender, RoutedEventArgs e)
        {
            // As above, anything but the daily driver module clears the Fleet View picture.
            if (_moduleBeingEdited == DailyDriverModule)
            {
                RemoveDailyDriverPicture();
                return;
            }

            _settings.FleetTileImagePath = null;
            SaveSettings();
            RefreshFleetTile();
        }

        // === Today's Mivovo page ===

        /// <summary>
        /// Picks a random line from Assets/daily_mivovo.txt. The last one shown is
        /// remembered in settings and skipped, so the same line never shows twice in a
        /// row. With only one line in the file there's nothing to avoid, and with none
        /// the fallback saying shows.
        /// </summary>
        private void ShowDailyMivovo()
        {
            // "MMMM d" gives the full month name and the day without a leading zero, in the
            // current culture, from the local clock.
            DailyMivovoDate.Text = "THE DAILY MIVOVO · " + DateTime.Now.ToString("MMMM d").ToUpperInvariant();

            var sayings = ReadSayings();

            // Comparison is by headline only. With lines A, B and C and A shown last, B and C
            // remain. If every line has the last headline, the list comes out empty and the
            // fallback shows.
            var candidates = sayings.Count > 1
                ? sayings.Where(s => s.headline != _settings.LastDailyMivovo).ToList()
                : sayings;

            // Next(n) returns 0 to n - 1, so any candidate can be picked.
            var (headline, body) = candidates.Count > 0
                ? candidates[Random.Shared.Next(candidates.Count)]
                : FallbackSaying;

            DailyMivovoHeadline.Text = headline;
            // A line without the classic |attribution still just shows its headline.
            DailyMivovoBody.Text = body;
            // An empty body hides its line.
            DailyMivovoBody.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The headline is stored whatever was shown, fallback included, and saved each time
            // the page is shown.
            _settings.LastDailyMivovo = headline;
            SaveSettings();
        }

        /// <summary>
        /// Every saying in the file, in order, as 'headline' plus optional '|attribution'
        /// lines - blank lines and '#' comments skipped. A missing or unreadable file
        /// gives an empty list.
        /// </summary>
        private static List<(string headline, string body)> ReadSayings()
        {
            var sayings = new List<(string, string)>();
            try
            {
                // The path is relative to the app's own folder, not the working directory.
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "daily_mivovo.txt");
                if (!File.Exists(path))
                    return sayings;

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#'))
                        continue;

                    // Only the first bar splits, so "A|B|C" gives headline "A" and body "B|C". A
                    // line starting with a bar has an empty headline and is skipped.
                    int bar = line.IndexOf('|');
                    string headline = (bar < 0 ? line : line[..bar]).Trim();
                    string body = bar < 0 ? "" : line[(bar + 1)..].Trim();
                    if (headline.Length > 0)
                        sayings.Add((headline, body));
                }
            }
            catch
            {
                // Whatever was read so far is what there is
            }
            return sayings;
        }

        // === The Developer page ===

        /// <summary>
        /// Asks the service whether this account is allowed in, and shows or hides the
        /// page's tab accordingly.
        /// </summary>
        private async Task CheckDeveloperAsync()
        {
            // Asked at most once per successful answer. _devChecked is only set when the service
            // replies, so after a failure the next call asks again.
            if (_devChecked || string.IsNullOrEmpty(_userId))
                return;

            try
            {
                var result = await _account.AskAsync(c => c.DevAsync<DevCheckPayload>("dev_check", _userId));
                _isDeveloper = result.Developer;
                _devChecked = true;
            }
            catch
            {
                // No answer - leave the tab as it was and let a later call try again
            }

            // After a failure this uses whatever _isDeveloper already held.
            SettingsTabDeveloper.Visibility = _isDeveloper ? Visibility.Visible : Visibility.Collapsed;
            RefreshAddPicsButtons();
        }

        private async void DevRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDeveloperPageAsync();
        }

        /// <summary>
        /// Two service calls, both read-only: the overview (who's connected and running
        /// what, versions, trouble counts) and the connection history.
        /// </summary>
        private async Task LoadDeveloperPageAsync()
        {
            if (string.IsNullOrEmpty(_userId))
                return;

            DevStatusText.Text = "Loading...";
            DevOverviewPayload overview;
            DevHistoryPayload history;

            try
            {
                // The two calls run one after the other. If either fails, the page keeps its old
                // content and only the status line changes.
                overview = await _account.AskAsync(c => c.DevAsync<DevOverviewPayload>("dev_overview", _userId));
                history = await _account.AskAsync(c => c.DevAsync<DevHistoryPayload>("dev_history", _userId));
            }
            catch
            {
                DevStatusText.Text = "Couldn't reach the service just now - try Refresh.";
                return;
            }

            // Access comes from the overview alone; the history fetched alongside it is dropped.
            if (!overview.Allowed)
            {
                DevContent.Children.Clear();
                DevStatusText.Text = "This account isn't on the developer list.";
                return;
            }

            // Cleared only once both answers are in, so the page is never left half built.
            DevContent.Children.Clear();
            ShowDevHealth(overview);
            ShowDevOnline(overview);
            ShowDevVersions(overview);
            ShowDevTroubles(overview);
            ShowDevHistory(history);
            DevStatusText.Text = $"As of {DateTime.Now:h:mm:ss tt}. Read-only - nothing here changes anything.";
        }

        private void ShowDevHealth(DevOverviewPayload o)
        {
            var health = o.Health;
            DevSection("SERVICE HEALTH");
            // The count is read as including the current start. So 3 starts show as "2 in the last
            // week", and 0 or 1 show as none.
            DevPairs(new (string, string)[]
            {
                ("Up for", DevDuration((long)health.UptimeSeconds) + $"  (since {health.StartedUtc.ToLocalTime():MMM d, h:mm tt})"),
                ("Restarts", health.StartsLastWeek <= 1 ? "none in the last week" : $"{health.StartsLastWeek - 1} in the last week"),
                ("Memory (service)", $"{health.MemoryMb:N0} MB, {health.Threads} threads"),
                ("Memory (machine)", health.MachineMemoryTotalMb > 0
                    ? $"{health.MachineMemoryFreeMb:N0} MB free of {health.MachineMemoryTotalMb:N0} MB" : "-"),
                ("Processor", $"{health.CpuPercent:0.#}% of {health.Cores} cores (last 15 s)" +
                              (health.LoadAverage.Length > 0 ? ", load " + health.LoadAverage : "")),
                ("Disk", $"{health.DiskFreeGb:N1} GB free of {health.DiskTotalGb:N1} GB"),
                ("Orgs running", health.ServersRunning.ToString()),
                ("Connected", $"{o.OnlineAccounts} with MIVOVO open, {health.OrgConnections} org connection(s), {health.InVoice} in voice"),
                ("Requests (5 min)", health.Requests5Min == 0 ? "none"
                    : $"{health.Requests5Min:N0}, {health.RequestAverageMs:0.#} ms on average, " +
                      $"longest {health.RequestLongestMs:N0} ms ({health.RequestLongestType})")
            });

            // The most recent restarts, itemized, when there's been more than one recently
            if (health.RecentStartsUtc.Count > 1)
                DevNote("Started: " + string.Join(", ",
                    health.RecentStartsUtc.Take(6).Select(t => t.ToLocalTime().ToString("MMM d h:mm tt"))));

            // Listed only when the service reported any.
            if (health.Data.Count > 0)
                DevNote("Kept on disk: " + string.Join(", ",
                    health.Data.Select(d => $"{d.Name} {d.Mb:0.##} MB")));
        }

        private void ShowDevOnline(DevOverviewPayload o)
        {
            DevSection($"CONNECTED TO ORGS NOW — {o.Online.Count}");
            if (o.Online.Count == 0)
            {
                DevNote("Nobody is connected to an org right now.");
                return;
            }

            // Weights are star shares of the width, one per heading.
            DevTable(new[] { "Who", "Org", "Connected", "Version", "Voice", "Last heard" },
                new[] { 1.3, 1.3, 0.9, 0.7, 0.9, 0.8 },
                o.Online.Select(r => new[]
                {
                    DevWho(r.Username, r.DisplayName),
                    r.Server,
                    DevDuration((long)r.ConnectedSeconds),
                    r.Version,
                    r.VoiceOnly ? "staying in voice" : (r.InVoice ? "in voice" : ""),
                    r.LastHeardSeconds < 5 ? "just now" : $"{r.LastHeardSeconds} s ago"
                }));

            DevNote("\"Staying in voice\" is the app's second connection that keeps someone's place in voice while they look at another org.");
        }

        private void ShowDevVersions(DevOverviewPayload o)
        {
            DevSection("CLIENT VERSIONS");
            DevTable(new[] { "Version", "Accounts", "Who (● = MIVOVO open now)" },
                new[] { 0.7, 0.9, 3.2 },
                o.Versions.Select(v =>
                {
                    // Names compare case-insensitively. People with MIVOVO open come first, marked
                    // with a dot, then the rest, each group alphabetical. With no AllNames, the
                    // online names alone are listed.
                    var online = new HashSet<string>(v.OnlineNames, StringComparer.OrdinalIgnoreCase);
                    string who = string.Join(",  ", (v.AllNames.Count > 0 ? v.AllNames : v.OnlineNames)
                        .OrderByDescending(n => online.Contains(n))
                        .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .Select(n => online.Contains(n) ? "● " + n : n));
                    // 12 accounts with 3 online reads "12  (3 on now)".
                    string count = v.OnlineNow > 0 ? $"{v.Accounts}  ({v.OnlineNow} on now)" : v.Accounts.ToString();
                    return new[] { v.Version, count, who };
                }),
                wrapLast: true);

            DevNote("By the version each account last logged in with. \"older\" is from before MIVOVO reported its version (before 1.0.22) - an account that hasn't logged in since, or a copy of MIVOVO that hasn't updated itself.");
        }

        private void ShowDevTroubles(DevOverviewPayload o)
        {
            DevSection("THE LAST DAY'S TROUBLES");
            void Show(string title, List<DevCountInfo> rows, string none)
            {
                DevSubheading(title);
                if (rows.Count == 0)
                    DevNote(none);
                else
                    DevTable(new[] { "Who", "Times", "Last" }, new[] { 1.5, 0.5, 1.2 },
                        rows.Select(r => new[] { r.Username, r.Count.ToString(), r.LastUtc.ToLocalTime().ToString("MMM d h:mm tt") }));
            }

            Show("Heartbeat timeouts - nothing heard for a minute, so the service closed it",
                o.Timeouts, "None.");
            Show("Connections lost - broke off (network dropped, PC slept, app crashed)",
                o.Dropped, "None.");
            Show("Reconnects - back within two minutes of a connection breaking off",
                o.Reconnects, "None.");

            DevNote("MIVOVO doesn't reconnect by itself yet - a reconnect here is the person connecting again (clicking the org).");
        }

        private void ShowDevHistory(DevHistoryPayload history)
        {
            DevSection($"CONNECTION HISTORY — newest first, kept {history.KeptDays} days");
            if (history.Events.Count == 0)
            {
                DevNote("Nothing yet - it starts from when this version of the service started.");
                return;
            }

            DevTable(new[] { "When", "Who", "Org", "What" }, new[] { 0.9, 1.1, 1.1, 2.5 },
                history.Events.Select(e => new[]
                {
                    e.AtUtc.ToLocalTime().ToString("MMM d h:mm:ss tt"),
                    e.Username,
                    e.Server,
                    DevWhat(e)
                }));
        }

        /// <summary>
        /// Kind is matched as "joined" and "timed out". Any other kind reads as a leave, with "?"
        /// when no reason came. A join with ReconnectAfterSeconds set is shown as a reconnect.
        /// </summary>
        private static string DevWhat(DevEventInfo e)
        {
            string how = e.VoiceOnly ? " (staying-in-voice connection)" : "";
            return e.Kind == "joined"
                ? "connected" + how + (e.ReconnectAfterSeconds is int gap ? $" - a reconnect, {DevDuration(gap)} after losing it" : "")
                : e.Kind == "timed out"
                    ? $"timed out after {DevDuration((long)e.Seconds)}{how}"
                    : $"left after {DevDuration((long)e.Seconds)} - {e.Reason ?? "?"}{how}";
        }

        /// <summary>
        /// "Name (@username)" when someone has set a display name, the plain username
        /// otherwise - in a table, where every cell carries its own identity.
        /// </summary>
        private static string DevWho(string username, string displayName) =>
            !string.IsNullOrEmpty(displayName) && !string.Equals(displayName, username, StringComparison.OrdinalIgnoreCase)
                ? $"{displayName} (@{username})"
                : username;

        /// <summary>
        /// Whole units, truncated. 59 gives "59 s", 3599 gives "59 min", 3661 gives "1 h 1 min",
        /// and 90061 gives "1 d 1 h". Negative input falls in the first branch.
        /// </summary>
        private static string DevDuration(long seconds)
        {
            if (seconds < 60) return $"{seconds} s";
            if (seconds < 3600) return $"{seconds / 60} min";
            if (seconds < 86400) return $"{seconds / 3600} h {seconds % 3600 / 60} min";
            return $"{seconds / 86400} d {seconds % 86400 / 3600} h";
        }

        /// <summary>
        /// A frozen brush can't be changed afterwards and can be shared across threads.
        /// </summary>
        private static Brush DevFrozen(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }

        private void DevSection(string title)
        {
            // The first element on the page gets no top margin. Every later section starts 22
            // below what came before.
            DevContent.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = DevDim,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, DevContent.Children.Count == 0 ? 0 : 22, 0, 8)
            });
        }

        /// <summary>
        /// A lead line inside a section, above its own table or note.
        /// </summary>
        private void DevSubheading(string title)
        {
            DevContent.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 4)
            });
        }

        private void DevNote(string text)
        {
            DevContent.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = DevDim,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 2)
            });
        }

        /// <summary>
        /// Label/value lines, for the health block - two columns, so long values wrap
        /// inside their own space instead of running off the page.
        /// </summary>
        private void DevPairs(IEnumerable<(string label, string value)> pairs)
        {
            var grid = new Grid();
            // The label column is fixed at 150 units. Values take the rest of the width and wrap
            // there.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            foreach (var (label, value) in pairs)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var labelText = new TextBlock
                {
                    Text = label,
                    Foreground = DevDim,
                    FontSize = 13,
                    Margin = new Thickness(0, 2, 8, 2)
                };
                var valueText = new TextBlock
                {
                    Text = value,
                    Foreground = DevText,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                Grid.SetRow(labelText, row);
                Grid.SetRow(valueText, row);
                Grid.SetColumn(valueText, 1);
                grid.Children.Add(labelText);
                grid.Children.Add(valueText);
                row++;
            }

            DevContent.Children.Add(grid);
        }

        /// <summary>
        /// A flat table - one header row, banded rows, weighted columns. The last column
        /// can wrap for the long lists (every username a version is seen on).
        /// </summary>
        private void DevTable(string[] headings, double[] weights, IEnumerable<string[]> rows, bool wrapLast = false)
        {
            Grid Row(string[] cells, bool heading)
            {
                // Each row is its own Grid. Columns line up only because every row uses the same
                // weights across the same width.
                var grid = new Grid { Margin = new Thickness(0, 0, 0, heading ? 2 : 1) };
                foreach (double weight in weights)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });

                // A row may have fewer cells than columns; cells beyond the last weight are not
                // shown.
                for (int i = 0; i < cells.Length && i < weights.Length; i++)
                {
                    // Wrapping goes to the row's last cell. A trimmed cell gets its full text as a
                    // tooltip so it can still be read.
                    bool wrap = wrapLast && i == cells.Length - 1;
                    var text = new TextBlock
                    {
                        Text = cells[i],
                        FontSize = 12,
                        Margin = new Thickness(6, 3, 6, 3),
                        Foreground = heading ? DevDim : DevText,
                        FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
                        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        ToolTip = heading || wrap ? null : cells[i]
                    };
                    Grid.SetColumn(text, i);
                    grid.Children.Add(text);
                }
                return grid;
            }

            DevContent.Children.Add(Row(headings, true));
            foreach (var cells in rows)
            {
                DevContent.Children.Add(new Border
                {
                    Background = DevRowBack,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 0, 2),
                    Child = Row(cells, false)
                });
            }
        }

        // === Direct messages ===

        private void InitializeDirectMessages()
        {
            // The lists are bound to these collections, so later Clear and Add calls show up
            // without resetting ItemsSource.
            DirectMessagesList.ItemsSource = _dmConversations;
            DmMessagesList.ItemsSource = _displayedDmMessages;
            _dmScroll = new StickyScroll(DmScrollViewer);

            // One handler for every context menu in the window - and handledEventsToo, so a
            // right-click an element already handled still reaches us.
            AddHandler(
                ContextMenuOpeningEvent,
                new ContextMenuEventHandler(RememberRightClickedItem),
                handledEventsToo: true);
        }

        /// <summary>
        /// My Home's Most Recent Direct Message tile: whose conversation had the last word, and
        /// when. A click on it opens that conversation.
        /// </summary>
        private void RefreshRecentDmTile()
        {
            // An empty list gives null, which shows the "no messages" text and a plain cursor.
            var latest = _dmConversations.MaxBy(c => c.LastMessageAtUtc);
            RecentDmTile.DataContext = latest;
            RecentDmTile.Cursor = latest != null ? Cursors.Hand : null;
            EmojiText.SetLabel(RecentDmText, latest == null
                ? "No direct messages yet."
                : (latest.LastMessageFromMe ? "You wrote to " : "From ")
                  + (latest.DisplayName.Length > 0 ? latest.DisplayName : latest.Username)
                  + " · " + latest.LastMessageAtUtc.ToLocalTime().ToString("MMM d, h:mm tt")
                  + (latest.HasUnread ? " · new" : ""));
        }

        /// <summary>
        /// Pulls the account's conversations from the service and fills the Direct Messages
        /// page.
        /// </summary>
        private async Task RefreshDmConversationsAsync()
        {
            if (string.IsNullOrEmpty(_userId))
                return;

            try
            {
                // An unsuccessful answer leaves the page as it was.
                var result = await _account.AskAsync(c => c.GetDmConversationsAsync(_userId));
                if (!result.Success)
                    return;

                // Read BEFORE the list is rebuilt, so the new conversations are compared with
                // the ones shown until now.
                CheckForNewDirectMessages(result.Conversations);

                // Rebuilt from scratch on every refresh.
                _dmConversations.Clear();
                foreach (var conversation in result.Conversations)
                {
                    ApplyAvatar(conversation);

                    // The one you're standing in is never unread, however the flag arrived.
                    if (IsOpenDmConversation(conversation))
                        conversation.HasUnread = false;

                    _dmConversations.Add(conversation);
                }

                NoDmConversationsText.Visibility = _dmConversations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                RefreshNotices();
                RefreshMailMarks();
                RefreshRecentDmTile();

                // A refresh while a conversation is open also reloads its messages - once
                // every few seconds at most.
                if (_currentDmUsername != null && DmView.Visibility == Visibility.Visible &&
                    DateTime.UtcNow - _dmMessagesFetchedUtc > TimeSpan.FromSeconds(3))
                {
                    // A failure here is swallowed by the catch below, along with the rest of the
                    // refresh.
                    await RefreshDmMessagesAsync();
                }
            }
            catch
            {
                // Quiet on purpose: a server still starting up, or a network blip.
            }
        }

        private void InitializeNotices()
        {
            NoticesList.ItemsSource = _notices;
            RefreshNotices();
        }

        /// <summary>
        /// The notices under Notifications: one per person whose direct messages you haven't read,
        /// oldest first, except the conversation you have open. "Nothing new" only shows when there
        /// are no notices, friend requests or server invites at all.
        /// </summary>
        private void RefreshNotices()
        {
            _notices.Clear();
            // Each notice captures its own conversation, since a foreach variable is fresh on
            // every pass.
            foreach (var conversation in _dmConversations.Where(c => c.HasUnread && !IsOpenDmConversation(c)).OrderBy(c => c.LastMessageAtUtc))
            {
                _notices.Add(new NoticeItem
                {
                    Text = conversation.DisplayName + " sent you a message",
                    Tip = "Open your conversation with " + conversation.DisplayName,
                    Open = () => OpenDmConversationAsync(conversation.Username, conversation.DisplayName)
                });
            }
            // "Nothing new" needs all three lists to be empty.
            NoNotificationsText.Visibility = _notices.Count == 0 && _incomingRequests.Count == 0 && _incomingServerInvites.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private async void Notice_Click(object sender, MouseButtonEventArgs e)
        {
            // A sender without a NoticeItem does nothing.
            if ((sender as FrameworkElement)?.DataContext is NoticeItem notice)
                await notice.Open();
        }
    }
}
