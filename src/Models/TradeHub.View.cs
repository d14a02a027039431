namespace Mivovo.Models;

/// <summary>The Trade Hub's colours, beside <see cref="TradeText"/>'s wording.</summary>
public static partial class TradeText
{
    /// <summary>
    /// Frozen brushes are read-only, and WPF lets them be shared across threads and elements. Every
    /// static below is one instance used everywhere, so each must be frozen.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The colours are given as RGB bytes, each 0-255.
    /// </summary>
    public static readonly System.Windows.Media.Brush SellingBadge = Frozen(109, 78, 216);
    public static readonly System.Windows.Media.Brush BuyingBadge = Frozen(31, 158, 143);
    public static readonly System.Windows.Media.Brush CardBorder = Frozen(75, 58, 158);
    public static readonly System.Windows.Media.Brush CardBackground = Frozen(22, 26, 36);
    public static readonly System.Windows.Media.Brush PictureBackground = Frozen(16, 19, 26);
    public static readonly System.Windows.Media.Brush Soft = Frozen(141, 148, 163);
    public static readonly System.Windows.Media.Brush Accent = Frozen(142, 161, 255);
}
