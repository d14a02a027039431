using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;

namespace Mivovo;

/// <summary>
/// The Trade Hub: the tile on the server page with the newest listings (four on a medium tile,
/// two otherwise), and the hub itself, where listings are filtered and opened, and where the
/// service's answers about trades arrive.
/// </summary>
public partial class MainWindow
{
    private void InitializeTradeHub()
    {
        _chatClient.TradesReceived += OnTradesReceived;
        _chatClient.TradeResultReceived += OnTradeResult;
        _chatClient.RepDetailReceived += OnRepDetail;
        TradeKindCombo.ItemsSource = TradeKindChoices;
        TradeKindCombo.SelectedIndex = 0;
        TradeSortCombo.ItemsSource = TradeSortChoices;
        TradeSortCombo.SelectedIndex = 0;
        TradeCategoryCombo.ItemsSource = new[] { AllCategories };
        TradeCategoryCombo.SelectedIndex = 0;
        TradeEditKind.ItemsSource = new[] { "Selling (WTS)", "Buying (WTB)" };   // the post editor offers the two posting kinds
    }

    // ---------- the current server's module ----------

    private bool InTradeHub => TradeHubView.Visibility == Visibility.Visible;

    private void ForgetTrades()
    {
        _trades = null;
        _tradeDetailId = null;
        _tradeRep = null;
        TradeHubTile.Visibility = Visibility.Collapsed;
        TradeDetailOverlay.Visibility = Visibility.Collapsed;
        TradeEditOverlay.Visibility = Visibility.Collapsed;
        if (InTradeHub) ShowOnlyView(ServerHomeView);
    }

