/*
 * Builds the trade hub's content in code: a filtered, sorted set of listing cards, and rows asking
 * the user to confirm or rate past trades. FillTradeCards reads the cached _trades snapshot and
 * the filter controls, then passes each listing to TradeHubCard, which assembles the picture,
 * badges and text and opens ShowTradeDetail on click. Pictures arrive asynchronously through
 * LoadTradePicture, which shares the _tradePictures cache. FillTradeWaiting turns the ToConfirm
 * and ToRate entries into rows whose buttons send trade_confirm or trade_rate messages through
 * _chatClient. Both fill methods clear their panel first, so calling them again rebuilds from the
 * current state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;
using Microsoft.Win32;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaImage = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;

namespace Mivovo;

public partial class MainWindow
{
    // ---- Listings view ------------------------------------------------------

    private void FillTradeCards()
    {
        // The panel is cleared before the null check, so a missing snapshot leaves no stale cards
        // behind.
        this.TradeCardsPanel.Children.Clear();
        if (this._trades == null) return;

        var search = this.TradeSearchBox.Text.Trim();
        IEnumerable<TradeListingPayload> shown = this._trades.Listings;
        // Kind index 1 keeps only selling listings and index 2 only buying ones; index 0 or any
        // other value keeps both.
        if (this.TradeKindCombo.SelectedIndex == 1) shown = shown.Where(l => !l.Buying);
        if (this.TradeKindCombo.SelectedIndex == 2) shown = shown.Where(l => l.Buying);
        // The category filter is skipped when the selection is AllCategories or is not a string.
        if (this.TradeCategoryCombo.SelectedItem is string category && category != AllCategories)
            shown = shown.Where(l => l.Category == category);
        if (this.TradeMineCheck.IsChecked == true) shown = shown.Where(l => l.Mine);
        // A search that is empty after trimming applies no filter; otherwise title, description or
        // seller name must contain it, ignoring case under the current culture.
        if (search.Length > 0)
            shown = shown.Where(l => l.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                                   || l.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                                   || l.SellerName.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        // Index 1 sorts by price ascending, 2 by price descending, and 3 by net reputation,
        // breaking ties by newest; anything else is newest first. For example, 5 up and 2 down
        // scores 3 and ranks above 4 up and 3 down, which scores 1.
        shown = this.TradeSortCombo.SelectedIndex switch
        {
            1 => shown.OrderBy(l => l.Price),
            2 => shown.OrderByDescending(l => l.Price),
            3 => shown.OrderByDescending(l => l.RepUp - l.RepDown).ThenByDescending(l => l.PostedUtc),
            _ => shown.OrderByDescending(l => l.PostedUtc),
        };

        // The query is run once, so the same result drives both the cards and the empty check.
        var list = shown.ToList();
        foreach (var listing in list) this.TradeCardsPanel.Children.Add(this.TradeHubCard(listing));
        // The wording separates a hub with no listings from filters that exclude everything; the
        // text is only visible when nothing is shown.
        this.TradeEmptyText.Text = this._trades.Listings.Count == 0
            ? "Nothing here yet - be the first to post a listing."
            : "Nothing matches that.";
        this.TradeEmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement TradeHubCard(TradeListingPayload listing)
    {
        var picture = new MediaImage { Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        // The image is placed in the card at once and its source is filled in later, when loading
        // finishes or from the cache.
        this.LoadTradePicture(listing, picture);
        var pictureGrid = new Grid { Height = 122, Background = TradeText.PictureBackground };
        pictureGrid.Children.Add(picture);
        pictureGrid.Children.Add(TradeBadges(listing, small: false));
        if (listing.Pending)
        {
            // A translucent strip along the bottom of the picture marks listings with a trade in
            // progress.
            pictureGrid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 16, 19, 26)),
                VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = "Trade pending", Foreground = new SolidColorBrush(Color.FromRgb(240, 178, 50)),
                    FontSize = 11, FontWeight = FontWeights.SemiBold },
            });
        }
        var body = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
        body.Children.Add(new TextBlock { Text = listing.PriceText, Foreground = MediaBrushes.White,
            FontSize = 16, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(new TextBlock { Text = listing.Category,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)), FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0) });
        var title = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(201, 206, 216)), FontSize = 14,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 40,
            Margin = new Thickness(0, 6, 0, 0) };
        // Title and seller use EmojiText.SetLabel instead of Text; MaxHeight 40 with wrapping
        // keeps the title to about two lines before trimming.
        EmojiText.SetLabel(title, listing.Title);
        body.Children.Add(title);
        var seller = new TextBlock { Foreground = TradeText.Accent, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        EmojiText.SetLabel(seller, "✔ " + listing.SellerName + "   " + listing.RepText);
        body.Children.Add(seller);

        var wrap = new System.Windows.Controls.DockPanel();
        // Rounding only the top corners and clipping lets the picture follow the card's rounded
        // outline.
        var cover = new Border { CornerRadius = new CornerRadius(10, 10, 0, 0), ClipToBounds = true, Child = pictureGrid };
        System.Windows.Controls.DockPanel.SetDock(cover, System.Windows.Controls.Dock.Top);
        wrap.Children.Add(cover);
        wrap.Children.Add(body);
        // The user's own listings get the accent border instead of the normal card border.
        var card = new Border { Width = 216, Margin = new Thickness(0, 0, 14, 14), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2), BorderBrush = listing.Mine ? TradeText.Accent : TradeText.CardBorder, Background = TradeText.CardBackground, Child = wrap, Cursor = Cursors.Hand, ClipToBounds = true, ToolTip = "Click to see it all" };
        // The click opens the detail view by the listing's id.
        card.MouseLeftButtonUp += (_, _) => this.ShowTradeDetail(listing.Id);
        return card;
    }

    // WTB/WTS badge and quality mark for the picture's corner.
    private static FrameworkElement TradeBadges(TradeListingPayload listing, bool small)
    {
        // Local helper shared by both badges; small shrinks the padding and font size.
        Border Badge(string text, Brush background) => new Border
        {
            Background = background, CornerRadius = new CornerRadius(5),
            Padding = new Thickness(small ? 5 : 7, 1, small ? 5 : 7, 1),
            Margin = new Thickness(4, 0, 0, 0),
            Child = new TextBlock { Text = text, Foreground = MediaBrushes.White,
                FontSize = small ? 9 : 11, FontWeight = FontWeights.Bold },
        };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0) };
        // The quality badge appears only in the full-size row, to the left of the WTB/WTS badge.
        if (listing.Quality.HasValue && !small)
            row.Children.Add(Badge($"{listing.Quality}Q", new SolidColorBrush(Color.FromRgb(176, 122, 30))));
        row.Children.Add(Badge(listing.Buying ? "WTB" : "WTS", listing.Buying ? TradeText.BuyingBadge : TradeText.SellingBadge));
        return row;
    }

    /// <summary>
    /// Loads a preview or, with full, the full-size picture into target; listings with no picture
    /// leave the image empty.
    /// </summary>
    private async void LoadTradePicture(TradeListingPayload listing, MediaImage target, bool full = false)
    {
        var picture = listing.Picture;
        if (picture == null) return;
        // Previews and full pictures are cached separately, so id p1 uses the key p1 for the
        // preview and p1:full for the full-size picture.
        var key = picture.Id + (full ? ":full" : "");
        // Tag records the latest key requested for this image; it is checked again after the await
        // so a slow download does not overwrite a picture requested later.
        target.Tag = key;
        // A cache hit sets the source synchronously and skips the download.
        if (this._tradePictures.TryGetValue(key, out var cached)) { target.Source = cached; return; }
        var bytes = (await this.GetPictureAsync(picture.Id, full)).Item1;
        // A failed download or undecodable bytes leave the image empty and cache nothing.
        if (bytes == null) return;
        var image = PicturePreparer.Decode(bytes);
        if (image == null) return;
        // The cache size is bounded by dropping every entry once it holds more than 200 before the
        // new one is added.
        if (this._tradePictures.Count > 200) this._tradePictures.Clear();
        this._tradePictures[key] = image;
        // The decoded image is cached even when the target has moved on, so later cards can reuse
        // it.
        if (Equals(target.Tag, key)) target.Source = image;
    }

    // ---- Waiting on you -----------------------------------------------------

    private void FillTradeWaiting()
    {
        this.TradeWaitingPanel.Children.Clear();
        if (this._trades == null) return;

        foreach (var waiting in this._trades.ToConfirm)
        {
            // The id is copied to a local so each row's click handlers keep their own trade.
            var id = waiting.TradeId;
            var yes = new Button { Content = "Yes, we traded", Background = new SolidColorBrush(Color.FromRgb(59, 165, 93)), Margin = new Thickness(10, 0, 0, 0) };
            var no = new Button { Content = "No, we didn't", Margin = new Thickness(6, 0, 0, 0) };
            // The send is not awaited, and the row is not removed or disabled by the click.
            yes.Click += (_, _) => this._chatClient.SendTradeAsync("trade_confirm", new { trade_id = id, happened = true });
            no.Click += (_, _) => this._chatClient.SendTradeAsync("trade_confirm", new { trade_id = id, happened = false });
            this.AddTradeWaitingRow($"{waiting.OtherName} says you traded for \"{waiting.ListingTitle}\" ({TradeText.Money(waiting.Price)}). Did you?", yes, no);
        }

        foreach (var waiting in this._trades.ToRate)
        {
            var id = waiting.TradeId;
            // The note is read and trimmed only when a rating button is clicked, and input is
            // limited to 200 characters.
            var note = new TextBox { Width = 220, MaxLength = 200, Margin = new Thickness(10, 0, 0, 0),
                ToolTip = "A short note (optional) - shown with your rating", VerticalAlignment = VerticalAlignment.Center };
            var good = new Button { Content = "👍 Good trade", Margin = new Thickness(6, 0, 0, 0) };
            var bad = new Button { Content = "👎 Bad trade", Margin = new Thickness(6, 0, 0, 0) };
            // Good and bad send the same message, differing only in positive.
            good.Click += (_, _) => this._chatClient.SendTradeAsync("trade_rate", new { trade_id = id, positive = true, note = note.Text.Trim() });
            bad.Click += (_, _) => this._chatClient.SendTradeAsync("trade_rate", new { trade_id = id, positive = false, note = note.Text.Trim() });
            this.AddTradeWaitingRow($"How was trading with {waiting.OtherName} for \"{waiting.ListingTitle}\"?", note, good, bad);
        }
    }

    /// <summary>
    /// Adds one highlighted row: wrapped text on the left, with the given controls on the right in
    /// the order passed.
    /// </summary>
    private void AddTradeWaitingRow(string text, params FrameworkElement[] controls)
    {
        var label = new TextBlock { Foreground = MediaBrushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        EmojiText.SetLabel(label, text);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var control in controls) row.Children.Add(control);
        var grid = new System.Windows.Controls.DockPanel();
        // The control row is added before the label because a DockPanel's last child fills the
        // remaining space, which lets the text wrap beside the docked controls.
        System.Windows.Controls.DockPanel.SetDock(row, System.Windows.Controls.Dock.Right);
        grid.Children.Add(row);
        grid.Children.Add(label);
        this.TradeWaitingPanel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(34, 39, 51)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(240, 178, 50)), BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8),
            Child = grid,
        });
    }
}
