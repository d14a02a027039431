using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mivovo.Services;

/// <summary>
/// Inline GIFs and stickers from KLIPY.
///
/// What goes over the wire is a single line of text: a KLIPY URL pasted into the message, which
/// the client only treats as a GIF when it's the whole message, it's https, and its host is on
/// the allowlist below. A sticker is the same URL with "#mivovo-sticker" on the end, so an older
/// copy shows the line as text.
///
/// Nothing here reaches out on its own: a picture is fetched only when its view is loaded.
/// </summary>
public static class KlipyMedia
{
    /// <summary>Hosts a GIF URL is allowed from. Anything else is refused.</summary>
    static readonly string[] AllowedHosts = ["static.klipy.com", "media.klipy.com"];

    const double GifMostWidth = 300;
    const double GifMostHeight = 240;
    const double StickerMost = 150;

    /// <summary>Marks a pasted URL as a sticker rather than a GIF. A client that hasn't heard
    /// of it shows the URL as text.</summary>
    public const string StickerMark = "#mivovo-sticker";

    /// <summary>The line that pastes a result into the composer and sends it: the picture's
    /// URL, with the sticker mark for a sticker.</summary>
    public static string MessageFor(string url, bool sticker) => sticker ? url + StickerMark : url;

    /// <summary>Whether a message is a KLIPY link at all, and which of the two it is. The marker
    /// is stripped before the URL is checked.</summary>
    public static bool TryParse(string text, out string url, out bool sticker)
    {
        url = "";
        sticker = false;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var trimmed = text.Trim();
        // The whole trimmed message must be a single token; inner whitespace means the link sits
        // inside longer text, so the message is not a picture. The cap of 420 leaves room for a
        // 400-character URL plus the 15-character sticker mark (415).
        if (trimmed.Length > 420 || trimmed.Length == 0 || trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }
        // Only one trailing mark is stripped, and it must match exactly.
        if (trimmed.EndsWith(StickerMark, StringComparison.Ordinal))
        {
            sticker = true;
            trimmed = trimmed[..^StickerMark.Length];
        }
        // Any '#' left after stripping is refused, so a doubled mark or a URL with another
        // fragment is not taken as a picture.
        if (!Allowed(trimmed) || trimmed.Contains('#'))
        {
            return false;
        }
        url = trimmed;
        return true;
    }

    /// <summary>What a chat says about a KLIPY link: "GIF", "Sticker", or null if it isn't one.
    /// Chat previews have no place for an image.</summary>
    public static string? Describe(string text) => TryParse(text, out _, out var sticker) ? (sticker ? "Sticker" : "GIF") : null;

    /// <summary>The element that animates a KLIPY picture in a chat: a placeholder until the
    /// frames arrive, then the picture scaled within its caps. Playback stops when the element
    /// is unloaded.</summary>
    public static FrameworkElement View(string url, bool sticker)
    {
        // The image stays collapsed until frames arrive, so only the placeholder takes up space
        // while loading.
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxWidth = sticker ? StickerMost : GifMostWidth,
            MaxHeight = sticker ? StickerMost : GifMostHeight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var placeholder = new Border
        {
            Width = sticker ? 110 : 220,
            Height = sticker ? 110 : 160,
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 36, 44)),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = sticker ? "Sticker" : "GIF",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        var host = new Grid
        {
            Margin = new System.Windows.Thickness(0, 4, 0, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = sticker ? "Sticker, from KLIPY" : "GIF, from KLIPY"
        };
        host.Children.Add(placeholder);
        // Both children share the grid's single cell; the image is added last so it draws over the
        // placeholder.
        host.Children.Add(image);
        GifPlayer.Frames? frames = null;
        var shown = false;
        host.Loaded += async (_, _) =>
        {
            // Set before the await so that an Unloaded during the download can clear it and stop
            // the picture from playing.
            shown = true;
            // Frames that loaded once are kept, so scrolling back reuses them; a failed load
            // leaves this null and the next Loaded fetches again.
            frames ??= await GifPlayer.LoadAsync(url);
            if (!shown)
            {
                return; // this row scrolled away before the GIF came back
            }
            // A failed load leaves the placeholder at its size and only changes its label.
            if (frames is null)
            {
                if (placeholder.Child is System.Windows.Controls.TextBlock label)
                {
                    label.Text = sticker ? "Sticker unavailable" : "GIF unavailable";
                }
                return;
            }
            // Size the picture within its caps, never larger than it is.
            var scale = Math.Min(1, Math.Min(image.MaxWidth / frames.Width, image.MaxHeight / frames.Height));
            // Example: a 600x400 GIF within the 300x240 caps gives scale min(1, 0.5, 0.6) = 0.5,
            // so 300x200; a 100x80 GIF keeps scale 1.
            image.Width = Math.Round(frames.Width * scale);
            image.Height = Math.Round(frames.Height * scale);
            placeholder.Visibility = Visibility.Collapsed;
            image.Visibility = Visibility.Visible;
            GifPlayer.Play(image, frames);
        };
        host.Unloaded += (_, _) =>
        {
            shown = false; // no point playing a GIF for a message nobody's looking at any more
            GifPlayer.Stop(image);
        };
        return host;
    }

    /// <summary>
    /// A picture in a fixed box, for the picker's grid: every picture gets the same box, and
    /// with <paramref name="fill"/> what doesn't fit is cut off rather than the box growing.
    /// </summary>
    public static FrameworkElement Thumbnail(string url, double width, double height, bool fill)
    {
        var image = new Image
        {
            Width = width,
            Height = height,
            Stretch = fill ? Stretch.UniformToFill : Stretch.Uniform,
            // The Image gets its own clip at the Border's corner radius, so the picture's
            // corners are rounded too.
            Clip = new RectangleGeometry(new Rect(0, 0, width, height), 6, 6)
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var border = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new System.Windows.CornerRadius(6),
            Background = new SolidColorBrush(Color.FromRgb(32, 36, 44)),
            Child = image
        };
        GifPlayer.Frames? frames = null;
        var shown = false;
        // Same load-once and stop-on-unload pattern as View; a failed load leaves only the empty
        // background box.
        border.Loaded += async (_, _) =>
        {
            shown = true;
            frames ??= await GifPlayer.LoadAsync(url);
            if (shown && frames is not null)
            {
                GifPlayer.Play(image, frames);
            }
        };
        border.Unloaded += (_, _) =>
        {
            shown = false;
            GifPlayer.Stop(image);
        };
        return border;
    }

    /// <summary>
    /// Only https, only the listed hosts (case-insensitive), and at most 400 characters.
    /// </summary>
    public static bool Allowed(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)
            && url.Length <= 400;
    }
}
