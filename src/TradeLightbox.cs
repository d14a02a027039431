using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mivovo.Models;

namespace Mivovo;

/// <summary>
/// A trade listing's picture at full size, over the window that opened it. A click or Esc
/// closes it; if the listing goes (sold, taken down) while it's open, it says so.
/// </summary>
public static class TradeLightbox
{
    public static void Show(Window owner, Action<TradeListingPayload, Image, bool> loadPicture, TradeListingPayload listing, Func<TradeListingPayload?> current)
    {
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(40) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var gone = new TextBlock
        {
            Text = "This listing isn't on the Trade Hub any more.",
            Foreground = new SolidColorBrush(Color.FromRgb(220, 223, 228)),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        var grid = new Grid { Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x10, 0x12, 0x17)) };
        grid.Children.Add(image);
        grid.Children.Add(gone);

        var window = new Window
        {
            Owner = owner,
            Title = listing.Title,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = owner.ActualWidth,
            Height = owner.ActualHeight,
            Cursor = Cursors.Hand,
            Content = grid
        };
        window.MouseLeftButtonUp += (_, _) => window.Close();
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };

        // The listing as it is now: gone means the picture goes too.
        var watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        void Check()
        {
            if (current() is not null) return;
            watch.Stop();
            image.Visibility = Visibility.Collapsed;
            gone.Visibility = Visibility.Visible;
        }
        watch.Tick += (_, _) => Check();
        window.Closed += (_, _) => watch.Stop();

        loadPicture(listing, image, true);
        watch.Start();
        Check();
        window.Show();
    }
}
