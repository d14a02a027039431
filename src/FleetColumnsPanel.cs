using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Mivovo
{
    // A single StackPanel only lines up when its buttons happen to share one width; a tiling WrapPanel
    // keeps uniform tiles but cannot fill a row it ended up alone on. This sits between the two: every
    // column takes the width of its own widest tile, the column count follows the space, and every
    // row takes the height of its own tallest tile.
    public sealed class FleetColumnsPanel : Panel
    {
        // Least space between columns; Measure takes more columns only while this gap still fits.
        public double MinGap { get; set; } = 28;

        // Upper bound on the column count, however much space there is.
        public int MostColumns { get; set; } = 10;

        // Columns chosen at Measure and their widths and line heights; set in Measure before Arrange.
        // Columns may be fewer than MostColumns.
        private int _columns = 1;
        private double[] _columnWidths = [];
        private double[] _rowHeights = [];

        /// <summary>
        /// Collapsed children take no slot. Hidden ones still keep theirs.
        /// </summary>
        private List<UIElement> Lines() =>
            InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

        protected override Size MeasureOverride(Size availableSize)
        {
            List<UIElement> lines = Lines();
            // Tiles are measured at their natural size
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            if (lines.Count == 0)
            {
                _columns = 1;
                _columnWidths = [];
                _rowHeights = [];
                return new Size(0, 0);
            }

            // The most columns that still keep the gap, down to one
            double available = availableSize.Width;
            for (int want = System.Math.Min(MostColumns, lines.Count); want >= 1; want--)
            {
                var widths = new double[want];
                for (int i = 0; i < lines.Count; i++)
                {
                    // Tiles fill row by row, so tile i lands in column i % want, and each column
                    // keeps its widest tile.
                    widths[i % want] = System.Math.Max(widths[i % want], lines[i].DesiredSize.Width);
                }
                // Accepting one column even when it overflows means the loop always sets _columns
                // and _columnWidths. Example: widths 100, 120 and 80 with a gap of 28 need 356 for
                // three columns.
                if (widths.Sum() + (want - 1) * MinGap <= available || want == 1)
                {
                    _columns = want;
                    _columnWidths = widths;
                    break;
                }
            }
            // This division rounds up. Seven tiles in three columns give three rows, and the last
            // row holds one tile.
            int rows = (lines.Count + _columns - 1) / _columns;
            _rowHeights = new double[rows];
            for (int i = 0; i < lines.Count; i++)
            {
                _rowHeights[i / _columns] = System.Math.Max(_rowHeights[i / _columns], lines[i].DesiredSize.Height);
            }
            double width = _columnWidths.Sum() + (_columns - 1) * MinGap;
            // Measure cannot return an infinite width, so the natural width is returned in that
            // case.
            return new Size(double.IsInfinity(available) ? width : System.Math.Min(available, width),
                            _rowHeights.Sum());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            List<UIElement> lines = Lines();
            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    // Collapsed children are still arranged, with an empty rect.
                    child.Arrange(default);
                }
            }
            if (lines.Count == 0)
            {
                return finalSize;
            }

            // A wider panel than the tiles gets wider gaps
            double gap = _columns > 1 ? System.Math.Max(MinGap, (finalSize.Width - _columnWidths.Sum()) / (_columns - 1)) : 0;
            // The first column starts at zero. If the panel is 500 wide, the tiles sum to 300 and
            // there are three columns, each gap is 100.
            var starts = new double[_columns];
            for (int i = 1; i < _columns; i++)
            {
                starts[i] = starts[i - 1] + _columnWidths[i - 1] + gap;
            }
            double y = 0;
            for (int row = 0; row < _rowHeights.Length; row++)
            {
                for (int col = 0; col < _columns; col++)
                {
                    int index = row * _columns + col;
                    // The last row may hold fewer tiles than there are columns.
                    if (index >= lines.Count)
                    {
                        break;
                    }
                    lines[index].Arrange(new Rect(starts[col], y, _columnWidths[col], _rowHeights[row]));
                }
                y += _rowHeights[row];
            }
            return finalSize;
        }
    }
}
