using System.Collections.Concurrent;
using System.Globalization;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using Mivovo.Models;
using Mivovo.Services;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
using WinThickness = System.Windows.Thickness;

namespace Mivovo;

public partial class MainWindow
{
    // Wraps a donation row in a rounded box; the box takes over the row's own margin.
    private static Border DonationBar(FrameworkElement row)
    {
        // The row's margin is moved onto the box and the row's own is zeroed, so the row's 6px
        // bottom gap sits outside the box instead of also padding it on the inside.
        var margin = row.Margin;
        row.Margin = new WinThickness(0);

        return new Border
        {
            Child = row,
            Background = new SolidColorBrush(MediaColor.FromRgb(38, 51, 74)),
            BorderBrush = new SolidColorBrush(MediaColor.FromRgb(58, 76, 106)),
            BorderThickness = new WinThickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new WinThickness(7, 0, 7, 0),
            Margin = margin
        };
    }

    // Donations ▸ opens a popup on top of Org Home listing every donation, newest first.
    private void TreasuryList_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ShowDonationsList();
    }

    private void ShowDonationsList()
    {
        // No server modules or no donation list both count as an empty list, so the popup still
        // opens and shows its note.
        var donations = _settings.ServerModules?.Donations ?? [];

        DonationsListTitle.Text = ModuleTitle(MainWindow.TreasuryModule);
        DonationsListRows.Children.Clear();

        var name = new SolidColorBrush(MediaColor.FromRgb(232, 234, 240));
        var amount = new SolidColorBrush(MediaColor.FromRgb(255, 166, 43));
        var faint = new SolidColorBrush(MediaColor.FromRgb(106, 115, 137));

        // The loop below adds nothing for an empty list, so this note is the popup's only row.
        if (donations.Count == 0)
        {
            DonationsListRows.Children.Add(new TextBlock
            {
                Text = "No donations yet.",
                FontSize = 14,
                Foreground = faint
            });
        }

        // Numbers count down from the total, so the oldest stored donation is always 1. With 3
        // stored, the rows read 3., 2., 1. from the top.
        var number = donations.Count;
        // AsEnumerable makes this LINQ's Reverse, which yields a reversed sequence and leaves the
        // stored list in its oldest-first order.
        foreach (var donation in donations.AsEnumerable().Reverse())
        {
            // Columns: a fixed 34px for the number, the name takes what's left, and the amount
            // sizes to its text.
            var row = new Grid { Margin = new WinThickness(0, 0, 0, 6), MinHeight = 28 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = $"{number--}.",
                FontSize = 13,
                Foreground = faint,
                VerticalAlignment = VerticalAlignment.Center
            });

            var who = new TextBlock
            {
                FontSize = 14,
                Foreground = name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new WinThickness(0, 0, 12, 0)
            };
            EmojiText.SetLabel(who, donation.Name);
            Grid.SetColumn(who, 1);
            row.Children.Add(who);

            var total = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = amount };
            // Invariant "N0" always groups with commas and drops decimals, so 1250000 shows as
            // "1,250,000" on any machine, and ParseAuec reads that text back.
            total.Inlines.Add(new Run(donation.Amount.ToString("N0", CultureInfo.InvariantCulture)));
            total.Inlines.Add(new Run(" aUEC") { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(MediaColor.FromRgb(92, 198, 255)) });
            Grid.SetColumn(total, 2);
            total.VerticalAlignment = VerticalAlignment.Center;
            who.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(total);

            // Boxed the same as a module on Org Home, so the popup reads as one of them.
            DonationsListRows.Children.Add(DonationBar(row));
        }

        // Shown even when there are no donations, so the "No donations yet." note is visible.
        DonationsListOverlay.Visibility = Visibility.Visible;
    }

    private void CloseDonationsList_Click(object sender, RoutedEventArgs e) =>
        DonationsListOverlay.Visibility = Visibility.Collapsed;

    // The dim behind the list: clicking it off dismisses, like the other popups.
    private void DonationsListOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the dim itself closes the popup. Clicks on the list inside bubble up
        // here with another OriginalSource and are ignored.
        if (ReferenceEquals(e.OriginalSource, DonationsListOverlay))
            DonationsListOverlay.Visibility = Visibility.Collapsed;
    }

    // Left click opens the editor for the owner. (A drag moves the tile; a plain click is what this
    // handler is for.)
    private void TreasuryTile_Click(object sender, RoutedEventArgs e)
    {
        if (IsServerOwner && !_moduleDragged)
            OpenModuleEditor(MainWindow.TreasuryModule);
    }

    // Right click opens the editor too, for the owner only.
    private void TreasuryTile_RightClick(object sender, MouseButtonEventArgs e)
    {
        // For anyone else the right click is left unhandled and carries on as usual.
        if (!IsServerOwner) return;
        e.Handled = true;
        OpenModuleEditor(MainWindow.TreasuryModule);
    }

    // A pot of aUEC given as a readable amount: plain numbers, shorthand (0.5m, 500k) or commas
    // (500,000) - in, always whole aUEC out. Null when it's not one.
    private static long? ParseAuec(string text)
    {
        // Lowercasing lets "500K" and "aUEC" through. Commas, spaces and underscores are dropped,
        // so " 1,250,000 aUEC " becomes "1250000" and "500 k" becomes "500k".
        var cleaned = text.Trim().ToLowerInvariant()
            .Replace("auec", "").Replace(",", "").Replace(" ", "").Replace("_", "");
        // Input that was only blanks or the unit name ends up empty here.
        if (cleaned.Length == 0) return null;

        var multiplier = 1m;
        // Only one trailing letter is taken as a multiplier. "0.5m" becomes 0.5 × 1,000,000 =
        // 500,000.
        switch (cleaned[^1])
        {
            case 'k': multiplier = 1_000m; cleaned = cleaned[..^1]; break;
            case 'm': multiplier = 1_000_000m; cleaned = cleaned[..^1]; break;
            case 'b': multiplier = 1_000_000_000m; cleaned = cleaned[..^1]; break;
        }

        // Only a decimal point is allowed: no sign, no exponent. With the invariant culture "." is
        // the decimal point, so "1,5m" loses its comma above and reads as 15,000,000. A bare "k"
        // leaves nothing to parse and gives null.
        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)) return null;
        // decimal.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4, so "0.0025k" gives
        // 2.
        var value = decimal.Round(number * multiplier);
        // The range 0..MostTreasury is checked before the cast to long.
        return value is < 0 or > MostTreasury ? null : (long)value;
    }

    private void TreasuryDefaultIcon_Click(object sender, RoutedEventArgs e)
    {
        if (!IsServerOwner) return;
        // With no path set, RefreshTreasuryTile falls back to the module's built-in icon.
        _settings.TreasuryIconImagePath = null;   // back to the built-in ball
        SaveSettings();
        RefreshTreasuryTile();
        PushServerIdentityAsync();
    }

    // The treasury tile: its title, its icon (an uploaded one over the built-in) and the org's funds.
    private void RefreshTreasuryTile()
    {
        EmojiText.SetLabel(TreasuryTitle, ModuleTitle(MainWindow.TreasuryModule));
        var path = _settings.TreasuryIconImagePath;
        // A saved path that fails to load also falls back to the built-in icon. The setting itself
        // is left as it is.
        TreasuryIconImage.Source = path != null && TryLoadImage(path, out var icon) ? icon : ModuleIconSource(MainWindow.TreasuryModule);
        // No amount set shows "—". Zero is a set amount and shows "0 aUEC".
        TreasuryAmountText.Text = _settings.TreasuryAmount is { } pot ? pot.ToString("N0", CultureInfo.InvariantCulture) + " aUEC" : "—";
    }

    private void OpenModuleEditor(string moduleKey)
    {
        var kind = MainWindow.KindOf(moduleKey);
        // Org Home modules open only for the owner. My Home modules open for anyone.
        if (kind.OnServer && !IsServerOwner) return;

        // Save reads this key, and closing clears it.
        _moduleBeingEdited = moduleKey;
        ModuleEditorHeading.Text = "MIVOVO Module - " + kind.Name;
        ModuleEditorSubtitle.Text = kind.OnServer
            ? "What you save here is what every member sees on Org Home."
            : "My Home is yours alone - only you see these.";

        // An empty box stands for the standard title.
        ModuleEditorTitleBox.Text = LayoutOf(moduleKey)?.Title?.Trim() ?? "";
        ModuleEditorTitleHint.Text = "Leave it empty for the standard title: " + DefaultModuleTitle(moduleKey);

        var sizes = kind.Sizes.Select(s => new SizeChoice(s, SizeLabel(s))).ToList();
        ModuleEditorSizeCombo.DisplayMemberPath = nameof(SizeChoice.Label);
        ModuleEditorSizeCombo.ItemsSource = sizes;
        var current = ModuleSizeOf(moduleKey);
        // If the stored size isn't one this kind offers, the first size is picked. kind.Sizes
        // needs at least one entry for sizes[0].
        ModuleEditorSizeCombo.SelectedItem = sizes.FirstOrDefault(c => c.Size == current) ?? sizes[0];
        // A module that can only be one size has nothing to pick - leave the row out.
        ModuleEditorSizeSection.Visibility = sizes.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // The org-funds row appears only for the treasury; the donation list under it likewise.
        ModuleEditorTreasurySection.Visibility = moduleKey == MainWindow.TreasuryModule ? Visibility.Visible : Visibility.Collapsed;
        ModuleEditorPictureSection.Visibility = moduleKey is MainWindow.FleetViewModule or MainWindow.DailyDriverModule ? Visibility.Visible : Visibility.Collapsed;
        ModuleEditorEventsSection.Visibility = moduleKey == MainWindow.EventsModule ? Visibility.Visible : Visibility.Collapsed;
        ModuleEditorSpotlightSection.Visibility = moduleKey == MainWindow.SpotlightModule ? Visibility.Visible : Visibility.Collapsed;

        // Where the module is (Org Home members only - My Home is decoration) and whether it shows.
        ModuleEditorPlacementSection.Visibility = kind.OnServer ? Visibility.Visible : Visibility.Collapsed;
        // A layout with Hidden unset or false counts as shown.
        ModuleEditorShowCheck.IsChecked = LayoutOf(moduleKey)?.Hidden != true;

        // The icon picker for the modules that show an icon.
        var hasIcon = moduleKey is MainWindow.TreasuryModule or MainWindow.EventsModule or MainWindow.SpotlightModule or MainWindow.LeaderboardModule;
        ModuleEditorIconSection.Visibility = hasIcon ? Visibility.Visible : Visibility.Collapsed;
        if (hasIcon) BuildModuleIconPicker(moduleKey);

        if (moduleKey == MainWindow.EventsModule) FillEventsEditor();
        if (moduleKey == MainWindow.SpotlightModule) FillSpotlightEditor();

        if (moduleKey == MainWindow.TreasuryModule)
        {
            // An empty box means no amount is stored yet.
            ModuleEditorAmountBox.Text = _settings.TreasuryAmount is { } pot ? pot.ToString("N0", CultureInfo.InvariantCulture) : "";
            // The panel and _donationRows are cleared together and rebuilt from settings. Rows
            // edited in an earlier session that was closed without saving are gone.
            ModuleEditorDonationRows.Children.Clear();
            _donationRows.Clear();
            // Shown newest first - the same order the popup lists them in.
            foreach (var donation in (_settings.ServerModules?.Donations ?? []).AsEnumerable().Reverse())
                AddDonationRow(donation.Name, donation.Amount.ToString("N0", CultureInfo.InvariantCulture));
            // Always leave a blank line at the top ready for the next donation.
            NewDonationNameBox.Text = "";
            NewDonationAmountBox.Text = "";
            RefreshNoDonationsNote();
            RefreshTreasuryTile();   // show what the editor holds now
        }

        if (moduleKey == MainWindow.FleetViewModule)
            RefreshFleetTile();      // the screenshot on its tile right now
        if (moduleKey == MainWindow.DailyDriverModule)
            ModuleEditorRemovePictureButton.IsEnabled = _settings.DailyDriverImagePath != null;   // nothing to remove otherwise

        // Hides any error left over from the last time the editor was open.
        ModuleEditorError.Visibility = Visibility.Collapsed;
        ModuleEditorOverlay.Visibility = Visibility.Visible;
        ModuleEditorTitleBox.Focus();
        ModuleEditorTitleBox.SelectAll();
    }

    // One editable donation line - who gave it and how much aUEC; the ✕ takes just that line off
    // (it doesn't reach the server until the editor is saved).
    private void AddDonationRow(string name, string amount, bool atTop = false)
    {
        // The amount stays as text here and is only parsed on Save.
        var row = new Grid { Margin = new WinThickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // In WPF, MaxLength limits typing only. A longer name passed in through Text is shown as
        // it is.
        var nameBox = new TextBox { Text = name, MaxLength = 40, ToolTip = "Who gave it" };
        var amountBox = new TextBox { Text = amount, Margin = new WinThickness(8, 0, 0, 0), ToolTip = "How much aUEC" };
        var remove = new Button { Content = "✕", Margin = new WinThickness(8, 0, 0, 0), ToolTip = "Take this donation off the list" };
        Grid.SetColumn(amountBox, 1);
        Grid.SetColumn(remove, 2);

        row.Children.Add(nameBox);
        row.Children.Add(amountBox);
        row.Children.Add(remove);

        // A new donation goes in at the top; the ones already on the list stay where they are.
        var entry = (row, nameBox, amountBox);
        // The tuple compares its parts by reference, so this removes exactly this row's entry and
        // none other.
        remove.Click += (_, _) =>
        {
            ModuleEditorDonationRows.Children.Remove(row);
            _donationRows.Remove(entry);
            RefreshNoDonationsNote();
        };

        // Both collections insert at the same place, so _donationRows stays in the same order as
        // the rows on screen.
        if (atTop)
        {
            ModuleEditorDonationRows.Children.Insert(0, row);
            _donationRows.Insert(0, entry);
        }
        else
        {
            ModuleEditorDonationRows.Children.Add(row);
            _donationRows.Add(entry);
        }
    }

    // The note saying there's nothing to show - visible only while the list is empty, so it never
    // sits above a list that has donations.
    private void RefreshNoDonationsNote() =>
        ModuleEditorNoDonations.Visibility = _donationRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void AddDonation_Click(object sender, RoutedEventArgs e) => AddNewDonation();

    // Enter / Return works like the Add button, so adding a string of donations never needs the mouse.
    private void NewDonationBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter acts here, and it goes no further once handled.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter in the name box with no amount yet moves to the amount box instead of raising the
        // "not an amount" error.
        if (ReferenceEquals(sender, NewDonationNameBox) && NewDonationAmountBox.Text.Trim().Length == 0)
            NewDonationAmountBox.Focus();
        else
            AddNewDonation();
    }

    // The donation in the two boxes onto the top of the list, and the boxes cleared ready for
    // the next one. Used by the Add button and by just pressing Save with it still filled in.
    private void AddNewDonation()
    {
        var name = NewDonationNameBox.Text.Trim();
        var amount = ParseAuec(NewDonationAmountBox.Text);
        // The name is checked first, so with both boxes empty the name message is the one shown.
        if (name.Length == 0 || amount == null)
        {
            ShowModuleEditorError(name.Length == 0
                ? "Type who gave the donation first."
                : "That doesn't look like an amount of aUEC. Try 500000, 500,000, 0.5m or 500k.");
            return;
        }

        // The limit counts every row in the editor, including ones loaded from settings.
        if (_donationRows.Count >= MostDonations)
        {
            ShowModuleEditorError($"The list holds up to {MostDonations} donations.");
            return;
        }

        // Stored as formatted text, so "0.5m" shows as "500,000". Save parses it again from that
        // text.
        AddDonationRow(name, amount.Value.ToString("N0", CultureInfo.InvariantCulture), atTop: true);
        NewDonationNameBox.Text = "";
        NewDonationAmountBox.Text = "";
        // Save relies on this: a visible error after AddNewDonation means the donation was
        // refused.
        ModuleEditorError.Visibility = Visibility.Collapsed;
        RefreshNoDonationsNote();   // this donation makes the list non-empty
        NewDonationNameBox.Focus();
    }

    private void ShowModuleEditorError(string text)
    {
        ModuleEditorError.Text = text;
        ModuleEditorError.Visibility = Visibility.Visible;
    }

    private void CloseModuleEditor_Click(object sender, RoutedEventArgs e)
    {
        ModuleEditorOverlay.Visibility = Visibility.Collapsed;
        // Nothing is stored. The next open rebuilds the editor from settings.
        _moduleBeingEdited = null;
    }

    private void SaveModuleEditor_Click(object sender, RoutedEventArgs e)
    {
        // With no module being edited, Save does nothing.
        if (_moduleBeingEdited is not { } key) return;
        var kind = MainWindow.KindOf(key);

        // The title you type wins, unless it's left empty or matches the standard one - either way
        // the standard title is used.
        var title = ModuleEditorTitleBox.Text.Trim();
        // The comparison is ordinal, so a title that differs from the standard one only in case is
        // kept as a custom title.
        if (title.Length == 0 || string.Equals(title, DefaultModuleTitle(key), StringComparison.Ordinal))
            title = "";

        // If nothing is selected, the kind's default size is used.
        var size = (ModuleEditorSizeCombo.SelectedItem as SizeChoice)?.Size ?? kind.DefaultSize;
        var layout = (LayoutOf(key)?.Copy()) ?? new ModuleLayout();
        layout.Title = title.Length == 0 ? null : title;
        // Standard values are stored as null. A title and size both left standard leave nothing
        // custom in the layout.
        layout.Size = size == kind.DefaultSize ? null : size.ToString();
        // Shown/hidden applies only to Org Home modules.
        if (kind.OnServer)
            layout.Hidden = !(ModuleEditorShowCheck.IsChecked ?? false);

        // One My Home per member, so that edits straight away - no server, no permission needed.
        if (!kind.OnServer)
        {
            _settings.HomeModules ??= new();
            // A layout with nothing custom removes the entry instead of storing one.
            if (layout.IsStandard) _settings.HomeModules.Remove(key);
            else _settings.HomeModules[key] = layout;
            SaveSettings();
            ApplyHomeModules();

            ModuleEditorOverlay.Visibility = Visibility.Collapsed;
            _moduleBeingEdited = null;
            return;
        }

        // Checked again at save time, since ownership or the connection may have changed since the
        // editor opened.
        if (!IsServerOwner)
        {
            ShowModuleEditorError("Only the server's Owner can set up its modules - and you need to be connected to it.");
            return;
        }

        var edited = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
        // _settings.ServerModules and TreasuryAmount are only assigned at the end, so each early
        // return below leaves them as they were.
        var amount = _settings.TreasuryAmount;

        if (key == MainWindow.TreasuryModule)
        {
            // An empty box keeps the stored amount. It never clears it.
            if (ModuleEditorAmountBox.Text.Trim().Length > 0)
            {
                amount = ParseAuec(ModuleEditorAmountBox.Text);
                if (amount == null)
                {
                    ShowModuleEditorError("The org funds don't look like an amount of aUEC. Try 1250000, 1,250,000, 1.25m or 250k.");
                    return;
                }
            }
            // A donation typed in but never added is added - so it isn't silently left out.
            if (NewDonationNameBox.Text.Trim().Length > 0 || NewDonationAmountBox.Text.Trim().Length > 0)
            {
                AddNewDonation();
                // AddNewDonation already said why it couldn't be added - stop here so that message isn't wiped.
                if (ModuleEditorError.Visibility == Visibility.Visible) return;
            }

            // Rows are read in screen order, newest first.
            var donations = new List<TreasuryDonation>();
            foreach (var (_, nameBox, amountBox) in _donationRows)
            {
                var who = nameBox.Text.Trim();
                var line = amountBox.Text.Trim();
                if (who.Length == 0 && line.Length == 0) continue;   // an untouched blank row

                // ParseAuec trims for itself, so the raw text is passed.
                var lineAmount = ParseAuec(amountBox.Text);
                if (who.Length == 0 || lineAmount == null)
                {
                    ShowModuleEditorError(who.Length == 0
                        ? "One of the donations has no name."
                        : $"{who}'s donation doesn't look like an amount of aUEC.");
                    (who.Length == 0 ? (Control)nameBox : amountBox).Focus();
                    // The first bad row stops the save, and its box gets focus.
                    return;
                }

                // Every kept row has a name and an amount in range.
                donations.Add(new TreasuryDonation { Name = who, Amount = lineAmount.Value });
            }

            // Shown newest first, so the order is swapped back before it's stored.
            donations.Reverse();
            edited.Donations = donations;
        }

        // The events editor can refuse its input. The spotlight editor is always taken as it is.
        if (key == MainWindow.EventsModule && !ReadEventsEditor(edited)) return;
        if (key == MainWindow.SpotlightModule) ReadSpotlightEditor(edited);

        if (layout.IsStandard)
            edited.Layout.Remove(key);
        else
            edited.Layout[key] = layout;

        // Settings are replaced, then saved, then applied to the screen, then sent to the server.
        _settings.ServerModules = edited;
        // Null when the box was empty and no amount was stored before.
        _settings.TreasuryAmount = amount;
        SaveSettings();
        ApplyServerModules();
        PushServerIdentityAsync();

        ModuleEditorOverlay.Visibility = Visibility.Collapsed;
        _moduleBeingEdited = null;
    }

    // My Home's account side: the greeting, your trades and the sponsor tile.
    private void InitializeUserHome()
    {
        UserHomeGreeting.Text = "Welcome, " + _settings.Username;
        InitializeMyTrades();
        InitializeAds();
    }

    // Whenever My Home comes into view the trades list is refreshed, and a 5-minute timer keeps it
    // fresh while it stays up.
    private void InitializeMyTrades()
    {
        MyTradesList.ItemsSource = _myTrades;
        // This fires on every show and hide. The timer is made on first show and reused after
        // that.
        UserHomeView.IsVisibleChanged += (_, _) =>
        {
            if (UserHomeView.IsVisible)
            {
                // Errors are handled inside RefreshMyTradesAsync, so the task is not awaited.
                _ = RefreshMyTradesAsync();
                (_myTradesTimer ??= NewMyTradesTimer()).Start();
            }
            else _myTradesTimer?.Stop();
        };
    }

    private DispatcherTimer NewMyTradesTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        t.Tick += (_, _) => _ = RefreshMyTradesAsync();
        return t;
    }

    private async Task RefreshMyTradesAsync()
    {
        // A tick while a fetch is still running is dropped. With no user id there is nothing to
        // ask for.
        if (_myTradesLoading || string.IsNullOrEmpty(_userId)) return;
        _myTradesLoading = true;
        try
        {
            var r = await _account.AskAsync(c => c.GetMyTradesAsync(_userId!));
            // A failed fetch leaves the old list on screen.
            if (!r.Success) return;
            _myTrades.Clear();
            foreach (var t in r.Items) _myTrades.Add(t);
            // The section hides whenever the list comes back empty.
            MyTradesSection.Visibility = _myTrades.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            MyTradesStatus.Text = "";   // clear any old "updating / couldn't" left on it
        }
        catch { }
        finally { _myTradesLoading = false; }
    }

    // After a jump from a trade notification: open that listing once the destination server gives it.
    // Gives up once the request has expired.
    private void OpenListingOnArrival()
    {
        // Nothing is pending unless the tuple is set.
        if (_openListingOnArrival is not (var host, var port, var listingId, var expiry)) return;
        // The expiry is compared with UtcNow, so it must be a UTC time.
        if (DateTime.UtcNow > expiry) { _openListingOnArrival = null; return; }
        // On another server the request stays pending. This only acts once the matching host and
        // port are current.
        if (!string.Equals(host, _currentHost, StringComparison.OrdinalIgnoreCase) || port != _currentPort) return;
        // The request stays pending until the trade feed holds that listing.
        if (_trades == null || !_trades.Listings.Any(l => l.Id == listingId)) return;   // not until the feed lands
        // Cleared before opening, so the listing opens only once.
        _openListingOnArrival = null;
        // Queued at Background priority, so it runs after the dispatcher's pending input and
        // render work.
        Dispatcher.InvokeAsync(() => OpenTradeHub(listingId), DispatcherPriority.Background);
    }

    // Shows a status line on My Home for six seconds, unless something else has replaced it meanwhile.
    private void ShowMyTradesStatus(string text)
    {
        MyTradesStatus.Text = text;
        // Each call gets its own one-shot timer.
        var clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Clears only its own text, so an older timer never wipes a newer message. The same text
        // shown twice within six seconds is cleared by the first timer.
        clear.Tick += (_, _) => { clear.Stop(); if (MyTradesStatus.Text == text) MyTradesStatus.Text = ""; };
        clear.Start();
    }

    private void OnNewMicrophoneFound(string name)
    {
        // Raised off the UI thread - hop onto it before touching settings or controls.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The microphone already in use is never offered.
            if (string.Equals(_settings.AudioInputDeviceName, name, StringComparison.Ordinal)) return;
            // A microphone dismissed from the banner is not offered again.
            if (_micsNotWanted.Contains(name)) return;

            _offeredMic = name;
            NewMicText.Text = name;
            NewMicText.ToolTip = name;
            NewMicBanner.Visibility = Visibility.Visible;
            // The previous banner's timer is stopped so it can't hide this new offer early.
            _newMicTimer?.Stop();
            // An offer nobody answers hides itself after a minute.
            _newMicTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _newMicTimer.Tick += (_, _) => HideNewMicBanner();
            _newMicTimer.Start();
        });
    }

    private void UseNewMic_Click(object sender, RoutedEventArgs e)
    {
        // Read before HideNewMicBanner nulls _offeredMic.
        var name = _offeredMic;
        HideNewMicBanner();
        if (name == null) return;

        _settings.AudioInputDeviceName = name;
        SaveSettings();
        // Takes effect at once, without waiting for a restart.
        _audioClient.ApplyDeviceSelection(_settings.AudioInputDeviceName, _settings.AudioOutputDeviceName);
        // Keeps the settings page's device lists in step if it is open.
        if (AccountSettingsOverlay.Visibility == Visibility.Visible)
            FillAudioDeviceLists();
        RestartMicTestIfRunning();
    }

    private void DismissNewMic_Click(object sender, RoutedEventArgs e)
    {
        if (_offeredMic != null)
            _micsNotWanted.Add(_offeredMic);
        HideNewMicBanner();
    }

    private void HideNewMicBanner()
    {
        _newMicTimer?.Stop();
        _newMicTimer = null;
        _offeredMic = null;
        NewMicBanner.Visibility = Visibility.Collapsed;
    }

    private void InitializeNoiseReduction()
    {
        _audioClient.NoiseReduction = _settings.NoiseReduction;
        NoiseReductionCheckBox.IsChecked = _settings.NoiseReduction;
        // Echo cancellation follows its saved setting the same way.
        _audioClient.EchoCancellation = _settings.EchoCancellation;
        EchoCancellationCheckBox.IsChecked = _settings.EchoCancellation;
    }

    private void NoiseReductionCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _settings.NoiseReduction = NoiseReductionCheckBox.IsChecked == true;
        _audioClient.NoiseReduction = _settings.NoiseReduction;
        SaveSettings();
        // The running mic test picks up the change only on restart.
        RestartMicTestIfRunning();
    }

    private void EchoCancellationCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _settings.EchoCancellation = EchoCancellationCheckBox.IsChecked == true;
        _audioClient.EchoCancellation = _settings.EchoCancellation;
        SaveSettings();
    }
}
