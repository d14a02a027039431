/*
 * Builds the "who's going" list for an event and closes its overlay, and fills in the server's
 * spotlight tile from the saved server modules. The spotlight tile opens its editor on a click or
 * right-click, but only for the server owner. A plain click is ignored when the press turned into
 * a tile drag.
 */
using System.Windows;
using System.Windows.Controls;

namespace Mivovo;

public partial class MainWindow
{
    /// Shows who's going to an event
    private System.Windows.FrameworkElement CrewList(
        EventAnswer answer, string heading, List<string> names)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        var title = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = answer.Picture();
        glyph.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(glyph);
        // The heading carries the count of names, so "Maybe" with two names reads "Maybe (2)".
        title.Children.Add(new TextBlock
        {
            Text = $"{heading} ({names.Count})",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(answer.Colour),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(title);

        // An empty list still gets its heading plus a muted "No one yet" line. The loop below then
        // adds nothing.
        if (names.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "No one yet",
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x6A, 0x73, 0x89)),
                Margin = new Thickness(20, 3, 0, 0),
            });

        foreach (var name in names)
        {
            var line = new TextBlock
            {
                FontSize = 14,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE8, 0xEA, 0xF0)),
                Margin = new Thickness(20, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            EmojiText.SetLabel(line, name);   // their emoji show as pictures
            panel.Children.Add(line);
        }

        return panel;
    }

    private void CloseEventCrew_Click(object sender, RoutedEventArgs e)
    {
        EventCrewOverlay.Visibility = Visibility.Collapsed;
    }

    /// A click on the dimmed backdrop (not the card itself) closes the list too
    private void EventCrewOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // OriginalSource is the overlay only when the press landed on the backdrop itself. Presses
        // on the card or its children bubble up here with a different source, so they leave the
        // list open.
        if (ReferenceEquals(e.OriginalSource, EventCrewOverlay))
            EventCrewOverlay.Visibility = Visibility.Collapsed;
    }

    /// The server's spotlight tile - click (or right-click) opens the tile's editor
    private void RefreshSpotlightTile()
    {
        EmojiText.SetLabel(SpotlightTitle, ModuleTitle(SpotlightModule));
        SpotlightIconImage.Source = ModuleIconSource(SpotlightModule);

        var headline = _settings.ServerModules?.SpotlightHeadline;
        // A blank or whitespace-only headline shows a dash in a muted colour instead of white.
        EmojiText.SetLabel(SpotlightHeadlineText, string.IsNullOrWhiteSpace(headline) ? "—" : headline);
        SpotlightHeadlineText.Foreground = string.IsNullOrWhiteSpace(headline)
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0x5A, 0x73))
            : System.Windows.Media.Brushes.White;

        var details = _settings.ServerModules?.SpotlightDetails;
        var owner = IsServerOwner;
        // Saved details win. Without details, an owner whose headline is also blank sees a hint to
        // fill the tile in. Everyone else sees empty text.
        SpotlightDetailsText.Text = string.IsNullOrWhiteSpace(details)
            ? string.IsNullOrWhiteSpace(headline) && owner ? "Right-click to name it and fill it in" : ""
            : details;

        var picture = EventPictureSource(_settings.ServerModules?.SpotlightImageBase64);
        // The picture only shows when the stored base64 decodes to an image and the tile isn't at
        // Icon size. Otherwise the brush is cleared and the box collapsed.
        var shown = picture is not null && ModuleSizeOf(SpotlightModule) != ModuleSize.Icon;
        SpotlightPictureBox.Background = shown
            ? new System.Windows.Media.ImageBrush(picture) { Stretch = System.Windows.Media.Stretch.UniformToFill }
            : null;
        SpotlightPictureBox.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

        SpotlightTile.Cursor = owner ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        SpotlightTile.ToolTip = owner
            ? "Click or right-click to edit this module - its title, words and icon"
            : null;
    }

    private void SpotlightTile_Click(object sender, RoutedEventArgs e)
    {
        // _moduleDragged is set once a press on the grid moves past the drag distance. This keeps
        // a drag-to-reorder from also opening the editor.
        if (!IsServerOwner || _moduleDragged) return;
        OpenModuleEditor(SpotlightModule);
    }

    private void SpotlightTile_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!IsServerOwner) return;
        e.Handled = true;   // this is ours, not a right-click to move the tile
        OpenModuleEditor(SpotlightModule);
    }
}
