/*
 * Builds and runs the fleet editor, where the user enters how many of each ship or vehicle they
 * own, and shows the organization's combined fleet plus an owner-only members overlay.
 * BuildFleetRows makes one row per catalog entry, then one per saved name the catalog lacks, and
 * records each row in _fleetRows and each maker heading in _fleetHeadings. Filtering, the running
 * total and saving all read those lists, so they act only while the editor is built; closing it
 * empties them. Org fleet and member replies are marshalled to the UI thread and dropped when
 * their connection generation is stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds from scratch, so the panel and both lists are cleared first; otherwise reopening
    /// would duplicate rows. A heading is added whenever the maker differs from the previous
    /// entry's, so grouping relies on catalog order keeping each maker's entries together.
    /// </summary>
    private void BuildFleetRows()
    {
        FleetEditorList.Children.Clear();
        _fleetRows.Clear();
        _fleetHeadings.Clear();
        // A null saved fleet counts as empty, so every box starts at "0".
        var mine = _myFleet ?? [];

        // Saved names are matched against the catalog without regard to case, so "hornet" does not
        // add a second row beside "Hornet".
        var known = new HashSet<string>(ShipCatalog.All.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        var vehicles = ShipCatalog.All.ToList();
        // Unknown names are sorted and appended after the catalog under one maker, "Other"; e.g.
        // saved "Zed" and "alpha" give rows alpha then Zed.
        vehicles.AddRange(mine.Keys.Where(n => !known.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => new ShipInfo { Name = n, Maker = "Other", Kind = "ship" }));

        // Brushes are created once per build and shared by every row.
        var nameBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xF0));
        var grayBrush = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3));
        var dimBrush = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3));
        var pillFill = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x3B));
        var haveBrush = new SolidColorBrush(Color.FromRgb(0x5C, 0xC6, 0xFF));
        var zeroBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0x5A, 0x73));
        var ownedCountBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xA6, 0x2B));
        string? lastMaker = null;
        foreach (var info in vehicles)
        {
            // Ordinal comparison, so makers differing only in case start separate headings.
            if (!string.Equals(info.Maker, lastMaker, StringComparison.Ordinal))
            {
                lastMaker = info.Maker;
                // Only the first heading gets no top gap; each later one gets 14 to separate the
                // groups.
                var heading = new TextBlock
                {
                    Text = lastMaker.ToUpperInvariant(), Foreground = grayBrush,
                    FontSize = 12, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, _fleetHeadings.Count == 0 ? 0 : 14, 0, 6),
                };
                FleetEditorList.Children.Add(heading);
                _fleetHeadings.Add((lastMaker, heading));
            }

            // Column 0 sizes to the count controls and column 1 takes the rest for the name pill.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The count box and its +/- - the count typed here IS how many you have of this ship.
            var box = new TextBox
            {
                MaxLength = 2, Width = 44, Height = 30, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 4, 0),
                FontSize = 14, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center,
                // Centred so the caret sits middle-height, not hard against the top edge.
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Text = mine.TryGetValue(info.Name, out var n) && n > 0
                    ? Math.Min(n, MostOfOneShip).ToString(CultureInfo.InvariantCulture)
                    : "0",
                ToolTip = "How many " + info.Name + " you have (0-99)"
            };
            // Rejects typed input containing any non-digit; pasting bypasses this event, hence the
            // paste handler below.
            box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
            DataObject.AddPastingHandler(box, (_, e) =>
            {
                // A paste goes through only if it is a string whose trimmed form is all digits.
                if (e.DataObject.GetData(typeof(string)) is not string p || !p.Trim().All(char.IsDigit))
                    e.CancelCommand();
            });
            // Selects the whole number as you click in, so typing replaces rather than appends.
            box.GotKeyboardFocus += (_, e) =>
            {
                // Keyboard-focus events are routed, so this ignores focus landing anywhere but the
                // box itself.
                if (e.NewFocus != box)
                {
                    return;
                }
                // Queued rather than called directly so it runs after the current input is
                // handled, which would otherwise place the caret and undo the selection.
                box.Dispatcher.BeginInvoke(new Action(box.SelectAll));
            };
            // Once the box has been left, its tooltip stays off until the rows are rebuilt.
            box.LostKeyboardFocus += (_, _) => box.ToolTip = null;
            // − / + step the amount in ones, clamped 0..MostOfOneShip. TextChanged keeps the tile colours in step.
            var minus = new RepeatButton
            {
                Style = (Style)FindResource("FleetMinusButton"), ToolTip = "Take away a " + info.Name
            };
            var plus = new RepeatButton
            {
                Style = (Style)FindResource("FleetPlusButton"), ToolTip = "Add a " + info.Name
            };
            // Reads through BoxCount, so empty or bad text counts as 0; "7" becomes "6" and "0"
            // stays "0". Setting Text fires TextChanged, which repaints and retotals.
            minus.Click += (_, _) => box.Text = Math.Max(BoxCount(box) - 1, 0).ToString(CultureInfo.InvariantCulture);
            // Stops at MostOfOneShip; "5" becomes "6".
            plus.Click += (_, _) => box.Text = Math.Min(BoxCount(box) + 1, MostOfOneShip).ToString(CultureInfo.InvariantCulture);
            var countRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Added in this order, so left to right it shows plus, box, minus.
            countRow.Children.Add(plus);
            countRow.Children.Add(box);
            countRow.Children.Add(minus);
            row.Children.Add(countRow);
            var pill = new Border
            {
                CornerRadius = new CornerRadius(6), Background = pillFill,
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var pillContent = new Grid();
            pillContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pillContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pillContent.Children.Add(new TextBlock
            {
                Text = info.Name, Foreground = nameBrush, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (info.IsGround)
            {
                // Kept dim in both states - it's a category label, not something you'd tally up.
                var ground = new TextBlock
                {
                    Text = "ground", Foreground = dimBrush, FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(ground, 1);
                pillContent.Children.Add(ground);
            }
            pill.Child = pillContent;
            // A click anywhere on the pill focuses the count box, whose focus handler then selects
            // its number; marking it handled stops the click going further.
            pill.MouseLeftButtonUp += (_, args) =>
            {
                box.Focus();
                args.Handled = true;
            };
            Grid.SetColumn(pill, 1);
            row.Children.Add(pill);

            // Captures this row's box and pill, so each row repaints only itself.
            void Paint()
            {
                var owned = BoxCount(box) > 0;
                box.Background = owned ? haveBrush : zeroBrush;
                // Dark text on the highlight fill for owned counts, white on the dim fill for
                // zero.
                box.Foreground = owned ? pillFill : Brushes.White;
                // An owned row gets its edge in the highlight colour; a 0 row keeps the
                // tile's own fill as its edge, so empty tiles show no outline.
                pill.BorderBrush = owned ? haveBrush : pillFill;
            }

            // Paints once so the starting colours match the saved count before any edit.
            Paint();
            // Every edit repaints the row and recomputes the total over all rows.
            box.TextChanged += (_, _) =>
            {
                Paint();
                RefreshFleetTotal();
            };
            FleetEditorList.Children.Add(row);
            // The row's info, grid and box are kept together for filtering, totals and saving.
            _fleetRows.Add((info, row, box));
        }

        // Applies the current search and dropdown to the fresh rows.
        ApplyFleetFilter();
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only (no sign or inner spaces); outer spaces are
    /// trimmed first. Unparsable or empty text gives 0, and results clamp to 0..MostOfOneShip, so "
    /// 12 " gives 12 and "" gives 0.
    /// </summary>
    private static int BoxCount(TextBox box)
        => int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, 0, MostOfOneShip) : 0;

    private void RefreshFleetTotal()
    {
        // Sums every row's count, and counts the rows above zero as kinds: boxes of 3 and 1 give
        // "4 ships & vehicles · 2 kinds".
        var ships = _fleetRows.Sum(r => BoxCount(r.Box));
        var kinds = _fleetRows.Count(r => BoxCount(r.Box) > 0);
        FleetEditorTotal.Text = ships == 0
            ? "Nothing entered yet"
            : ships.ToString("N0", CultureInfo.InvariantCulture) + (ships == 1 ? " ship or vehicle" : " ships & vehicles")
              + " · " + kinds + " kinds";
    }

    private void FleetFilter_Changed(object sender, RoutedEventArgs e)
    {
        // This can run while the window is still loading, before the filter controls exist.
        if (FleetSearchHint == null || FleetSearchBox == null)
        {
            return;
        }
        // The hint shows only while the search box is empty.
        FleetSearchHint.Visibility = FleetSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFleetFilter();
    }

    /// <summary>
    /// Hides whatever doesn't match the two filter boxes - the search against each row's name
    /// AND maker (case-insensitive, whitespace-separated words that must all match) and the
    /// dropdown's pick, everything / ships only / ground vehicles only / vehicles you
    /// actually have some of.
    /// </summary>
    private void ApplyFleetFilter()
    {
        // Nothing to filter until rows exist.
        if (_fleetRows.Count == 0)
        {
            return;
        }
        // Splits on spaces, dropping empty pieces, so runs of spaces are harmless; an empty search
        // gives no words, and then every row passes the word test.
        var words = FleetSearchBox.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Index 1 keeps non-ground rows, 2 ground rows and 3 rows with a count above zero; any
        // other index, including no selection, keeps all.
        var filter = FleetFilterCombo.SelectedIndex;
        var shown = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in _fleetRows)
        {
            bool matches;
            {
                // Searches name and maker together, so "anvil hor" matches a "Hornet" row whose
                // maker is "Anvil".
                var text = row.Info.Name + " " + row.Info.Maker;
                matches = words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
                matches = matches && filter switch
                {
                    1 => !row.Info.IsGround,
                    2 => row.Info.IsGround,
                    3 => BoxCount(row.Box) > 0,
                    _ => true
                };
            }
            row.Row.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
            if (matches)
            {
                // Records makers with a visible row so a heading shows only when its group has
                // something to show.
                shown.Add(row.Info.Maker);
            }
        }
        foreach (var heading in _fleetHeadings)
        {
            heading.Heading.Visibility = shown.Contains(heading.Maker) ? Visibility.Visible : Visibility.Collapsed;
        }
        if (shown.Count == 0)
        {
            // The "haven't entered" message is used only for the have-some filter with no search
            // words; any other empty result says nothing matches.
            ShowFleetStatus(filter == 3 && words.Length == 0 ? "You haven't entered any ships yet." : "Nothing matches that.");
        }
        else if (FleetEditorScroll.Visibility == Visibility.Visible)
        {
            FleetEditorStatus.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Dropping the rows discards unsaved edits; the next open rebuilds from _myFleet.
    /// </summary>
    private void CloseFleetEditor_Click(object sender, RoutedEventArgs e)
    {
        FleetEditorOverlay.Visibility = Visibility.Collapsed;
        FleetEditorList.Children.Clear();
        _fleetRows.Clear();
        _fleetHeadings.Clear();
    }

    /// <summary>
    /// Only counts above zero are sent, so a ship set back to 0 is left out of the saved fleet. The
    /// button is disabled while the request runs so it cannot be sent twice.
    /// </summary>
    private async void SaveFleet_Click(object sender, RoutedEventArgs e)
    {
        var fleet = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _fleetRows)
        {
            var count = BoxCount(row.Box);
            if (count > 0)
            {
                fleet[row.Info.Name] = count;
            }
        }
        SaveFleetButton.IsEnabled = false;
        FleetEditorError.Visibility = Visibility.Collapsed;
        try
        {
            // A refusal is turned into an exception so it shares the one error path below.
            var (ok, reason, _) = await _account.AskAsync(c => c.SetFleetAsync(fleet));
            if (!ok)
                throw new InvalidOperationException(reason);
        }
        catch (Exception ex)
        {
            // A refusal with a reason shows that reason; any other failure, or an empty reason,
            // shows the generic connection message. The editor stays open with its edits.
            FleetEditorError.Text = ex is InvalidOperationException && ex.Message.Length > 0 ? ex.Message
                : "Couldn't save your fleet just now - check your connection and try again.";
            FleetEditorError.Visibility = Visibility.Visible;
            SaveFleetButton.IsEnabled = true;
            return;
        }
        // The server has it - the copy the editor was opened from up to date too (so opening
        // it again this visit reads back what was just saved, not what was last fetched).
        _myFleet = fleet;
        RefreshFleetViewSummary();
        SaveFleetButton.IsEnabled = true;
        // Closing clears the rows, so it comes after the counts were read.
        CloseFleetEditor_Click(sender, e);
    }

    /// <summary>
    /// The reply is handed to the UI thread through the dispatcher before any controls are touched.
    /// </summary>
    private void OnOrgFleetReceived(OrgFleetPayload payload, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A payload tagged with an older connection generation is ignored.
            if (generation != _chatClient.CurrentGeneration)
            {
                return;
            }
            // Drops blank names and counts of zero or less, then sorts most first and ties by name
            // ignoring case: (A,2),(b,5),(C,2) becomes b 5, A 2, C 2.
            _serverFleet = (payload.Ships ?? [])
                .Where(s => s.Count > 0 && !string.IsNullOrWhiteSpace(s.Name))
                .Select(s => new FleetCount(s.Name, s.Count))
                .OrderByDescending(f => f.Count).ThenBy(f => f.Ship, StringComparer.OrdinalIgnoreCase).ToList();
            LayoutServerFleet();
            // With no contributors the note asks members to add theirs; otherwise it reads e.g. "3
            // of 8 members have entered their fleet".
            ServerFleetNote.Text = payload.Contributors == 0
                ? "No ships yet - members add theirs by clicking Fleet View on My Home."
                : payload.Contributors + " of " + payload.Members + " "
                  + (payload.Members == 1 ? "member has" : "members have")
                  + " entered their fleet · add yours from Fleet View on My Home.";
            if (_serverFleet.Count == 0)
            {
                ServerFleetColumns.Children.Clear();
            }
        });
    }

    // The count pills above the fleet box - how many ships and how many ground vehicles the
    // organization has across its entire fleet. Anything not known as a ground vehicle
    // counts as a ship.
    private void RefreshServerFleetCounts()
    {
        // Ground status comes only from the catalog, matched ignoring case.
        var ground = new HashSet<string>(
            ShipCatalog.All.Where(s => s.IsGround).Select(s => s.Name),
            StringComparer.OrdinalIgnoreCase);
        var groundTotal = _serverFleet!.Where(f => ground.Contains(f.Ship)).Sum(f => f.Count);
        // Ships are the whole total minus ground: a total of 10 with 3 ground gives 7 ships.
        var shipTotal = _serverFleet!.Sum(f => f.Count) - groundTotal;
        ServerFleetShipCount.Text = shipTotal.ToString("N0", CultureInfo.InvariantCulture);
        ServerFleetGroundCount.Text = groundTotal.ToString("N0", CultureInfo.InvariantCulture);
    }

    // The org's ships and vehicles in columns, the most first, and the count pills above them.
    private void LayoutServerFleet()
    {
        // The counts are refreshed before the list is redrawn; both read _serverFleet, which must
        // be set first.
        RefreshServerFleetCounts();
        ServerFleetColumns.Children.Clear();
        // Each FleetCount unpacks to ship and count, shown as e.g. "4 × Hornet", most first as
        // sorted.
        foreach (var (ship, count) in _serverFleet)
        {
            ServerFleetColumns.Children.Add(new TextBlock
            {
                Text = count.ToString(CultureInfo.InvariantCulture) + " × " + ship,
                FontSize = 13, Margin = new Thickness(0, 2, 0, 2),
            });
        }
    }

    // The fleet tile is titled after the org.
    private void RefreshServerFleetTile(string serverName)
        => EmojiText.SetLabel(ServerFleetTitle, serverName + " Fleet");

    private void ResetOrgFleet()
    {
        // Same ordering as received fleets, most first, though ties here use the default string
        // comparer.
        _serverFleet = ExampleOrgFleet.OrderByDescending(f => f.Count).ThenBy(f => f.Ship).ToList();
        LayoutServerFleet();
        ServerFleetNote.Text = "Example ships - members' real fleets will show here once fleets can be added.";
    }

    private void ServerFleetToggle_Click(object sender, RoutedEventArgs e)
    {
        // One flag drives the list, the note, the label, the tooltip and the arrow together.
        _serverFleetOpen = !_serverFleetOpen;
        var visibility = _serverFleetOpen ? Visibility.Visible : Visibility.Collapsed;
        ServerFleetColumns.Visibility = visibility;
        ServerFleetNote.Visibility = visibility;
        ServerFleetToggleText.Text = _serverFleetOpen ? "Hide fleet" : "Show fleet";
        ServerFleetToggle.ToolTip = _serverFleetOpen ? "Fold the list away again" : "Show every ship and vehicle in the fleet";
        // When folded, the negative top margin pulls the toggle up.
        ServerFleetToggle.Margin = _serverFleetOpen ? new Thickness(0, 8, 0, 0) : new Thickness(0, -6, 0, 0);
        // The arrow is turned only if its RenderTransform is a RotateTransform.
        if (ServerFleetToggleArrow.RenderTransform is RotateTransform turn)
            turn.Angle = _serverFleetOpen ? 180 : 0;
    }

    // The fleet members button is the server owner's tool, and only shows on the central server.
    private void RefreshFleetMembersButton()
        => FleetMembersButton.Visibility = IsServerOwner && _currentIsCentral
            ? Visibility.Visible : Visibility.Collapsed;

    private void FleetMembers_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the owner check the button's visibility already makes.
        if (!IsServerOwner)
        {
            return;
        }
        // Clearing the old list makes a slow reply show "Loading..." rather than stale members.
        _fleetMembers = null;
        FleetMembersSearch.Text = "";
        FleetMembersSummary.Text = "Loading...";
        FleetMembersPanel.Children.Clear();
        FleetMembersOverlay.Visibility = Visibility.Visible;
        // Not awaited; the reply arrives through OnOrgFleetMembersReceived.
        _chatClient.RequestOrgFleetMembersAsync();
    }

    private void OnOrgFleetMembersReceived(OrgFleetMembersPayload payload, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Dropped if the connection has changed or the overlay was closed before the reply
            // came.
            if (generation != _chatClient.CurrentGeneration || FleetMembersOverlay.Visibility != Visibility.Visible)
            {
                return;
            }
            _fleetMembers = payload;
            FillFleetMembers();
        });
    }

    /// <summary>
    /// Redraws the members list on every change to the search text.
    /// </summary>
    private void FleetMembersSearch_TextChanged(object sender, TextChangedEventArgs e) => FillFleetMembers();
}
