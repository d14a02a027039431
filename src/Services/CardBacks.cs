using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mivovo.Services;

/// <summary>
/// Custom card-back patterns shared by every card-drawing canvas. Each player's chosen pattern (a name from the
/// bundled set in Assets/cards) is drawn over the row's colour. Canvases build a card brush through Make() or
/// BrushFor().
/// </summary>
public static class CardBacks
{
    /// Every bundled pattern, in picker order.
    public static readonly (string Name, string Label)[] All =
    {
        ("usa", "Stars & Stripes"), ("uk", "Union Jack"), ("wales", "Welsh Dragon"),
        ("starship", "Starship"), ("spacefish", "Space Fish"), ("rainbow", "Rainbow"), ("frog", "Frog"),
        ("tacos", "Tacos"), ("synthwave", "Synthwave"), ("skycity", "Sky City"), ("ocean", "Ocean"),
        ("ember", "Ember"), ("gold", "Gold"), ("hexgrid", "Hex Grid"), ("circuit", "Circuit"), ("camo", "Camo"),
    };

    /// Username → pattern name.
    public static Dictionary<string, string> ByUsername { get; private set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// Replace the whole map. Returns whether the map changed, so the caller knows to repaint.
    public static bool Set(Dictionary<string, string> cards)
    {
        // Duplicate keys differing only in case make this constructor throw, since the copy
        // ignores case like ByUsername.
        var fresh = new Dictionary<string, string>(cards, StringComparer.OrdinalIgnoreCase);
        // Same count plus every entry found with an equal value means the maps match, so nothing
        // needs repainting. Keys compare ignoring case, but values compare exactly.
        if (fresh.Count == ByUsername.Count
            && fresh.All(kv => ByUsername.TryGetValue(kv.Key, out var cur) && cur == kv.Value))
            return false;
        // Swap in a new map instead of editing the old one, so a reader holding the old reference
        // never sees a half-applied change.
        ByUsername = fresh;
        return true;
    }

    /// Set or clear one player's pattern.
    /// <param name="name">Pattern name; null/empty removes the entry.</param>
    public static void SetOne(string username, string? name)
    {
        if (string.IsNullOrWhiteSpace(username)) return;
        // Copy then swap, for the same reason as in Set.
        var fresh = new Dictionary<string, string>(ByUsername, StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(name)) fresh.Remove(username.Trim());
        else fresh[username.Trim()] = name;
        ByUsername = fresh;
    }

    /// The pattern name chosen for a player, or null for the default plain backs.
    public static string? NameFor(string username) =>
        string.IsNullOrWhiteSpace(username) ? null
            : ByUsername.TryGetValue(username.Trim(), out var n) ? n : null;

    /// The brush for a player's card — the pattern drawn over <paramref name="rowColor"/>, or the plain colour
    /// for a player without one.
    public static Brush BrushFor(string? username, Color rowColor) =>
        Make(NameFor(username), rowColor);

    /// The brush for a pattern NAME over a base colour, cached per (name, rowColor) so repeated
    /// `Background` writes are a lookup.
    public static Brush Make(string? name, Color rowColor)
    {
        if (string.IsNullOrEmpty(name)) return Plain(rowColor);
        var key = (name, rowColor);
        if (Made.TryGetValue(key, out var cached)) return cached;

        var src = Picture(name);
        Brush brush;
        if (src == null)
        {
            brush = Plain(rowColor);
        }
        else
        {
            var w = Width;
            var h = Height;
            var bounds = new Rect(0, 0, w, h);
            var group = new DrawingGroup();
            // The colour fill sits under the picture, so transparent pixels show the row colour.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(rowColor), null, new RectangleGeometry(bounds)));
            group.Children.Add(new ImageDrawing(src, bounds));
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
            // The drawing is 800×100. On a 200×100 card, UniformToFill gives scale max(200/800,
            // 100/100) = 1, and right alignment shows only the rightmost 200 units.
            brush = new DrawingBrush(group)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Right,
                AlignmentY = AlignmentY.Center,
            };
        }
        // Frozen brushes are immutable, so one cached instance can be shared by every canvas.
        brush.Freeze();
        Made[key] = brush;
        return brush;
    }

    private const double Width = 800;
    private const double Height = 100;

    private static Brush Plain(Color rowColor)
    {
        if (PlainBrushes.TryGetValue(rowColor, out var cached)) return cached;
        var b = new SolidColorBrush(rowColor);
        b.Freeze();
        PlainBrushes[rowColor] = b;
        return b;
    }

    /// The pattern image, or null if it's missing or unreadable (Make then falls back to `Plain`).
    private static BitmapSource? Picture(string name)
    {
        if (Pictures.TryGetValue(name, out var cached)) return cached;
        BitmapSource? src = null;
        try
        {
            // Only bundled names are turned into file paths. Any other name caches as null and
            // draws plain.
            if (All.Any(c => c.Name == name))
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "cards", name + ".png");
                if (File.Exists(path))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes everything at EndInit and does not keep the file open.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(path);
                    // A bad decode throws here, so EndInit sits inside the try too.
                    bmp.EndInit();
                    bmp.Freeze();
                    src = bmp;
                }
            }
        }
        catch { src = null; }
        // Failures are cached too, so a missing or bad file is tried only once.
        Pictures[name] = src;
        return src;
    }

    private static readonly Dictionary<string, BitmapSource?> Pictures = new();
    private static readonly Dictionary<(string name, Color rowColor), Brush> Made = new();
    private static readonly Dictionary<Color, Brush> PlainBrushes = new();
}
