using System.Windows.Controls;

namespace Mivovo;

/// Keeps a transcript stuck to the bottom while new content arrives -- follows growth
/// while you are at the bottom, stops following when you scroll up. Being within
/// NearEnough of the end still counts as the bottom
internal sealed class StickyScroll
{
    private const double NearEnough = 40;

    public bool Stuck { get; private set; } = true;

    private readonly ScrollViewer _viewer;

    public StickyScroll(ScrollViewer viewer)
    {
        _viewer = viewer;
        viewer.ScrollChanged += (_, e) =>
        {
            // Growth or a resize re-pins only while stuck; the ScrollToEnd it causes arrives with
            // the extent change, so it never unsticks.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
            {
                if (Stuck)
                    _viewer.ScrollToEnd();
            }
            else if (e.VerticalChange != 0)
                Stuck = _viewer.VerticalOffset >= _viewer.ScrollableHeight - NearEnough;
        };
    }

    public void ToBottom()
    {
        Stuck = true;
        _viewer.ScrollToEnd();
    }
}