    private void OnTradesReceived(TradesPayload trades, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;
            var first = _trades == null;
            _trades = trades;

            // The category list follows whatever the service says this module has.
            var categories = new List<string> { AllCategories };
            categories.AddRange(trades.Categories);
            if (!((TradeCategoryCombo.ItemsSource as IEnumerable<string>) ?? []).SequenceEqual(categories))
            {
                var previous = TradeCategoryCombo.SelectedItem as string;
                TradeCategoryCombo.ItemsSource = categories;
                TradeCategoryCombo.SelectedItem = categories.Contains(previous ?? "") ? previous : AllCategories;
            }
            TradeEditCategory.ItemsSource = trades.Categories;

            if (first) ApplyServerModules();   // shows the tile only if the server has the module switched on
            else RefreshTradeHubTile();
            if (InTradeHub) RefreshTradeHub();
            if (_tradeDetailId != null && TradeDetailOverlay.Visibility == Visibility.Visible)
            {
                if (trades.Listings.Any(l => l.Id == _tradeDetailId)) ShowTradeDetail(_tradeDetailId);
                else TradeDetailOverlay.Visibility = Visibility.Collapsed;   // taken down (or yours re-posted over it)
            }
            OpenListingOnArrival();
        });
    }

    private void OnTradeResult(TradeResultPayload result, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;
            if (TradeEditOverlay.Visibility == Visibility.Visible)
            {
                TradeEditSaveButton.IsEnabled = true;
                if (result.Ok) TradeEditOverlay.Visibility = Visibility.Collapsed;
                else { ShowTradeStatus(TradeEditStatus, result.Message, error: true); return; }
            }
            ShowTradeStatus(TradeHubStatusText, result.Message, error: !result.Ok);
            TradeHubStatusText.Visibility = Visibility.Visible;
        });
    }

    /// Asks for a seller's ratings; they arrive in <see cref="OnRepDetail"/>, which shows them.
    private Task ShowSellerRatingsAsync(string sellerKey, string sellerUsername) =>
        _chatClient.SendTradeAsync("trade_reputation", new { key = sellerKey, username = sellerUsername });

    private void OnRepDetail(RepDetailPayload detail, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _chatClient.CurrentGeneration) return;
            _tradeRep = detail;
            if (_tradeDetailId != null && TradeDetailOverlay.Visibility == Visibility.Visible) ShowTradeDetail(_tradeDetailId);
        });
    }

    private static void ShowTradeStatus(TextBlock where, string text, bool error)
    {
        where.Foreground = error ? new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75)) : Brushes.LightGreen;
        where.Text = text;
    }

    // ---------- the tile on the server page ----------

    private void RefreshTradeHubTile()
    {
        EmojiText.SetLabel(TradeHubTitle, ModuleTitle(TradeHubModule));
        TradeHubTileCards.Children.Clear();
        if (_trades == null) return;
        var shown = ModuleSizeOf(TradeHubModule) == ModuleSize.Medium ? 4 : 2;
        var newest = _trades.Listings.OrderByDescending(l => l.PostedUtc).Take(shown).ToList();
        TradeHubTileCards.Columns = shown;
        foreach (var listing in newest) TradeHubTileCards.Children.Add(TradeTileCard(listing));
        TradeHubTileNote.Visibility = newest.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TradeHubTile.ToolTip = IsServerOwner ? "Click to open the Trade Hub - right-click to edit this module" : "Click to open the Trade Hub";
    }

    /// A small card on the tile: the picture with its badges, then price, title and seller.
    private FrameworkElement TradeTileCard(TradeListingPayload listing)
    {
        var picture = new Image { Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        LoadTradePicture(listing, picture, false);
        var pictureGrid = new Grid { Height = 62, Background = TradeText.PictureBackground };
        pictureGrid.Children.Add(picture);
        pictureGrid.Children.Add(TradeBadges(listing, true));
        var pictureBox = new Border { CornerRadius = new CornerRadius(8, 8, 0, 0), ClipToBounds = true, Child = pictureGrid };

        var price = new TextBlock { Text = listing.PriceText, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        var title = new TextBlock { Foreground = TradeText.Soft, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        EmojiText.SetLabel(title, listing.Title);
        var seller = new TextBlock
        {
            Foreground = TradeText.Accent,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        EmojiText.SetLabel(seller, listing.SellerName);
        var lines = new StackPanel();
        lines.Children.Add(price);
        lines.Children.Add(title);
        var textGrid = new Grid { Margin = new Thickness(7, 5, 7, 6) };
        textGrid.Children.Add(lines);
        textGrid.Children.Add(seller);

        var dock = new DockPanel();
        DockPanel.SetDock(pictureBox, Dock.Top);
        dock.Children.Add(pictureBox);
        dock.Children.Add(textGrid);
        var card = new Border
        {
            Margin = new Thickness(3, 0, 3, 0),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1.5),
            BorderBrush = TradeText.CardBorder,
            Background = TradeText.CardBackground,
            Child = dock,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        card.PreviewMouseLeftButtonDown += (_, _) => _tradeTilePressed = listing;
        return card;
    }

    private void TradeHubTile_Click(object sender, RoutedEventArgs e)
    {
        if (_moduleDragged) return;
        var pressed = _tradeTilePressed;
        _tradeTilePressed = null;
        OpenTradeHub(pressed?.Id);
    }

    private void TradeHubTile_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsServerOwner) return;
        e.Handled = true;
        OpenModuleEditor(TradeHubModule);
    }

    // ---------- the hub ----------

    private void OpenTradeHub(string? listingId = null)
    {
        if (_trades == null) return;
        TradeHubStatusText.Visibility = Visibility.Collapsed;
        EmojiText.SetLabel(TradeHubTitleText, ModuleTitle(TradeHubModule));
        ShowOnlyView(TradeHubView);
        RefreshTradeHub();
        if (listingId != null) ShowTradeDetail(listingId);
    }

    private void TradeHubBack_Click(object sender, RoutedEventArgs e) => ShowOnlyView(ServerHomeView);

    private void TradeFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (InTradeHub) FillTradeCards();
    }

    private void TradeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InTradeHub) FillTradeCards();
    }

    private void TradeFilter_Click(object sender, RoutedEventArgs e) => FillTradeCards();

    private void RefreshTradeHub()
    {
        if (_trades == null) return;
        TradePostButton.IsEnabled = _trades.CanPost;
        TradePostButton.ToolTip = _trades.CanPost ? $"Up to {_trades.MostListingsEach} listings at once" : _trades.WhyNoPosting;
        FillTradeWaiting();
        FillTradeCards();
    }
}
