/*
 * This code sends a picked GIF or sticker and turns each member's points into a level, then shows
 * that level on chat messages, member rows and the Leaderboard tile. It also builds the owner-only
 * Server Settings pages for Levels and Modules. InitializeLevels subscribes to the chat client's
 * levels push. OnLevelsReceived copies the points into _levelPoints on the UI thread, and
 * RefreshLevelDisplays then stores the current setup fingerprint in _shownLevelsSetup and repaints
 * messages, the members list and the leaderboard. The settings pages work on a copy of
 * _settings.ServerModules, replace it whole, save it, push it to the server and refresh what is
 * shown locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mivovo.Models;

namespace Mivovo;

public partial class MainWindow
{
    /// <summary>Sends a picked GIF or sticker to whichever box the picker was opened from - the channel or
    /// the open direct message - then reports the share.</summary>
    async Task SendKlipyAsync(KlipyTile tile)
    {
        // The picker's target, kind and query are read into locals before the popup closes, so the
        // send and the share report below both use the values of this pick, even across the
        // awaits.
        var target = _emojiTarget;
        var kind = _klipyKind;
        var query = _klipyQuery;
        EmojiPopup.IsOpen = false;
        // With no user id nothing is sent and no share is reported, but the popup has already been
        // closed.
        if (string.IsNullOrEmpty(_userId)) return;

        // Only the kind "stickers" passes true to MessageFor; any other kind passes false.
        var text = Mivovo.Services.KlipyMedia.MessageFor(tile.Url, kind == "stickers");
        // The target is compared by reference with the two message boxes; any other target returns
        // at the final else without sending or reporting.
        if (target == MessageTextBox)
        {
            // A channel send is dropped silently when the client is disconnected or the channel
            // box is disabled; the value from TakeReplySeq goes along as the reply argument.
            if (!_chatClient.IsConnected || !MessageTextBox.IsEnabled) return;
            await _chatClient.SendChatAsync(_currentTextChannel, text, TakeReplySeq());
        }
        else if (target == DmMessageTextBox)
        {
            // The open conversation's username is read once before any await, so a change of
            // conversation mid-send does not redirect the message.
            var toUsername = _currentDmUsername;
            if (toUsername is null) return;
            try
            {
                // The reply id is taken before the request, so it is used up even when the send
                // then fails.
                var replyToId = TakeDmReplyId();
                // The third element of the result tuple is discarded; only the success flag and
                // message are used.
                var (ok, message, _) = await _account.AskAsync<(bool, string, string)>(
                    c => c.SendDmAsync(_userId, toUsername, text, null, null, replyToId, null));
                // A refused send shows the server's message and skips both the refresh and the
                // share report.
                if (!ok)
                {
                    DmStatusText.Text = message;
                    return;
                }
                // The open conversation's messages are awaited, while the conversation list
                // refresh is started without awaiting it.
                await RefreshDmMessagesAsync();
                RefreshDmConversationsAsync();
            }
            catch (Exception ex)
            {
                // An exception is shown in the direct message status line, and the share is not
                // reported.
                DmStatusText.Text = "Couldn't send: " + ex.Message;
                return;
            }
        }
        else return;

        // The share is reported only after one of the two send paths went through; any exception
        // from the report is swallowed so it never reaches the user.
        try
        {
            await _account.AskAsync<bool>(c => c.KlipySharedAsync(_userId, kind, tile.Slug, query));
        }
        catch
        {
        }
    }

    // ===== LEVELS =====
    // A member's level comes from their points in the levels push (LevelsPayload).
    //   PointsForLevel(n) = 5 * (n-1) * n

    /// <summary>The server's levels, when this is a central server and levels are on. Null otherwise.</summary>
    private LevelsInfo? LevelsOn =>
        _currentIsCentral && _settings.ServerModules?.Levels is { Enabled: true } l ? l : null;

    /// <summary>
    /// Each call adds another handler, so calling this twice would make every levels push be
    /// handled twice.
    /// </summary>
    void InitializeLevels()
    {
        _chatClient.LevelsReceived += OnLevelsReceived;
    }

    /// <summary>
    /// The generation tells which connection the push belongs to; the handler runs off the UI
    /// thread, so the work is queued to the dispatcher.
    /// </summary>
    void OnLevelsReceived(LevelsPayload payload, int generation)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A push stamped with any generation other than the client's current one is dropped,
            // so points from an earlier connection cannot overwrite the current server's.
            if (generation != _chatClient.CurrentGeneration) return;
            // Each push replaces the whole table: a member missing from the payload falls back to
            // 0 points, which is level 1.
            _levelPoints.Clear();
            foreach (var (key, points) in payload.Points) _levelPoints[key] = points;
            RefreshLevelDisplays();
        }));
    }

    /// <summary>
    /// Emptying the shown setup makes the next RefreshLevelsIfSetupChanged repaint whenever Levels
    /// are on, because LevelsSetupNow only returns an empty string when they are off.
    /// </summary>
    void ResetLevels()
    {
        _levelPoints.Clear();
        _shownLevelsSetup = "";
    }

    /// <summary>
    /// A frozen brush is read-only, so one instance can be shared by many elements and used from
    /// other threads.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ColorConverter throws on a string it cannot parse; only R, G and B are passed on, so any
    /// alpha in the hex is dropped.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Frozen(string hex)
    {
        var colour = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        return Frozen(colour.R, colour.G, colour.B);
    }

    /// <summary>
    /// The level is clamped to 1..MostLevel first. For example, level 1 needs 0 points, level 2
    /// needs 10, level 3 needs 30, level 4 needs 60 and level 10 needs 450. Because of the clamp,
    /// asking for MostLevel + 1 gives the same value as MostLevel.
    /// </summary>
    static int PointsForLevel(int level)
    {
        level = System.Math.Clamp(level, 1, MostLevel);
        return 5 * (level - 1) * level;
    }

    /// <summary>
    /// This walks up from level 1 while the next threshold is reached. For example, 35 points
    /// passes 10 and 30 but not 60, giving level 3 (when MostLevel is at least 4); negative points
    /// stay at level 1.
    /// </summary>
    static int LevelForPoints(int points)
    {
        var level = 1;
        while (level < MostLevel && points >= PointsForLevel(level + 1)) level += 1;
        return level;
    }

    /// <summary>The tier's name and the level, e.g. "Oathbound · 7"; the levels' own word (or "Level")
    /// when no tier applies.</summary>
    static string LevelText(LevelsInfo levels, int level)
    {
        // The tier kept is the one with the highest From that is not above the level. With tiers
        // from 1 and from 5, level 7 uses the from-5 tier. OrderBy is stable, so of two tiers with
        // the same From, the later one in the list wins.
        var tier = levels.Tiers.Where(t => t.From <= level).OrderBy(t => t.From).LastOrDefault();
        var word = string.IsNullOrWhiteSpace(levels.Name) ? "Level" : levels.Name.Trim();
        // When a tier applies, its name replaces the levels' word entirely.
        return tier is null ? $"{word} {level}" : $"{tier.Name} · {level}";
    }

    /// <summary>Whether this member is left out of Levels: the owner, and members of the roles Levels
    /// excludes.</summary>
    bool IsLeftOutOfLevels(string memberKey)
    {
        // An empty key and a key not found in the roster are both treated as taking part.
        if (string.IsNullOrEmpty(memberKey)) return false;
        var member = _roster.FirstOrDefault(r => r.Key == memberKey);
        if (member is null) return false;

        var role = RoleIdOf(member);
        // The owner role is left out whatever the Levels settings say.
        if (role == OwnerRoleId) return true;
        // When Levels are off, the excluded list is null, so only the owner is left out.
        var excluded = LevelsOn?.ExcludedRoles;
        return excluded is { Count: > 0 } && excluded.Contains(role);
    }

    /// <summary>What Levels shows for one member - pill text, colours and tooltip - or null when Levels
    /// are off, the member is left out, or the key is the everything-else one.</summary>
    (string Text, Brush Back, Brush Fore, string Tip)? LevelLookFor(string memberKey)
    {
        // The null cases are checked in order: Levels off, an empty key, then MivovoKey.
        if (LevelsOn is not { } levels || string.IsNullOrEmpty(memberKey) || memberKey == MivovoKey) return null;
        if (IsLeftOutOfLevels(memberKey)) return null;

        // A member with no entry counts as 0 points, which is level 1.
        var points = _levelPoints.GetValueOrDefault(memberKey);
        var level = LevelForPoints(points);
        // The colour is the last entry in LevelColours whose Level is at or below the member's
        // level.
        var colour = LevelColours.Last(c => c.Level <= level);
        var word = string.IsNullOrWhiteSpace(levels.Name) ? "Level" : levels.Name.Trim();
        // For example, 35 points at level 3 with no custom name gives "35 points - 25 more to
        // Level 4" (60 - 35); at MostLevel the tip names the top level instead.
        var tip = level >= MostLevel
            ? $"{points:N0} points - the top {word.ToLowerInvariant()}!"
            : $"{points:N0} points - {PointsForLevel(level + 1) - points:N0} more to {word} {level + 1}";
        return (LevelText(levels, level), colour.back, colour.fore, tip);
    }

    void ApplyLevel(Mivovo.Models.ChatMessage message)
    {
        // A message's level is looked up by its sender key, message.From.
        var look = LevelLookFor(message.From);
        // When there is no look, the level is cleared to no text with a transparent background and
        // white text.
        if (look is { } l) message.SetLevel(l.Text, l.Back, l.Fore, l.Tip);
        else message.SetLevel(null, Brushes.Transparent, Brushes.White, null);
    }

    void ApplyLevel(Mivovo.Models.MemberRowView row)
    {
        // This uses the same defaults as for messages when the member has no look, so a member row
        // and a message clear the same way.
        var look = LevelLookFor(row.Key);
        row.LevelText = look?.Text;
        row.LevelBrush = look?.Back ?? Brushes.Transparent;
        row.LevelForeground = look?.Fore ?? Brushes.White;
        row.LevelTip = look?.Tip;
    }

    void RefreshLevelDisplays()
    {
        // The setup is recorded before repainting, so RefreshLevelsIfSetupChanged compares against
        // what is now on screen.
        _shownLevelsSetup = LevelsSetupNow();
        // Every message in _allMessages is repainted, not only the ones that are visible.
        foreach (var message in _allMessages) ApplyLevel(message);
        RebuildMembersList();
        RefreshLeaderboardTile();
    }

    string LevelsSetupNow()
    {
        // The fingerprint is an empty string when Levels are off, or the JSON of LevelsInfo when
        // on. Any change to a serialized field counts as a new setup.
        var l = LevelsOn;
        return l is null ? "" : JsonSerializer.Serialize(l);
    }

    /// <summary>Settings push the same levels setup every time, so repaint only when it has really
    /// changed; otherwise only the Leaderboard tile is refreshed.</summary>
    void RefreshLevelsIfSetupChanged()
    {
        // When the setup is unchanged, the messages and members list are left as they are, but the
        // tile still refreshes because its size or roster may have changed.
        if (LevelsSetupNow() != _shownLevelsSetup) RefreshLevelDisplays();
        else RefreshLeaderboardTile();
    }

    // ===== LEADERBOARD MODULE =====

    /// <summary>The Leaderboard module's tile: the members with the most points, and the viewer's own
    /// points and way to the next level.</summary>
    void RefreshLeaderboardTile()
    {
        // The title and icon are set on every refresh, so edits made in the module editor show
        // here.
        EmojiText.SetLabel(LeaderboardTitle, ModuleTitle(LeaderboardModule));
        LeaderboardIconImage.Source = ModuleIconSource(LeaderboardModule);

        // Only the owner gets the hand cursor and edit tooltip; the click handlers check ownership
        // again for themselves.
        var editable = IsServerOwner;
        LeaderboardTile.Cursor = editable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        LeaderboardTile.ToolTip = editable ? "Click or right-click to edit this module - its title, size and icon" : null;

        // The list is rebuilt from scratch on every refresh.
        LeaderboardList.Children.Clear();

        // When Levels are off, the viewer's own panel is hidden and the message wording depends on
        // whether the viewer is the owner.
        if (LevelsOn is null)
        {
            LeaderboardYouPanel.Visibility = Visibility.Collapsed;
            LeaderboardList.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = editable ? "Levels are off. Turn them on in Server Settings → Levels." : "Levels are off on this server.",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 148, 163)),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            return;
        }

        // Members left out of Levels don't rank.
        var placed = _roster
            .Where(r => r.Key.Length > 0 && !IsLeftOutOfLevels(r.Key))
            .Select(r => (Member: r, Points: _levelPoints.GetValueOrDefault(r.Key)))
            .OrderByDescending(x => x.Points).ThenBy(x => x.Member.Username, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The tile has its height (the module editor sizes it), so it ranks only as many as fit -
        // 20 px rows with a 4 px gap between them.
        var availableHeight = LeaderboardListArea.ActualHeight > 0 ? LeaderboardListArea.ActualHeight : 120;
        // At least one slot is kept however small the area. Before layout, when ActualHeight is 0,
        // 120 px is assumed. With a row height of 24, for example, 120 px gives 5 slots.
        var slots = System.Math.Max(1, (int)(availableHeight / LeaderboardRowHeight));

        // Places are numbered from 1. Members with equal points get different places, ordered by
        // username without regard to case.
        var place = 0;
        foreach (var (member, points) in placed.Take(slots))
        {
            place++;
            // The viewer's own row is highlighted by comparing keys with _myMemberKey.
            LeaderboardList.Children.Add(LeaderboardRow(place, member.Username, member.Key, member.Key == _myMemberKey));
        }

        // Members with 0 points still rank, so this note appears only when no roster member takes
        // part at all.
        if (placed.Count == 0)
            LeaderboardList.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Nobody yet - chat to earn points!",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 148, 163)),
                FontSize = 12,
            });

        // The viewer's own progress, pinned under the ranking (still when nobody shows, if theirs shows).
        if (_myMemberKey is not null && LevelLookFor(_myMemberKey) is { } mine)
        {
            // Points and level are recomputed here because LevelLookFor only returns display text.
            var points = _levelPoints.GetValueOrDefault(_myMemberKey);
            var level = LevelForPoints(points);
            var fromThisLevel = PointsForLevel(level);
            var toNext = PointsForLevel(level + 1);
            // This is progress within the current level. For example, 35 points at level 3 is (35
            // - 30) / (60 - 30), about 0.17. The divisor is kept at least 1, and the result is
            // clamped to 0..1.
            var fraction = level >= MostLevel
                ? 1.0
                : System.Math.Clamp((points - fromThisLevel) / (double)System.Math.Max(1, toNext - fromThisLevel), 0, 1);

            // FindIndex gives -1 for a viewer not in the ranking, such as one missing from the
            // roster. That makes the rank 0, so the line then leaves out the place.
            var rank = placed.FindIndex(x => x.Member.Key == _myMemberKey) + 1;
            LeaderboardYouText.Text = rank > 0 ? $"You: #{rank} · {mine.Text}" : "You: " + mine.Text;
            LeaderboardYouToGo.Text = level >= MostLevel ? "Top level!" : $"{toNext - points:N0} to go";
            // A horizontal scale by the fraction sizes the bar fill without changing its layout
            // width.
            LeaderboardYouBarFill.RenderTransform = new System.Windows.Media.ScaleTransform(fraction, 1);
            LeaderboardYouPanel.ToolTip = mine.Tip;
            LeaderboardYouPanel.Visibility = Visibility.Visible;
        }
        else LeaderboardYouPanel.Visibility = Visibility.Collapsed;
    }

    FrameworkElement LeaderboardRow(int place, string name, string key, bool isYou)
    {
        // The bottom margin is LeaderboardRowHeight - 20, so each row plus its gap takes exactly
        // LeaderboardRowHeight, which matches the slot count in RefreshLeaderboardTile.
        var row = new System.Windows.Controls.Grid { Height = 20, Margin = new Thickness(0, 0, 0, LeaderboardRowHeight - 20) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(22) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        // Places 1 to 3 get their own colours; every later place uses the muted grey.
        var placeColor = place switch
        {
            1 => System.Windows.Media.Color.FromRgb(255, 198, 64),
            2 => System.Windows.Media.Color.FromRgb(201, 209, 220),
            3 => System.Windows.Media.Color.FromRgb(216, 139, 78),
            _ => System.Windows.Media.Color.FromRgb(141, 148, 163),
        };
        row.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = place.ToString(),
            Foreground = new System.Windows.Media.SolidColorBrush(placeColor),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var nameText = new System.Windows.Controls.TextBlock
        {
            Foreground = isYou ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(92, 198, 255)) : Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // The name is set through EmojiText.SetLabel, just as the tile's title is.
        EmojiText.SetLabel(nameText, name);
        System.Windows.Controls.Grid.SetColumn(nameText, 1);
        row.Children.Add(nameText);

        // The pill is added only when LevelLookFor returns a look for this key.
        if (LevelLookFor(key) is { } l)
        {
            var pill = LevelPill(l.Text, l.Back, l.Fore);
            pill.ToolTip = l.Tip;
            System.Windows.Controls.Grid.SetColumn(pill, 2);
            row.Children.Add(pill);
        }

        return row;
    }

    static System.Windows.Controls.Border LevelPill(string text, System.Windows.Media.Brush back, System.Windows.Media.Brush fore) => new()
    {
        Background = back,
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(7, 1, 7, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new System.Windows.Controls.TextBlock { Text = text, Foreground = fore, FontSize = 11, FontWeight = FontWeights.SemiBold },
    };

    void LeaderboardListArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Changes under 1 px are ignored, so small layout jitter does not rebuild the list.
        if (System.Math.Abs(e.NewSize.Height - e.PreviousSize.Height) >= 1) RefreshLeaderboardTile();
    }

    void LeaderboardTile_Click(object sender, RoutedEventArgs e)
    {
        // A click that ended a module drag does not open the editor.
        if (IsServerOwner && !_moduleDragged) OpenModuleEditor(LeaderboardModule);
    }

    void LeaderboardTile_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!IsServerOwner) return;
        // The event is marked handled so the right-click goes no further once the editor opens.
        e.Handled = true;
        OpenModuleEditor(LeaderboardModule);
    }

    // ===== SERVER SETTINGS: OWNER TABS =====

    void RefreshOwnerSettingsTabs()
    {
        // The Modules, Levels and Feeds tabs show only for the owner of a central server.
        var show = IsServerOwner && _currentIsCentral ? Visibility.Visible : Visibility.Collapsed;
        ServerSettingsTabModules.Visibility = show;
        ServerSettingsTabLevels.Visibility = show;
        ServerSettingsTabFeeds.Visibility = show;
    }

    void OwnerSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        // Any button other than Modules or Feeds that reaches here fills the Levels page.
        if (sender is not Button button) return;
        SelectServerSettingsTab(button);
        if (button == ServerSettingsTabModules) BuildModulesPage();
        else if (button == ServerSettingsTabFeeds) FillFeedsPage();
        else FillLevelsPage();
    }

    /// <summary>Servers → Levels: on or off, what a level is called, the titles from a level up, the roles left
    /// out, and one member's level set by hand.</summary>
    void FillLevelsPage()
    {
        // _tierRows is cleared along with the page, so Save reads only the rows of this build.
        LevelsPageList.Children.Clear();
        _tierRows.Clear();
        // With no saved Levels, a default LevelsInfo fills the page.
        var levels = _settings.ServerModules?.Levels ?? new LevelsInfo();
        var soft = new SolidColorBrush(Color.FromRgb(141, 148, 163));
        TextBlock Label(string text) => new() { Text = text, Foreground = soft, FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 5) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        // One status line is shared by Save and Set Level; errors show red and successes light
        // green.
        void Show(string text, bool error)
        {
            status.Foreground = error ? new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75)) : Brushes.LightGreen;
            status.Text = text;
        }

        var on = new CheckBox { Content = "Levels on - members earn points as they chat", IsChecked = levels.Enabled };
        var name = new TextBox { Text = levels.Name ?? "", MaxLength = 24, Width = 240, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "Level, Rank, Tier..." };

        var tiers = new StackPanel();
        void AddTier(LevelTier tier)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The From field is free text here and is checked only when Save is pressed.
            var from = new TextBox { Text = tier.From.ToString(), ToolTip = "From this level up", Margin = new Thickness(0, 0, 8, 0) };
            var label = new TextBox { Text = tier.Name, MaxLength = 24, ToolTip = "The title", Margin = new Thickness(0, 0, 8, 0) };
            var remove = new Button { Content = "Remove" };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(remove, 2);
            row.Children.Add(from);
            row.Children.Add(label);
            row.Children.Add(remove);
            // Each handler keeps its own entry, so Remove takes out this row's entry from
            // _tierRows.
            var entry = (row, from, label);
            remove.Click += (_, _) => { tiers.Children.Remove(row); _tierRows.Remove(entry); };
            tiers.Children.Add(row);
            _tierRows.Add(entry);
        }
        // With no saved tiers, the suggested ones are prefilled; they are stored only if Save is
        // pressed.
        foreach (var tier in levels.Tiers.Count > 0 ? levels.Tiers : SuggestedTiers.ToList()) AddTier(tier);
        var addTier = new Button { Content = "Add Title", HorizontalAlignment = HorizontalAlignment.Left };
        // A new title starts from level 1 with an empty name, which Save rejects until it is named
        // or removed.
        addTier.Click += (_, _) => AddTier(new LevelTier { From = 1 });

        var excluded = new StackPanel();
        FillRoleChecks(excluded, CurrentRoles, levels.ExcludedRoles);

        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0) };
        save.Click += (_, _) =>
        {
            // Ownership is checked again when saving, because the page can stay open after the
            // viewer's role or connection changes.
            if (!IsServerOwner) { Show("Only the server's Owner can set up Levels - and you need to be connected to it.", true); return; }
            var chosen = new List<LevelTier>();
            // Checking stops at the first bad row and focuses its field. Titles with the same From
            // are accepted.
            foreach (var (_, from, label) in _tierRows)
            {
                if (!int.TryParse(from.Text.Trim(), out var level) || level < 1 || level > MostLevel) { Show($"A title starts at a level from 1 to {MostLevel}.", true); from.Focus(); return; }
                if (label.Text.Trim().Length == 0) { Show("Give each title a name, or remove it.", true); label.Focus(); return; }
                chosen.Add(new LevelTier { From = level, Name = label.Text.Trim() });
            }

            // A copy is edited and then swapped in whole, so _settings.ServerModules is never
            // half-updated.
            var modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
            modules.Levels = new LevelsInfo
            {
                Enabled = on.IsChecked == true,
                Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : null,
                Tiers = chosen.OrderBy(t => t.From).ToList(),
                ExcludedRoles = TickedRoles(excluded),
            };
            // The settings are saved, then pushed to the server, then the local displays are
            // refreshed against the new setup.
            _settings.ServerModules = modules;
            SaveSettings();
            PushServerIdentityAsync();
            RefreshLevelsIfSetupChanged();
            Show("Saved.", false);
        };

        // The member choices are a snapshot taken when the page is built and leave out members
        // excluded from Levels.
        var member = new ComboBox
        {
            Style = (Style)FindResource("ModernComboBox"),
            Width = 240,
            ItemsSource = _roster.Where(r => r.Key.Length > 0 && !IsLeftOutOfLevels(r.Key))
                .Select(r => new LevelMemberChoice(r.Key, r.Username)).ToList(),
        };
        var memberLevel = new TextBox { Width = 70, Margin = new Thickness(8, 0, 8, 0), ToolTip = $"A level from 1 to {MostLevel}" };
        var setLevel = new Button { Content = "Set Level" };
        setLevel.Click += async (_, _) =>
        {
            // Both a selected member and a whole-number level from 1 to MostLevel are needed.
            if (member.SelectedItem is not LevelMemberChoice who || !int.TryParse(memberLevel.Text.Trim(), out var level) || level < 1 || level > MostLevel)
            {
                Show($"Pick a member and a level from 1 to {MostLevel}.", true);
                return;
            }
            // The level is sent through the chat client, and the status line confirms once the
            // awaited call returns.
            await _chatClient.SetMemberLevelAsync(who.Key, level);
            Show($"{who.Name} is set to level {level}.", false);
        };
        var setRow = new StackPanel { Orientation = Orientation.Horizontal };
        setRow.Children.Add(member);
        setRow.Children.Add(memberLevel);
        setRow.Children.Add(setLevel);

        // The controls are added in page order: switch, name, titles, excluded roles, Save, then
        // the single-member setter and the status line.
        LevelsPageList.Children.Add(on);
        LevelsPageList.Children.Add(Label("WHAT A LEVEL IS CALLED"));
        LevelsPageList.Children.Add(name);
        LevelsPageList.Children.Add(Label("TITLES - FROM A LEVEL UP"));
        LevelsPageList.Children.Add(tiers);
        LevelsPageList.Children.Add(addTier);
        LevelsPageList.Children.Add(Label("ROLES WITHOUT LEVELS"));
        LevelsPageList.Children.Add(excluded);
        LevelsPageList.Children.Add(save);
        LevelsPageList.Children.Add(Label("SET A MEMBER'S LEVEL"));
        LevelsPageList.Children.Add(setRow);
        LevelsPageList.Children.Add(status);
    }

    // ===== MODULES =====

    static bool ModuleIncluded(string key) =>
        true;

    /// <summary>
    /// Any key not listed gets the fleet description.
    /// </summary>
    static string ModuleDescription(string key) => key switch
    {
        TreasuryModule => "The org's aUEC and who has donated.",
        EventsModule => "What's on and when, with thumbs up, maybe and thumbs down, and the crew list.",
        SpotlightModule => "A module of your own - name it TOP PILOT, say, and fill it in.",
        LeaderboardModule => "The members with the most points, and each member's own progress. Needs Levels turned on.",
        TradeHubModule => "Members' listings to buy and sell for aUEC, with trader reputation. Click it for the whole hub.",
        _ => "Every ship your members have entered in their Fleet View, added up.",
    };

    void BuildModulesPage()
    {
        // The page is rebuilt from scratch, with one card for each key in ServerModuleKeys.
        ModulesPageList.Children.Clear();

        foreach (var key in ServerModuleKeys)
        {
            var included = ModuleIncluded(key);
            // A module with no layout entry counts as shown.
            var shown = included && LayoutOf(key) is not { Hidden: true };

            // IsChecked is set in the initializer, before the handlers are attached below, so
            // building the page does not call SetModuleShown.
            var box = new System.Windows.Controls.CheckBox { IsChecked = shown, IsEnabled = included, VerticalAlignment = VerticalAlignment.Center };
            var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(4, 0, 0, 0) };
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = KindOf(key).Name + "  ·  " + ModuleTitle(key),
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
            });
            // The Leaderboard module needs Levels, so its description says when they're off.
            var description = ModuleDescription(key);
            // The note is added only to the Leaderboard's description and reflects whether Levels
            // are on when the page is built.
            if (key == LeaderboardModule && LevelsOn is null) description += " (Levels are off right now.)";
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = included ? description : "Not included in this server's plan.",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 148, 163)),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            box.Content = stack;

            // The key is copied into a local for the two handlers to capture.
            var moduleKey = key;
            box.Checked += (_, _) => SetModuleShown(moduleKey, true);
            box.Unchecked += (_, _) => SetModuleShown(moduleKey, false);

            ModulesPageList.Children.Add(new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 39, 51)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = box,
            });
        }
    }

    /// <summary>Shows or hides one of the server's own modules (the checkboxes on Servers → Modules).
    /// Hidden rather than removed, so what it set up comes back with it.</summary>
    void SetModuleShown(string key, bool on)
    {
        // Anyone other than the owner changes nothing here, even if the checkbox toggles.
        if (!IsServerOwner) return;
        var modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
        // The layout comes from the copied modules, or a new one when the key has no entry.
        var layout = modules.Layout.TryGetValue(key, out var existing) ? existing : new ModuleLayout();
        layout.Hidden = !on;
        // A layout whose IsStandard holds is removed from Layout rather than stored.
        if (layout.IsStandard) modules.Layout.Remove(key);
        else modules.Layout[key] = layout;
        _settings.ServerModules = modules;
        SaveSettings();
        // The change is applied locally before it is pushed to the server.
        ApplyServerModules();
        PushServerIdentityAsync();
    }
}
