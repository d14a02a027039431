using System.Windows;
using System.Windows.Controls;

namespace Mivovo;

/// A panel that packs children by their ModuleGrid.Size into mosaic tiles across a
/// three-unit-wide column grid. One unit is SmallWidth x SmallHeight before stretching
public sealed class ModuleGrid : Panel
{
    public const double SmallWidth = 310;
    public const double SmallHeight = 200;

    public const double Gap = 14;

    private const int Columns = 3;

    public static readonly DependencyProperty SizeProperty = DependencyProperty.RegisterAttached(
        "Size", typeof(ModuleSize), typeof(ModuleGrid),
        new FrameworkPropertyMetadata(ModuleSize.Small, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static ModuleSize GetSize(DependencyObject element)
    {
        return (ModuleSize)element.GetValue(SizeProperty);
    }

    public static void SetSize(DependencyObject element, ModuleSize value)
    {
        element.SetValue(SizeProperty, value);
    }

    /// Column and row span a size takes in the column grid, a height of 0 means a
    /// full-width tile in a band of its own at its natural height
    private static (int width, int height) Span(ModuleSize size)
    {
        return size switch
        {
            ModuleSize.Medium => (2, 1),
            ModuleSize.Large => (3, 2),
            ModuleSize.Wide => (3, 0),
            ModuleSize.Tall => (1, 2),
            ModuleSize.Square => (2, 2),
            ModuleSize.Icon => (1, 1),
            _ => (1, 1)
        };
    }

    /// Width of one unit given the available width -- stretches with the room there is,
    /// kept within MinUnitWidth and MaxUnitWidth
    private double UnitWidth(double available)
    {
        if (double.IsInfinity(available) || double.IsNaN(available))
            return SmallWidth;
        return Math.Clamp((available - 2 * Gap) / Columns, MinUnitWidth, MaxUnitWidth);
    }

    /// First-fit mosaic layout: tiles fill the three columns row by row, a full-width
    /// tile closes the current band and takes one of its own
    private List<(UIElement element, Rect rect)> Layout(double availableWidth, bool measure)
    {
        var unitWidth = UnitWidth(availableWidth);
        var unitHeight = unitWidth * SmallHeight / SmallWidth;
        var fullWidth = Columns * unitWidth + 2 * Gap;
        var slots = new List<(UIElement element, Rect rect)>();
        double top = 0;
        var taken = new List<bool[]>();
        double BandHeight() => taken.Count == 0
            ? 0
            : taken.Count * unitHeight + (taken.Count - 1) * Gap;
        //incremental first-fit scan: positions only move forward, so each cell's
        //fits-check continues where the previous one stopped
        int scanRow = 0, scanCol = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                if (measure) child.Measure(new Size(0, 0));
                continue;
            }
            var (cw, ch) = Span(GetSize(child));
            if (ch == 0)
            {
                //a full-width tile goes into its own band -- packing it into a shared
                //band would stretch the unrelated tiles beside it
                if (taken.Count > 0)
                    top += BandHeight() + Gap;
                taken.Clear();
                scanRow = scanCol = 0;
                if (measure) child.Measure(new Size(fullWidth, double.PositiveInfinity));
                var fh = child.DesiredSize.Height;
                slots.Add((child, new Rect(0, top, fullWidth, fh)));
                //the gap is part of each band's height, so consecutive full-width tiles
                //(and a following mosaic band) keep it
                top += fh + Gap;
            }
            else
            {
                var row = scanRow;
                var col = scanCol;
                while (true)
                {
                    if (col + cw > Columns)
                    {
                        row++;
                        col = 0;
                        continue;
                    }
                    bool fits = true;
                    for (int dr = row; dr < row + ch && fits; dr++)
                        for (int dc = col; dc < col + cw && fits; dc++)
                            if (dr < taken.Count && taken[dr][dc]) fits = false;
                    if (fits) break;
                    col++;
                }
                while (taken.Count < row + ch)
                    taken.Add(new bool[Columns]);
                for (int dr = row; dr < row + ch; dr++)
                    for (int dc = col; dc < col + cw; dc++)
                        taken[dr][dc] = true;
                scanRow = row;
                scanCol = col + cw;
                var rect = new Rect(
                    col * (unitWidth + Gap),
                    top + row * (unitHeight + Gap),
                    cw * unitWidth + (cw - 1) * Gap,
                    ch * unitHeight + (ch - 1) * Gap);
                if (measure) child.Measure(rect.Size);
                slots.Add((child, rect));
            }
        }
        return slots;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var slots = Layout(availableSize.Width, true);
        var fullWidth = slots.Count == 0
            ? 0
            : Columns * UnitWidth(availableSize.Width) + 2 * Gap;
        var bottom = slots.Count == 0 ? 0 : slots.Max(p => p.rect.Bottom);
        return new Size(fullWidth, bottom);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var (element, rect) in Layout(finalSize.Width, false))
            element.Arrange(rect);
        return finalSize;
    }

    /// Bounds for the width of one unit
    public double MinUnitWidth { get; set; } = 150;
    public double MaxUnitWidth { get; set; } = 430;
}
