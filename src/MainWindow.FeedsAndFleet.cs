/*
 * Backs three parts of the main window: the emoji picker's search, keys and picks, the server
 * feeds page, and the personal fleet summary and editor. The emoji handlers read and write
 * `_emojiTarget`, `_emojiShown` and `_settings.RecentEmojis`, saving settings on every pick. The
 * feeds page builds one editable row per `FeedInfo` in code and tracks each row twice, as a visual
 * in `FeedRows.Children` and as a `FeedRow` in `_feedRows`, so every add, remove and clear touches
 * both. Saving checks every row, then writes a copied `ServerModulesInfo` back to settings and
 * pushes it. The fleet code loads `_myFleet` from the account service before the summary or editor
 * is drawn.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CornerRadius = System.Windows.CornerRadius;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Binding = System.Windows.Data.Binding;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class MainWindow
    {
        private void EmojiSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trims spaces first, then colons, then turns spaces into underscores and lowercases,
            // so " :Smiling Face: " becomes "smiling_face".
            string query = EmojiSearchBox.Text.Trim().Trim(':').Replace(' ', '_').ToLowerInvariant();
            // The hint follows the raw text, not the query, so typing "::" hides the hint even
            // though the query is empty.
            EmojiSearchHint.Visibility = EmojiSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (query.Length == 0)
            {
                // With no target text box there is nothing to fall back to, so the grid is left as
                // it is.
                if (_emojiTarget != null) ShowEmojiCategory(_emojiCategory); // back to the category
                return;
            }

            // Everything whose name contains the query, the ones that *start* with it first.
            EmojiSectionTitle.Text = "Search";
            // Entries whose category has no icon tab are left out. OrderBy is stable, so each
            // group keeps the catalog's order, and Take caps the list only after prefix matches
            // have been moved to the front.
            FillEmojiGrid(EmojiCatalog.Instance.All
                .Where(entry => entry.Category < CategoryIcons.Length && entry.Names.Any(name => name.Contains(query, StringComparison.Ordinal)))
                .OrderBy(entry => entry.Names.Any(name => name.StartsWith(query, StringComparison.Ordinal)) ? 0 : 1)
                .Take(MostSearchResults));
        }

        private void EmojiSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter picks the first result; Escape closes.
            if (e.Key == Key.Enter && _emojiShown.Count > 0)
            {
                // Marking the key handled stops the search box from acting on Enter itself.
                e.Handled = true;
                // Enter always closes the popup, even when Shift is held.
                ChooseEmoji(_emojiShown[0], keepOpen: false);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EmojiPopup.IsOpen = false;
            }
        }

        private void EmojiChoice_Click(object sender, RoutedEventArgs e)
        {
            // Only elements whose Tag holds an EmojiChoice count as a pick; any other sender is
            // ignored.
            if (sender is not FrameworkElement { Tag: EmojiChoice choice }) return;
            // Hold Shift to put a few in one go.
            ChooseEmoji(choice, keepOpen: Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }

        private void ChooseEmoji(EmojiChoice choice, bool keepOpen)
        {
            TextBox target = _emojiTarget;
            // A disabled or missing target takes nothing, and the recent list is left unchanged
            // too.
            if (target == null || !target.IsEnabled) return;

            target.SelectedText = choice.Text;
            // The caret goes to the end of whatever is selected after the insert, and the
            // selection is collapsed, so a second pick with Shift held lands after this one
            // instead of replacing it.
            target.CaretIndex = target.SelectionStart + target.SelectionLength;
            target.SelectionLength = 0;

            // The pick moves to the front of the recent list with no duplicate. If the list grows
            // past MostRecentKept, the tail is cut: with a cap of N and N+1 entries, one entry is
            // removed from index N.
            _settings.RecentEmojis.Remove(choice.Text);
            _settings.RecentEmojis.Insert(0, choice.Text);
            if (_settings.RecentEmojis.Count > MostRecentKept) _settings.RecentEmojis.RemoveRange(MostRecentKept, _settings.RecentEmojis.Count - MostRecentKept);
            SaveSettings();

            if (!keepOpen) EmojiPopup.IsOpen = false;
        }

        private void EmojiPopup_Closed(object sender, EventArgs e)
        {
            // The reaction box alone does not get focus back when the popup closes.
            if (!ReferenceEquals(_emojiTarget, ReactionEmojiBox)) _emojiTarget?.Focus();
        }

        // ==== the server's feeds ====

        private void FillFeedsPage()
        {
            // Clearing the visuals and the row list together keeps them in step, since the remove
            // handlers depend on both holding the same rows.
            FeedRows.Children.Clear();
            _feedRows.Clear();
            // With no ServerModules saved yet, the page simply starts empty.
            foreach (FeedInfo feed in _settings.ServerModules?.Feeds ?? new List<FeedInfo>()) AddFeedRow(feed);
            FeedsStatusText.Text = "";
            RefreshFeedsEmpty();
        }

        private void RefreshFeedsEmpty()
        {
            FeedsEmptyText.Visibility = _feedRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddFeed_Click(object sender, RoutedEventArgs e)
        {
            // Checked against the rows on the page, not the saved settings, so unsaved rows count
            // toward the cap.
            if (_feedRows.Count >= MostFeeds) { ShowFeedsStatus($"A server can have up to {MostFeeds} feeds.", isError: true); return; }

            // A new row starts on "new" with five posts, in the first text channel, or in no
            // channel if there are none.
            FeedRow row = AddFeedRow(new FeedInfo { Id = NewFeedId(), Source = "", Show = "new", Most = 5, Channel = _textChannels.FirstOrDefault() });
            row.Source.Focus();
            RefreshFeedsEmpty();
        }

        private void AddStarCitizenMix_Click(object sender, RoutedEventArgs e)
        {
            // Both rows are added or neither is, so the cap has to leave room for two.
            if (_feedRows.Count + 2 > MostFeeds) { ShowFeedsStatus($"A server can have up to {MostFeeds} feeds.", isError: true); return; }

            // The official ones and the top of the subreddit.
            string channel = _textChannels.FirstOrDefault(c => c.Contains("news", StringComparison.OrdinalIgnoreCase)) ?? _textChannels.FirstOrDefault();
            AddFeedRow(new FeedInfo { Id = NewFeedId(), Source = "starcitizen", Show = "flair", Flair = "OFFICIAL", Most = 5, Channel = channel });
            AddFeedRow(new FeedInfo { Id = NewFeedId(), Source = "starcitizen", Show = "top-day", Most = 5, Channel = channel });
            RefreshFeedsEmpty();
            ShowFeedsStatus("Added - pick the channel for them, then Save.", isError: false);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private static string NewFeedId() => Guid.NewGuid().ToString("N");

        /// <summary>Builds one feed's line: on/off, where from, what kind of posts, how many, which channel.</summary>
        private FeedRow AddFeedRow(FeedInfo feed)
        {
            var enabled = new CheckBox { IsChecked = feed.Enabled, VerticalAlignment = VerticalAlignment.Center, Content = new TextBlock { Text = "On", Foreground = Brushes.White, FontSize = 13 } };
            var source = new TextBox { Text = feed.Source, MaxLength = 300, ToolTip = "A subreddit (starcitizen) or a feed's address (https://...)" };
            var show = new ComboBox { Style = (Style)FindResource("ModernComboBox"), ItemsSource = FeedShowChoices, Width = 230 };
            // A saved Show key that matches no choice falls back to the first choice.
            show.SelectedItem = FeedShowChoices.FirstOrDefault(choice => choice.Key == feed.Show) ?? FeedShowChoices[0];
            var flair = new TextBox { Text = feed.Flair ?? "", MaxLength = 40, Width = 150, Margin = new Thickness(8, 0, 0, 0), ToolTip = "The flair, as it's spelt on Reddit: OFFICIAL, say" };
            var most = new ComboBox { Style = (Style)FindResource("ModernComboBox"), ItemsSource = Enumerable.Range(1, MostFeeds).ToList(), Width = 70 };
            // The list runs from 1 to MostFeeds, so an out-of-range saved value is clamped to one
            // that exists; a saved 0 shows as 1.
            most.SelectedItem = Math.Clamp(feed.Most, 1, MostFeeds);
            var channel = new ComboBox { Style = (Style)FindResource("ModernComboBox"), ItemsSource = _textChannels.ToList(), Width = 180 };
            // A saved channel that no longer exists falls back to the first text channel.
            channel.SelectedItem = _textChannels.FirstOrDefault(c => c == feed.Channel) ?? _textChannels.FirstOrDefault();
            var remove = new Button { Content = "Remove", Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75)), HorizontalAlignment = HorizontalAlignment.Right };

            Brush grey = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3));
            FrameworkElement Label(string text) => new TextBlock { Text = text, Foreground = grey, FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) };

            // The flair box is shown only for the "flair" kind. The call after the subscription
            // sets the starting state.
            void RefreshHints()
            {
                var choice = show.SelectedItem as FeedShowChoice;
                flair.Visibility = choice?.Key == "flair" ? Visibility.Visible : Visibility.Collapsed;
            }
            show.SelectionChanged += (_, _) => RefreshHints();
            RefreshHints();

            // Both children share the grid's single cell; the Remove button sits on the right by
            // its alignment.
            var topRow = new Grid();
            topRow.Children.Add(enabled);
            topRow.Children.Add(remove);
            var hints = new StackPanel { Orientation = Orientation.Horizontal };
            hints.Children.Add(show);
            hints.Children.Add(flair);
            var numbers = new StackPanel { Orientation = Orientation.Horizontal };
            var mostPanel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            mostPanel.Children.Add(Label("AT MOST, EACH TIME"));
            mostPanel.Children.Add(most);
            var channelPanel = new StackPanel();
            channelPanel.Children.Add(Label("INTO CHANNEL"));
            channelPanel.Children.Add(channel);
            numbers.Children.Add(mostPanel);
            numbers.Children.Add(channelPanel);

            var body = new StackPanel();
            body.Children.Add(topRow);
            body.Children.Add(new Border { Height = 8 });
            body.Children.Add(Label("FROM - A SUBREDDIT OR A FEED'S ADDRESS"));
            body.Children.Add(source);
            body.Children.Add(new Border { Height = 10 });
            body.Children.Add(Label("WHICH POSTS (FOR A SUBREDDIT)"));
            body.Children.Add(hints);
            body.Children.Add(new Border { Height = 10 });
            body.Children.Add(numbers);

            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x22, 0x27, 0x33)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 14),
                Margin = new Thickness(0, 0, 0, 10),
                MaxWidth = 600,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = body,
            };
            // The row keeps references to its controls so the save handler can read them back
            // later.
            var row = new FeedRow { Box = box, Id = feed.Id, On = enabled, Source = source, Show = show, Flair = flair, Most = most, Channel = channel };
            // The handler captures this row's box and record, so it removes exactly this row from
            // both collections.
            remove.Click += (_, _) => { FeedRows.Children.Remove(box); _feedRows.Remove(row); RefreshFeedsEmpty(); };
            FeedRows.Children.Add(box);
            _feedRows.Add(row);
            return row;
        }

        private void SaveFeeds_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is checked or saved unless IsServerOwner holds.
            if (!IsServerOwner) { ShowFeedsStatus("Only the server's Owner can set up feeds - and you need to be connected to it.", isError: true); return; }

            var feeds = new List<FeedInfo>();
            foreach (FeedRow row in _feedRows)
            {
                string source = row.Source.Text.Trim();
                // The first bad row stops the whole save and takes focus. Rows before it are not
                // kept, and settings stay untouched.
                if (source.Length == 0) { ShowFeedsStatus("One of the feeds has nowhere to come from - type a subreddit (starcitizen) or a feed's address, or remove it.", isError: true); row.Source.Focus(); return; }
                if (!LooksLikeFeedSource(source)) { ShowFeedsStatus($"\"{source}\" doesn't look like a subreddit or a feed's address. Try starcitizen, r/starcitizen, or https://...", isError: true); row.Source.Focus(); return; }

                string show = (row.Show.SelectedItem as FeedShowChoice)?.Key ?? "new";
                string flair = row.Flair.Text.Trim();
                if (show == "flair" && flair.Length == 0) { ShowFeedsStatus("Type the flair to look for (OFFICIAL, say) - or pick another kind of post.", isError: true); row.Flair.Focus(); return; }

                feeds.Add(new FeedInfo
                {
                    Id = row.Id.Length > 0 ? row.Id : NewFeedId(),
                    Enabled = row.On.IsChecked == true,
                    Source = source,
                    Show = show,
                    Flair = show == "flair" ? flair : null,
                    Most = row.Most.SelectedItem is int most ? most : 5,
                    Channel = row.Channel.SelectedItem as string,
                });
            }

            // Works on a copy and swaps in the new Feeds list, so the other module settings carry
            // over unchanged.
            ServerModulesInfo modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
            modules.Feeds = feeds;
            _settings.ServerModules = modules;
            SaveSettings();
            // The push is not awaited, so the status below appears right away.
            PushServerIdentityAsync();
            ShowFeedsStatus(feeds.Count == 0 ? "Saved - no feeds." : "Saved. A new feed's first post shows up in its channel within a minute or so.", isError: false);
        }

        // A subreddit with or without the r/, a name can't be checked here; a feed's address is checked for
        // what it is - the rest is the service's business.
        private static bool LooksLikeFeedSource(string source)
        {
            if (Uri.TryCreate(source, UriKind.Absolute, out Uri address)) return address.Scheme is "http" or "https";
            // Strips a leading "/r/" or "r/" in any case, so "R/star_citizen" is checked as
            // "star_citizen". The name must be 2 to 21 ASCII letters, digits or underscores.
            string name = source.StartsWith("/r/", StringComparison.OrdinalIgnoreCase) ? source[3..]
                : source.StartsWith("r/", StringComparison.OrdinalIgnoreCase) ? source[2..] : source;
            return name.Length is >= 2 and <= 21 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
        }

        private void ShowFeedsStatus(string text, bool isError)
        {
            FeedsStatusText.Foreground = isError ? new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75)) : Brushes.LightGreen;
            FeedsStatusText.Text = text;
        }

        // ==== your fleet ====

        private void InitializeFleet()
        {
            _chatClient.OrgFleetReceived += OnOrgFleetReceived;
            // The summary is refreshed before the load, which blanks it while `_myFleet` is still
            // null, and again after the load to show the counts.
            Loaded += async (_, _) => { RefreshFleetViewSummary(); await LoadMyFleetAsync(); RefreshFleetViewSummary(); };
        }

        /// <summary>Asks the service for your fleet.
        /// `false` when the service can't be asked just now.</summary>
        private async Task<bool> LoadMyFleetAsync()
        {
            try
            {
                // Any failure while asking is caught and reported as false, and `_myFleet` keeps
                // its previous value.
                FleetPayload mine = await _account.AskAsync(c => c.GetFleetAsync());
                // Copied with case-insensitive keys; a null ship map becomes an empty fleet rather
                // than a null one.
                _myFleet = new Dictionary<string, int>(mine.Ships ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
                return true;
            }
            catch { return false; }
        }

        /// <summary>The fleet button's line: how many ships and vehicles, or nudge you to enter some.</summary>
        private void RefreshFleetViewSummary()
        {
            if (_myFleet == null) { FleetViewSummary.Text = ""; return; }
            // Only positive counts are summed. For example, {a:2, b:0, c:1} gives 3 ships &
            // vehicles and 2 kinds.
            int ships = _myFleet.Values.Where(v => v > 0).Sum();
            FleetViewSummary.Text = ships != 0
                ? $"{ships.ToString("N0", CultureInfo.InvariantCulture)} {(ships == 1 ? "ship or vehicle" : "ships & vehicles")} · {_myFleet.Count(kv => kv.Value > 0)} kinds"
                : "No ships entered yet - click to add yours";
        }

        // The Fleet View tile on My Home opens your fleet.
        private void FleetViewTile_Click(object sender, RoutedEventArgs e) => OpenFleetEditor();

        private async void OpenFleetEditor()
        {
            // Resets the editor and disables Save until the rows are built, so nothing can be
            // saved from a stale or half-built view.
            FleetEditorError.Visibility = Visibility.Collapsed;
            FleetSearchBox.Text = "";
            FleetFilterCombo.SelectedIndex = 0;
            FleetEditorOverlay.Visibility = Visibility.Visible;
            FleetEditorScroll.Visibility = Visibility.Collapsed;
            SaveFleetButton.IsEnabled = false;
            FleetEditorTotal.Text = "";
            ShowFleetStatus("Getting your fleet…");

            if (!await LoadMyFleetAsync())
            {
                ShowFleetStatus("Couldn't get your fleet from the service just now. Check your connection and try again - or, if this keeps happening, the service may need updating to a version with fleets.");
                return;
            }
            // The overlay can be closed during the await, and in that case the rows are not built.
            if (FleetEditorOverlay.Visibility != Visibility.Visible) return; // closed while waiting
            // With an empty ship catalog there are no rows to draw, so the editor stops at the
            // status message.
            if (ShipCatalog.All.Count == 0)
            {
                // ships.json couldn't be read - the editor has nothing to draw.
                ShowFleetStatus("MIVOVO's list of ships (Assets/ships.json) is missing or can't be read.");
                return;
            }

            // The rows are built only after both checks pass, and the total is worked out from
            // them afterwards.
            BuildFleetRows();
            FleetEditorStatus.Visibility = Visibility.Collapsed;
            FleetEditorScroll.Visibility = Visibility.Visible;
            FleetEditorScroll.ScrollToTop();
            SaveFleetButton.IsEnabled = true;
            RefreshFleetTotal();
            FleetSearchBox.Focus();
        }

        private void ShowFleetStatus(string text)
        {
            FleetEditorStatus.Text = text;
            FleetEditorStatus.Visibility = Visibility.Visible;
        }
    }
}
