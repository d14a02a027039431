using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Mivovo.Services;

namespace Mivovo;

/// <summary>
/// The emoji buttons next to the message boxes (chat and DMs): categories and
/// the recently used row, all fed from <see cref="EmojiCatalog"/>; also the
/// add menu next to the message boxes.
/// </summary>
public partial class MainWindow
{
    private void InitializeEmoji()
    {
        EmojiGrid.ItemsSource = _emojiShown;
        EmojiCategoryBar.ItemsSource = _emojiCategories;
        // Loads the catalogue in the background so the first opening is quick.
        _ = Task.Run(() => EmojiCatalog.Instance);
    }

    /// <summary>The add-a-picture menu (dialog, clipboard, drag and drop all
    /// stage a picture) above the message box the button belongs to.</summary>
    private void ChatAdd_Click(object sender, RoutedEventArgs e) =>
        OpenAddMenu(MessageTextBox, sender as UIElement);

    /// <summary>Opens the add menu above the direct-message box.</summary>
    private void DmAdd_Click(object sender, RoutedEventArgs e) =>
        OpenAddMenu(DmMessageTextBox, sender as UIElement);

    private void OpenAddMenu(TextBox target, UIElement? button)
    {
        // Remembered so that closing the menu returns focus to the box it was opened for.
        _addTarget = target;
        string? noPictures = WhyNoPictures(target == MessageTextBox);
        UploadPictureButton.IsEnabled = noPictures is null;
        // Integer division rounds the limit down to whole megabytes: 5242880 bytes shows "5 MB",
        // 1572864 shows "1 MB". With no server features known the channel box shows "0 MB".
        UploadPictureButton.ToolTip = noPictures ??
            $"PNG, JPEG or GIF. Big pictures are made smaller before sending (at most " +
            $"{(target == DmMessageTextBox ? _dmMaxPictureBytes : _serverFeatures?.MaxPictureBytes ?? 0) / 1048576} MB).";
        PictureUnavailableText.Text = noPictures ?? "";
        PictureUnavailableText.Visibility = noPictures is null ? Visibility.Collapsed : Visibility.Visible;

        // Sending a file is a Direct Messages feature only - the channel
        // boxes have no button for it at all.
        bool direct = target == DmMessageTextBox;
        string? noFiles = direct ? WhyNoDmFiles() : null;
        UploadFileButton.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
        UploadFileButton.IsEnabled = direct && noFiles is null;
        // The same whole-megabyte rounding applies here; outside the direct-message box this
        // tooltip is never seen because the button is collapsed.
        UploadFileButton.ToolTip = noFiles ??
            $"Any kind of file, up to {_dmMaxFileBytes / 1048576} MB. It's kept for a day, then removed to save space.";

        AddPopup.PlacementTarget = button;
        AddPopup.IsOpen = true;
    }

    private void AddPopup_Closed(object? sender, EventArgs e) => _addTarget?.Focus();

    /// <summary>Opens the emoji picker above <paramref name="button"/> for the
    /// message box given - the channel box or the direct-message box.</summary>
    private void OpenEmojiPicker(TextBox target, UIElement? button)
    {
        if (!EmojiCatalog.Instance.Available)
        {
            MessageBox.Show("The emoji pictures are missing from this copy of MIVOVO (the Assets\\emoji folder next to MIVOVO.exe).",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ExpressionTabs.Visibility = Visibility.Collapsed;
        PrepareEmojiPanel(target);
        EmojiPopup.PlacementTarget = button;
        EmojiPopup.IsOpen = true;
        EmojiSearchBox.Focus();
    }

    /// <summary>Stages that box's emoji panel: the category row on first use,
    /// the search cleared, and the recently used row when there is one,
    /// otherwise the first category.</summary>
    private void PrepareEmojiPanel(TextBox target)
    {
        var catalog = EmojiCatalog.Instance;
        _emojiTarget = target;
        KlipyPanel.Visibility = Visibility.Collapsed;
        EmojiPanel.Visibility = Visibility.Visible;

        // The category row is built only once and then reused by both message boxes. Slot -1 is
        // the recently used row, and the catalogue categories follow in order.
        if (_emojiCategories.Count == 0)
        {
            _emojiCategories.Add(new EmojiCategoryChoice
            {
                Index = -1,
                Name = "Recently used",
                Icon = EmojiText.PictureFor("1f558.png")
            });
            // A category without a matching icon in CategoryIcons is left out of the row.
            for (int i = 0; i < catalog.Categories.Count && i < CategoryIcons.Length; i++)
            {
                _emojiCategories.Add(new EmojiCategoryChoice
                {
                    Index = i,
                    Name = catalog.Categories[i],
                    Icon = EmojiText.PictureFor(CategoryIcons[i])
                });
            }
        }

        EmojiSearchBox.Text = "";
        // Starts on the recently used row only when something has been used, otherwise on the
        // first category.
        ShowEmojiCategory(_settings.RecentEmojis.Count > 0 ? -1 : 0);
    }

    /// <summary>Shows a category (-1: recently used).</summary>
    private void ShowEmojiCategory(int category)
    {
        _emojiCategory = category;
        var catalog = EmojiCatalog.Instance;

        if (!catalog.Available)
        {
            EmojiSectionTitle.Text = "The emoji pictures are missing from this copy of MIVOVO.";
            FillEmojiGrid([]);
            return;
        }

        // Recent entries the catalogue no longer finds are dropped, and the rest keep the order
        // stored in the settings.
        IEnumerable<EmojiCatalog.Entry> picked = category == -1
            ? _settings.RecentEmojis.Select(catalog.Find).Where(entry => entry is not null).Select(entry => entry!)
            : catalog.All.Where(entry => entry.Category == category);

        EmojiSectionTitle.Text = category == -1 ? "Recently used" : catalog.Categories[category];
        FillEmojiGrid(picked);
    }

    private void FillEmojiGrid(IEnumerable<EmojiCatalog.Entry> entries)
    {
        _emojiShown.Clear();
        foreach (var entry in entries)
        {
            _emojiShown.Add(new EmojiChoice
            {
                Text = entry.Text,
                Name = entry.Name,
                Picture = EmojiText.PictureFor(entry.ImageName)
            });
        }
        // An empty list shows the nothing-found note instead of a blank grid.
        EmojiNothingFound.Visibility = _emojiShown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each new list starts at its first row, not where the last one was scrolled to.
        EmojiScroll.ScrollToTop();
    }

    private void EmojiCategory_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EmojiCategoryChoice category) return;
        // Picking a category discards any search text, so the grid shows the whole category.
        EmojiSearchBox.Text = "";
        ShowEmojiCategory(category.Index);
    }
}
