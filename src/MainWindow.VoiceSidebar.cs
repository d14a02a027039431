using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class MainWindow : Window
    {
        public MainWindow() : this("", "")
        {
        }

        // True when the local user's own voice channel gained someone who wasn't in it before.
        private bool SomeoneJoinedYourVoiceChannel(Dictionary<string, List<VoiceParticipant>> before, Dictionary<string, List<VoiceParticipant>> after)
        {
            if (_currentVoiceChannel == null) return false;
            if (!after.TryGetValue(_currentVoiceChannel, out var current)) return false;
            before.TryGetValue(_currentVoiceChannel, out var previously);
            previously ??= new List<VoiceParticipant>();
            // A count check runs before the name check, so a swap (one leaves, one joins, e.g. 3
            // before and 3 after) never reports a join.
            if (current.Count <= previously.Count) return false;
            return current.Any(person => !previously.Any(p => string.Equals(p.User, person.User, StringComparison.OrdinalIgnoreCase)));
        }

        // True when the local user's own voice channel shrank while they're still in it.
        private bool SomeoneLeftYourVoiceChannel(Dictionary<string, List<VoiceParticipant>> before, Dictionary<string, List<VoiceParticipant>> after)
        {
            if (_currentVoiceChannel == null) return false;
            if (!before.TryGetValue(_currentVoiceChannel, out var previously)) return false;
            after.TryGetValue(_currentVoiceChannel, out var now);
            now ??= new List<VoiceParticipant>();
            if (now.Count >= previously.Count) return false;
            // When the local user is the one who left, their own name is missing from "now" and
            // this returns false, so leaving yourself is not reported as someone else leaving.
            if (!now.Any(p => string.Equals(p.User, _chatClient.Username, StringComparison.OrdinalIgnoreCase))) return false;
            return previously.Any(person => !now.Any(p => string.Equals(p.User, person.User, StringComparison.OrdinalIgnoreCase)));
        }

        // True when someone else in the local user's voice channel went from not streaming to streaming.
        private bool SomeoneStartedSharing(Dictionary<string, List<VoiceParticipant>> before, Dictionary<string, List<VoiceParticipant>> after)
        {
            if (_currentVoiceChannel == null) return false;
            // The channel must be in both snapshots, and the streamer must appear in "before" as
            // not streaming. So someone who joins already streaming, or a channel that only just
            // appeared, is not counted.
            if (!before.TryGetValue(_currentVoiceChannel, out var previously) || !after.TryGetValue(_currentVoiceChannel, out var current)) return false;
            return current.Any(person =>
                person.Streaming
                && !string.Equals(person.User, _chatClient.Username, StringComparison.OrdinalIgnoreCase)
                && previously.Any(p => string.Equals(p.User, person.User, StringComparison.OrdinalIgnoreCase) && !p.Streaming));
        }

        private void RefreshVoiceSidebar()
        {
            foreach (string channel in _voiceStateByChannel.Keys)
                VoiceSidebarRowsFor(channel);
            // Rows for channels missing from the voice state are cleared and left empty rather
            // than removed.
            foreach (var (channel, rows) in _voiceSidebarRows)
            {
                rows.Clear();
                if (_voiceStateByChannel.TryGetValue(channel, out var people))
                {
                    foreach (VoiceParticipant person in people)
                    {
                        // A participant is marked as you only while connected.
                        bool isYou = _chatClient.IsConnected && string.Equals(person.User, _chatClient.Username, StringComparison.OrdinalIgnoreCase);
                        rows.Add(WithStream(BuildTile(person.User, person.Color, isYou), person, channel));
                    }
                }
            }
        }

        private void ClearVoiceSidebar()
        {
            // The state is replaced with a case-insensitive map, while the existing row
            // collections are emptied in place rather than replaced.
            _voiceStateByChannel = new Dictionary<string, List<VoiceParticipant>>(StringComparer.OrdinalIgnoreCase);
            foreach (ObservableCollection<VoiceParticipantView> rows in _voiceSidebarRows.Values)
                rows.Clear();
        }

        private void VoiceParticipantsList_Loaded(object sender, RoutedEventArgs e)
        {
            // Watch for the list's contents growing/shrinking - scaling the tiles with it
            // changes the list's width and height, which re-lays the tiles up (or down) to
            // the next zoom level and keeps everything visible.
            if (!_voiceTilesWatched)
            {
                // Loaded can fire more than once, so this flag keeps the handler from being
                // attached twice.
                _voiceTilesWatched = true;
                ((System.Collections.Specialized.INotifyCollectionChanged)VoiceParticipantsList.Items).CollectionChanged += (_, _) => FitVoiceTiles();
            }
            FitVoiceTiles();
        }

        private void VoiceTilesScroll_SizeChanged(object sender, SizeChangedEventArgs e) => FitVoiceTiles();

        private void FitVoiceTiles()
        {
            int count = VoiceParticipantsList.Items.Count;
            double width = VoiceTilesScroll.ActualWidth - 8;
            double height = VoiceTilesScroll.ActualHeight - 8;
            double scale = 1.0;
            if (count > 0 && width > 0 && height > 0)
            {
                // Find the scale where some column/row layout ("cols" columns across, at
                // least enough rows to hold them all) covers the whole reading pane, then use
                // the biggest scale that works for any layout.
                for (int cols = 1; cols <= count; cols++)
                {
                    // Enough rows to hold every tile at this column count, e.g. 5 tiles in 2
                    // columns needs ceil(2.5) = 3 rows.
                    int rows = (int)Math.Ceiling(count / (double)cols);
                    double widthFit = (width / cols - 20) / VoiceTileWidth;
                    double heightFit = (height / rows - 20) / VoiceTileHeight;
                    // Scale starts at 1.0 and only grows, so a crowded pane never shrinks tiles
                    // below their normal size.
                    scale = Math.Max(scale, Math.Min(widthFit, heightFit));
                }
            }
            // Round down to the nearest hundredth so a pane resize only nudges the zoom once
            // it crosses into a new level, not on every few pixels.
            scale = Math.Clamp(Math.Floor(scale * 100) / 100, 1.0, MostVoiceTileScale);
            // Only update when the level actually changed - this handler can run on every
            // participants refresh, even when nothing about the layout moved.
            if (VoiceParticipantsList.Tag is double previous && Math.Abs(previous - scale) < 0.02) return;
            // A step of one hundredth (1.23 to 1.24) is smaller than 0.02 and returns above, so
            // the earlier level stays in Tag.
            VoiceParticipantsList.Tag = scale;
        }

        // Client-side per-person listening settings (see ServerSettings.VoiceVolumes /
        // VoiceMutedForMe): applying these at startup replays the last session's
        // right-click choices.
        private void InitializeVoiceVolumes()
        {
            // Each name found in either setting is applied once, even if it appears in both or
            // under two casings.
            foreach (string name in _settings.VoiceVolumes.Keys.Concat(_settings.VoiceMutedForMe).Distinct(StringComparer.OrdinalIgnoreCase))
                ApplyVolumeToAudio(name);
        }

        private int VolumePercentFor(string name)
        {
            foreach (KeyValuePair<string, int> entry in _settings.VoiceVolumes)
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                    return Math.Clamp(entry.Value, 0, 200);
            return 100;
        }

        private bool IsMutedForMe(string name) => _settings.VoiceMutedForMe.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        private void SetVolumePercent(string name, int percent)
        {
            percent = Math.Clamp(percent, 0, 200);
            // Drop any stale key that only differs in casing before writing, so a person who's
            // been seen under two spellings doesn't end up with two conflicting entries.
            foreach (string key in _settings.VoiceVolumes.Keys.Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToList())
                _settings.VoiceVolumes.Remove(key);
            // 100% is the default and is stored as no entry at all. Any other value is stored
            // under the spelling passed in now.
            if (percent != 100) _settings.VoiceVolumes[name] = percent;
            ApplyVolumeToAudio(name);
        }

        private void SetMutedForMe(string name, bool muted)
        {
            // Drop any stale entry that only differs in casing before writing, so unmuting
            // always actually clears what's displayed (and vice versa) rather than leaving a
            // second spelling of the same list entry behind.
            _settings.VoiceMutedForMe.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (muted) _settings.VoiceMutedForMe.Add(name);
            ApplyVolumeToAudio(name);
        }

        /// <summary>
        /// Mute overrides any volume. Otherwise the percent becomes a gain, e.g. 150 gives 1.5f.
        /// </summary>
        private void ApplyVolumeToAudio(string name) =>
            _audioClient.SetUserVolume(name, IsMutedForMe(name) ? 0f : VolumePercentFor(name) / 100f);

        private void ApplyListenSettings(VoiceParticipantView view)
        {
            view.MutedForYou = IsMutedForMe(view.Name);
            int percent = VolumePercentFor(view.Name);
            // The muted text takes precedence, and at 100% with no mute the text is empty.
            view.ListenText = view.MutedForYou ? "🔇 Muted for you" : percent != 100 ? $"Volume {percent}%" : "";
        }

        // Rebuilds every tile currently shown - both the voice chat pane's grid and the server
        // navigation sidebar - from their cached participant lists, so a change to who's
        // muted/volumed-down for this client alone shows up everywhere immediately.
        private void RefreshListenDisplays()
        {
            // The chat pane's grid is rebuilt only while the local user is in a voice channel. The
            // sidebar is always refreshed.
            if (_currentVoiceChannel != null)
                RebuildVoiceParticipants(_lastVoiceParticipants);
            RefreshVoiceSidebar();
        }

        // Right-clicking someone else's voice tile - in the chat pane or the sidebar - opens a
        // small menu with a way to message them, a client-side volume slider, a mute toggle
        // and a reset. Reading DataContext off the sender first means this one handler serves
        // both lists' tiles without either one needing its own menu logic.
        private void VoiceMember_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (!(sender is FrameworkElement element && element.DataContext is VoiceParticipantView view)) return;
            // Handled is set before the self check, so your own tile gets neither the default menu
            // nor this one.
            e.Handled = true;
            var name = view.Name;
            if (view.IsYou || string.Equals(name, _settings.Username, StringComparison.OrdinalIgnoreCase)) return;

            var menu = new ContextMenu { PlacementTarget = element };
            var sendMessage = new MenuItem { Header = "Send Message" };
            sendMessage.Click += (_, _) => _ = StartDmByUsernameAsync(name);
            menu.Items.Add(sendMessage);
            menu.Items.Add(new Separator());
            // Slider ranges 0-200% with 100% dead-center; dragging it all the way left silences
            // them and going above 100% turns them up for this client only.
            var label = new TextBlock
            {
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0xC7, 0xCC, 0xD8)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            var slider = new System.Windows.Controls.Slider
            {
                Minimum = 0,
                Maximum = 200,
                Value = VolumePercentFor(name),
                Width = 200,
                SmallChange = 5,
                LargeChange = 25,
                TickFrequency = 100,
                TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight,
                ToolTip = "100% is how they sound to everyone; up to 200% turns them up for you."
            };
            void RefreshLabel()
            {
                // The cast truncates, so 99.7 shows and stores as 99.
                int percent = (int)slider.Value;
                label.Text = $"Volume for {name}: {percent}%";
            }
            RefreshLabel();
            slider.ValueChanged += (_, _) =>
            {
                RefreshLabel();
                // Every slider step writes the setting, reapplies the audio gain and rebuilds all
                // tiles.
                SetVolumePercent(name, (int)slider.Value);
                RefreshListenDisplays();
            };
            var sliderRow = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            sliderRow.Children.Add(label);
            sliderRow.Children.Add(slider);
            var sliderItem = new MenuItem
            {
                Header = sliderRow,
                StaysOpenOnClick = true,
                Style = (Style)FindResource("MenuSliderItem")
            };
            menu.Items.Add(sliderItem);

            // The state is captured when the menu opens, and the click toggles from it. This holds
            // because the menu is rebuilt on every opening.
            bool muted = IsMutedForMe(name);
            var muteItem = new MenuItem { Header = muted ? "Unmute for me" : "Mute for me" };
            muteItem.Click += (_, _) =>
            {
                SetMutedForMe(name, !muted);
                RefreshListenDisplays();
            };
            menu.Items.Add(muteItem);

            // Reset is offered only if the volume was not 100% when the menu opened. Dragging the
            // slider while it is open does not add or remove it.
            if (VolumePercentFor(name) != 100)
            {
                var resetItem = new MenuItem { Header = "Reset volume to 100%" };
                resetItem.Click += (_, _) =>
                {
                    SetVolumePercent(name, 100);
                    RefreshListenDisplays();
                };
                menu.Items.Add(resetItem);
            }

            AddMoveToVoiceItems(menu, view);
            menu.Closed += (_, _) => ClearChannelSelection();
            // The menu is attached to the element and then opened by hand, because the default
            // opening was cancelled above.
            element.ContextMenu = menu;
            menu.IsOpen = true;
        }

        // Once a menu over the channels closes, no channel row is left holding the keyboard
        // (where a Space or Enter would click it again).
        private void ClearChannelSelection()
        {
            if (System.Windows.Input.Keyboard.FocusedElement is Visual focused && ChannelListSection.IsAncestorOf(focused))
                System.Windows.Input.Keyboard.ClearFocus();
        }

        // Sizes the window from the last session's saved size, or a share of the work area
        // on first run, and saves the size again when the window closes.
        private void ApplyStartupWindowSize()
        {
            Rect workArea = SystemParameters.WorkArea;
            double width = _settings.WindowWidth ?? workArea.Width * DefaultScreenWidthShare;
            double height = _settings.WindowHeight ?? workArea.Height * DefaultScreenHeightShare;
            // If the work area is smaller than MinWidth, MinWidth wins and the window exceeds the
            // work area.
            Width = Math.Max(MinWidth, Math.Min(width, workArea.Width));
            Height = Math.Max(MinHeight, Math.Min(height, workArea.Height));
            if (_settings.WindowMaximized)
                WindowState = WindowState.Maximized;
            Closing += (_, _) => RememberWindowSize();
        }

        // Puts the channel and member panels at the widths last kept, or the usual ones.
        private void ApplyStartupPanelWidths()
        {
            _channelPanelWanted = _settings.ChannelPanelWidth ?? _channelPanelWanted;
            _membersPanelWanted = _settings.MembersPanelWidth ?? _membersPanelWanted;
            ((Grid)Content).ColumnDefinitions[1].Width = new GridLength(_channelPanelWanted);
            MembersColumn.Width = new GridLength(_membersPanelWanted);
        }

        private void RememberWindowSize()
        {
            // Any failure here is swallowed, so closing the window is never stopped by saving
            // settings.
            try
            {
                // When maximized or minimized, RestoreBounds keeps the normal-state size, so the
                // saved width and height are the ones to restore to.
                Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
                // Empty or undersized bounds leave the previously saved size in place, but the
                // maximized flag is still written.
                if (!bounds.IsEmpty && bounds.Width >= MinWidth && bounds.Height >= MinHeight)
                {
                    _settings.WindowWidth = Math.Round(bounds.Width);
                    _settings.WindowHeight = Math.Round(bounds.Height);
                }
                _settings.WindowMaximized = WindowState == WindowState.Maximized;
                SaveSettings();
            }
            catch
            {
            }
        }
    }
}
