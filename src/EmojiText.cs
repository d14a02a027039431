/*
 * Turns a string set through the attached Text or Label property into WPF inlines on a TextBlock
 * or a MessageTextView, replacing whatever was shown before. Show picks the target, handles a text
 * that is entirely a media link, splits Text into styled pieces with TextFormatting, and decides
 * once for the whole message whether emoji are drawn big. Each piece gets a styled Span from
 * Container, then AddWithEmoji cuts it into emoji pictures and plain parts, and AddText turns web
 * addresses in the plain parts into hyperlinks. Decoded emoji pictures are cached in a static
 * dictionary, and the brushes are frozen statics shared by every element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mivovo.Services;

namespace Mivovo
{
    public static class EmojiText
    {
        // Links, emoji art and Discord-style markup for message bodies
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(EmojiText),
            new PropertyMetadata(null, OnTextChanged));

        // Discord big-emoji convention: a message of only 1-3 emoji is drawn larger
        private const double SizeAgainstText = 1.35;  // inline emoji against the message's font size
        /// <summary>
        /// BigSize is absolute, not scaled by font: at FontSize 14 inline emoji are Math.Round(14 *
        /// 1.35) = 19, while a big-emoji message draws them at 40.
        /// </summary>
        private const double BigSize = 40;            // emoji when the whole message is 1-3 emoji
        private const int MostEmojiShownBig = 3;
        /// <summary>
        /// Label emoji scale less: at FontSize 14, Math.Round(14 * 1.15) gives 16.
        /// </summary>
        private const double LabelSizeAgainstText = 1.15;

        /// <summary>
        /// Label goes through the same Show as Text but with allowBig false, which turns off media
        /// links, markup parsing, hyperlinks and the big-emoji size.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.RegisterAttached(
            "Label", typeof(string), typeof(EmojiText),
            new PropertyMetadata(null, OnLabelChanged));

        public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

        public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

        public static string GetLabel(DependencyObject element) => (string)element.GetValue(LabelProperty);

        public static void SetLabel(DependencyObject element, string value) => element.SetValue(LabelProperty, value);

        /// <summary>
        /// A null or non-string value is shown as empty text, which just clears the target.
        /// </summary>
        private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e) =>
            Show(element, e.NewValue as string ?? "", allowBig: true);

        // Labels: emoji pictures at label size, no markup and no links
        private static void OnLabelChanged(DependencyObject element, DependencyPropertyChangedEventArgs e) =>
            Show(element, e.NewValue as string ?? "", allowBig: false);

        private static void Show(DependencyObject element, string text, bool allowBig)
        {
            var target = element as TextBlock;
            // Clearing first makes each new value replace the previous inlines rather than append
            // to them.
            target?.Inlines.Clear();
            InlineCollection inlines = target?.Inlines;
            double baseSize = target?.FontSize ?? 0;
            // Only when the element is not a TextBlock is MessageTextView tried, taking the
            // collection from Fresh and that view's FontSize as the base size.
            if (target == null &&
                element is MessageTextView messageView)
            {
                inlines = messageView.Fresh();
                baseSize = messageView.FontSize;
            }
            // Any other element type leaves nothing to fill, so the change is ignored.
            if (inlines == null)
            {
                return;
            }

            // A pasted KLIPY link shows the media itself
            if (allowBig &&
                KlipyMedia.TryParse(text, out string cdnUrl, out bool sticker))
            {
                // The whole message becomes one media view; Tag keeps the trimmed source text, and
                // no emoji or markup processing follows.
                inlines.Add(new InlineUIContainer(KlipyMedia.View(cdnUrl, sticker))
                {
                    BaselineAlignment = BaselineAlignment.Bottom,
                    Tag = text.Trim()
                });
                return;
            }

            // Labels skip parsing, so the whole string becomes one unstyled piece and markup
            // characters stay literal.
            List<TextFormatting.Piece> pieces = allowBig ? TextFormatting.Parse(text) : [new TextFormatting.Piece(text, TextFormatting.Style.None)];
            EmojiCatalog catalog = EmojiCatalog.Instance;
            double emojiSize = Math.Round(baseSize * (allowBig ? SizeAgainstText : LabelSizeAgainstText));

            // Only a plain message of a handful of emoji goes big - never text that carries markup
            if (catalog.Available &&
                allowBig &&
                pieces.Count == 1 && pieces[0].Style == TextFormatting.Style.None)
            {
                IEnumerable<(string Text, string Image)> words = catalog.Split(pieces[0].Text);
                int emoji = words.Count(p => p.Image != null);
                // Big only when 1 to 3 parts are emoji images and every other part is blank: two
                // emoji with a space between give a count of 2 and pass, while any word beside
                // them fails the All check.
                if (emoji is > 0 and <= MostEmojiShownBig &&
                    words.All(p => p.Image != null || string.IsNullOrWhiteSpace(p.Text)))
                {
                    emojiSize = BigSize;
                }
            }

            // Each piece gets its own container: code shows no links, spoiler pictures stay hidden until revealed
            foreach (TextFormatting.Piece piece in pieces)
            {
                // A fresh list per piece, shared between Container's click handler, which reveals
                // it, and AddWithEmoji, which fills it with hidden pictures; for non-spoiler
                // pieces it stays unused.
                var revealed = new List<Image>();
                InlineCollection piecesInlines = Container(inlines, baseSize, piece.Style, revealed);
                // Code pieces get no hyperlinks, and neither do labels, since allowBig is false
                // there.
                bool code = piece.Style.HasFlag(TextFormatting.Style.Code);
                AddWithEmoji(piecesInlines, piece.Text, allowBig && !code, emojiSize,
                    hidden: piece.Style.HasFlag(TextFormatting.Style.Spoiler) ? revealed : null);
                // A spoiler's links stay as hidden as its words until it is revealed
                if (piece.Style.HasFlag(TextFormatting.Style.Spoiler))
                {
                    // The span's own Foreground hides its text, but a Hyperlink sets its own
                    // Foreground, so each link is dimmed separately; the reveal handler in
                    // Container restores LinkBrush and the tooltip.
                    foreach (Hyperlink link in piecesInlines.OfType<Hyperlink>())
                    {
                        link.Foreground = SpoilerHidden;
                        link.ToolTip = null;
                    }
                }
            }
        }

        // Emoji become inline pictures (tooltip = the emoji's name) - text without an emoji stays as-is
        private static void AddWithEmoji(InlineCollection target,
            string text, bool links, double size, List<Image> hidden = null)
        {
            EmojiCatalog catalog = EmojiCatalog.Instance;
            // Without the catalog, or for empty text, the piece is handled as plain text with
            // links only.
            if (!catalog.Available ||
                text.Length == 0)
            {
                AddText(target, text, links);
                return;
            }
            foreach ((string plain, string image) in catalog.Split(text))
            {
                // A part the catalog gives no image for, or whose bytes PictureFor can't decode,
                // falls back to text so it still reads.
                ImageSource source = image == null ? null : PictureFor(image);
                if (source == null)
                {
                    AddText(target, plain, links);
                    continue;
                }
                // Sized against the text and centred on its line

                var picture = new Image
                {
                    Source = source,
                    Width = size,
                    Height = size,
                    Margin = new Thickness(1, 0, 1, 0),
                    ToolTip = catalog.Find(plain) is EmojiCatalog.Entry entry ?
                        ":" + entry.Name + ":" : null
                };
                // Fant gives smoother results when the bitmap is drawn at a size different from
                // its pixel size.
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.Fant);
                // Spoiler pictures start fully transparent and are registered so the reveal click
                // can set Opacity back to 1; they still take their space, so the bar keeps its
                // width.
                if (hidden != null)
                {
                    picture.Opacity = 0;
                    hidden.Add(picture);
                }
                target.Add(new InlineUIContainer(picture)
                {
                    BaselineAlignment = BaselineAlignment.Center,

                    // Carries the emoji text itself
                    Tag = plain
                });
            }
        }

        // Frozen brushes shared by all messages
        private static readonly Brush CodeBackground = Frozen(30, 33, 40);
        private static readonly Brush SpoilerHidden = Frozen(14, 16, 20);
        private static readonly Brush SpoilerShown = Frozen(43, 47, 56);
        /// <summary>
        /// The comma-separated family list is a fallback chain; WPF uses the first one installed.
        /// </summary>
        private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas, Courier New");

        // A frozen brush can be shared by every element
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // One Span per piece, carrying all of its styles together
        private static InlineCollection Container(
            InlineCollection root, double fontSize,
            TextFormatting.Style style, List<Image> hidden)
        {
            // Unstyled pieces go straight into the root collection with no Span, and the hidden
            // list is then never read.
            if (style == TextFormatting.Style.None)
            {
                return root;
            }

            var span = new Span();
            if (style.HasFlag(TextFormatting.Style.Bold))
            {
                span.FontWeight = FontWeights.Bold;
            }
            if (style.HasFlag(TextFormatting.Style.Italic))
            {
                span.FontStyle = FontStyles.Italic;
            }
            // One collection holds both decorations, so underline and strike can draw together.
            if (style.HasFlag(TextFormatting.Style.Underline) ||
                style.HasFlag(TextFormatting.Style.Strike))
            {
                var decorations = new TextDecorationCollection();
                if (style.HasFlag(TextFormatting.Style.Underline))
                {
                    decorations.Add(TextDecorations.Underline);
                }
                if (style.HasFlag(TextFormatting.Style.Strike))
                {
                    decorations.Add(TextDecorations.Strikethrough);
                }
                span.TextDecorations = decorations;
            }
            if (style.HasFlag(TextFormatting.Style.Code))
            {
                span.FontFamily = CodeFont;
                span.Background = CodeBackground;
                // Code is one point smaller but never below 10: 14 gives 13, and 10 stays 10.
                span.FontSize = Math.Max(10, fontSize - 1);
            }

            // Spoiler: a solid bar until clicked, which reveals the text and its emoji pictures
            if (style.HasFlag(TextFormatting.Style.Spoiler))
            {
                // Background and Foreground share one brush, so the glyphs blend into the bar.
                span.Background = SpoilerHidden;
                span.Foreground = SpoilerHidden;
                span.Cursor = Cursors.Hand;
                span.ToolTip = "Spoiler - click to show";
                // Ahead of a link inside it, so the first click reveals rather than opens
                span.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    // ToolTip doubles as the unrevealed flag: once it is cleared below, later
                    // clicks return without handling, so links inside then open normally.
                    if (span.ToolTip == null)
                    {
                        return;
                    }
                    // Clearing restores the inherited foreground rather than setting a fixed
                    // colour.
                    span.ClearValue(TextElement.ForegroundProperty);
                    foreach (Hyperlink link in span.Inlines.OfType<Hyperlink>())
                    {
                        link.Foreground = LinkBrush;
                        link.ToolTip = link.NavigateUri.AbsoluteUri;
                    }
                    span.Background = SpoilerShown;
                    span.ClearValue(FrameworkContentElement.CursorProperty);
                    span.ToolTip = null;
                    foreach (Image picture in hidden)
                    {
                        picture.Opacity = 1;
                    }

                    // Marking the preview event handled stops the first click from reaching a
                    // Hyperlink inside, so it doesn't navigate.
                    e.Handled = true;
                };
            }
            // The span is attached to root before its Inlines are returned, so callers fill it in
            // place.
            root.Add(span);
            return span.Inlines;
        }

        private static readonly Brush LinkBrush = MakeLinkBrush();

        private static Brush MakeLinkBrush()
        {
            var c = Color.FromRgb(0x5C, 0xC6, 0xFF);
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Plain text, with http(s) addresses as links opened in the browser
        private static void AddText(InlineCollection target,
            string text, bool links)
        {
            // A quick check: without "http" anywhere, no regex runs and the text becomes a single
            // Run.
            if (!links ||
                text.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0)
            {
                target.Add(new Run(text));
                return;
            }
            int at = 0;
            foreach (Match match in WebAddress.Matches(text))
            {

                // Punctuation that closes a sentence isn't part of the link
                string address = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '\'', '"');
                if (address.Length < 10 ||
                    !Uri.TryCreate(address, UriKind.Absolute, out Uri uri) ||
                    uri.Scheme is not ("http" or "https"))
                {
                    continue;
                }
                // Text between the previous link's end and this match becomes a plain Run.
                if (match.Index > at)
                {
                    target.Add(new Run(text[at..match.Index]));
                }
                var link = new Hyperlink(new Run(address))
                {
                    NavigateUri = uri,
                    Foreground = LinkBrush,
                    ToolTip = uri.AbsoluteUri,
                    Cursor = Cursors.Hand
                };
                link.RequestNavigate += (_, e) =>
                {
                    try
                    {
                        // With UseShellExecute the address is handed to the shell's default
                        // handler; any failure there is swallowed.
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch
                    {
                        // Malformed address - leave it
                    }
                    // Marked handled in every case, failure included.
                    e.Handled = true;
                };
                target.Add(link);
                at = match.Index + address.Length;
            }
            if (at < text.Length)
            {
                target.Add(new Run(text[at..]));
            }
        }

        private static readonly Regex WebAddress = new(
            @"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Keyed by image name with ordinal comparison; null results are stored too, so a missing
        /// or undecodable image isn't retried.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Pictures = new(StringComparer.Ordinal);

        // A frozen picture of the emoji, cached - null when the catalog has no image or it can't be decoded
        public static ImageSource PictureFor(string imageName)
        {
            if (Pictures.TryGetValue(imageName, out ImageSource cached))
            {
                return cached;
            }
            ImageSource produced = null;
            byte[] bytes = EmojiCatalog.Instance.ImageBytes(imageName);
            if (bytes != null)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads all the bytes during EndInit, so the MemoryStream isn't needed
                    // afterwards, and freezing lets one image be shared by every emoji element.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = new MemoryStream(bytes);
                    image.EndInit();
                    image.Freeze();
                    produced = image;
                }
                catch
                {
                    // Any decode failure is cached as null, and the caller then shows the emoji as
                    // text.
                    produced = null;
                }
            }
            Pictures[imageName] = produced;
            return produced;
        }
    }
}
