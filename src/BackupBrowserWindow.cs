/*
 * Handles a failing system WebView2 by offering to download MIVOVO's own copy of the engine and
 * switching to it. OfferAsync fetches the manifest, asks the user, then shows this borderless
 * progress window while BackupBrowser.DownloadAsync runs. When the download returns, it closes the
 * window and on success sets BackupBrowser.InUse. One cancellation source is shared by the Cancel
 * button, the window's Closing handler and the download. The _done flag lets OfferAsync itself
 * close the window once the download has finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Services;

namespace Mivovo
{
    // The "Chromium engine is missing" dialog's other half: rather than just telling someone to go and
    // install something, offer to fetch MIVOVO's own copy (BackupBrowser) and carry on.
    public sealed class BackupBrowserWindow : Window
    {
        private readonly TextBlock _status;
        private readonly ProgressBar _bar;
        /// <summary>
        /// Its token goes to DownloadAsync; both the Cancel button and any attempt to close the
        /// window cancel it.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new();
        /// <summary>
        /// Set by OfferAsync just before Close, so the Closing handler lets that close through
        /// instead of cancelling it.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Total download size from the manifest, used as the denominator for the progress
        /// fraction.
        /// </summary>
        private readonly long _size;

        // True once MIVOVO's own engine is downloaded and BackupBrowser.InUse is set; false if there was
        // nothing to offer, the user declined, the download was cancelled or it failed.
        public static async Task<bool> OfferAsync(Window? owner, string why, Action<string>? log = null)
        {
            // A null manifest means there is nothing to download; availability is a reason phrase
            // spliced mid-sentence into the message and the log.
            var (manifest, availability) = await BackupBrowser.GetManifestAsync();
            if (manifest == null)
            {
                log?.Invoke("no download of MIVOVO's own WebView2 to offer: " + availability);
                Ask(owner, why + "\n\nMIVOVO can usually download its own copy of the browser engine in this case, but " + availability +
                    ".\n\nYou can also fix Windows' copy: search for \"WebView2 Runtime\" (developer.microsoft.com/microsoft-edge/webview2), install the Evergreen version, restart your PC, then try again.", MessageBoxButton.OK);
                return false;
            }

            // Megabytes are rounded, with a floor of 1: 157_286_400 bytes shows as 150 MB, while
            // 300_000 bytes rounds to 0 and is shown as 1.
            var sizeMb = Math.Max(1, (int)Math.Round(manifest.Size / 1_048_576.0));
            if (Ask(owner, why + "\n\nThis is a problem with Windows' copy of Microsoft's browser engine (WebView2), not with MIVOVO - Discord isn't affected because it carries its own.\n\n" +
                $"MIVOVO can do the same: download its own copy of the engine (about {sizeMb} MB, once) and use that " +
                "for screen sharing from now on.\n\nDownload it now?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }

            var window = new BackupBrowserWindow(manifest);
            // The owner is used only once loaded; otherwise the window centres on screen,
            // overriding the CenterOwner set in the constructor.
            if (owner != null && owner.IsLoaded) window.Owner = owner; else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();

            // A Progress created here on the UI thread posts each report back to it, so
            // ShowProgress can update controls; a null result means success, any other value is
            // the reason for failure.
            var failure = await BackupBrowser.DownloadAsync(manifest, new Progress<long>(window.ShowProgress), window._cancel.Token, log);
            window._done = true;
            window.Close();

            if (failure != null)
            {
                // Cancellation is recognised by exact text, so a cancelled download returns false
                // without an error box.
                if (failure != "the download was cancelled") Ask(owner, "MIVOVO's own browser engine couldn't be set up: " + failure + ".", MessageBoxButton.OK);
                return false;
            }
            BackupBrowser.InUse = true;
            return true;
        }

        /// <summary>
        /// Parents the message box to the owner only when that window is loaded; otherwise it is
        /// shown unowned.
        /// </summary>
        private static MessageBoxResult Ask(Window? owner, string text, MessageBoxButton buttons)
            => owner != null && owner.IsLoaded
                ? MessageBox.Show(owner, text, "MIVOVO", buttons, MessageBoxImage.Information)
                : MessageBox.Show(text, "MIVOVO", buttons, MessageBoxImage.Information);

        /// <summary>
        /// Builds a topmost, borderless, transparent window sized to its content, whose visible
        /// frame is a rounded, shadowed Border.
        /// </summary>
        private BackupBrowserWindow(BackupBrowser.Manifest manifest)
        {
            _size = manifest.Size;
            Title = "MIVOVO";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = true;
            Topmost = true;
            FontFamily = new FontFamily("Segoe UI");

            var muted = new SolidColorBrush(Color.FromRgb(155, 162, 177));
            var panel = new StackPanel { Width = 380 };
            panel.Children.Add(new TextBlock { Text = "Getting MIVOVO's browser engine", Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock
            {
                Text = "For screen sharing - once, then it's kept. You can carry on using MIVOVO meanwhile.",
                Foreground = muted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 14)
            });
            // The bar runs from 0 to 1 to match the fraction computed in ShowProgress.
            _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Value = 0, Foreground = new SolidColorBrush(Color.FromRgb(88, 101, 242)),
                Background = new SolidColorBrush(Color.FromRgb(43, 48, 64)), BorderThickness = new Thickness(0) };
            panel.Children.Add(_bar);
            _status = new TextBlock { Text = "Starting...", Foreground = muted, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_status);
            var cancel = new Button { Content = "Cancel", MinWidth = 84, Height = 30, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(43, 48, 64)), Cursor = System.Windows.Input.Cursors.Hand };
            // Cancel only signals the token; the window closes when DownloadAsync returns to
            // OfferAsync.
            cancel.Click += (_, _) => _cancel.Cancel();
            panel.Children.Add(cancel);

            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 33, 41)), BorderBrush = new SolidColorBrush(Color.FromRgb(52, 58, 72)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(18),
                Padding = new Thickness(24, 20, 24, 18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.55, Color = Colors.Black },
                Child = panel
            };
            ((Border)Content).MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };

            // Closing the window (X, or something else taking it) while the download's still going must
            // cancel it rather than leaving a background download with nothing visible left to show.
            Closing += (_, e) => { if (!_done) { _cancel.Cancel(); e.Cancel = true; } };
        }

        /// <summary>
        /// For a 150 MB (157_286_400 byte) manifest and 52_428_800 bytes received, pct is 0.333 and
        /// the text reads "50 of 150 MB · 33%"; megabytes use integer division, and a size of 0
        /// keeps the bar at 0.
        /// </summary>
        private void ShowProgress(long bytes)
        {
            var pct = _size > 0 ? Math.Min(1.0, (double)bytes / _size) : 0;
            _bar.Value = pct;
            // Once the fraction reaches 1, every byte has arrived and the text switches to the
            // checking and unpacking stage.
            _status.Text = pct >= 1 ? "Checking and unpacking..." : $"{bytes / 1_048_576} of {_size / 1_048_576} MB  ·  {pct:P0}";
        }
    }
}
