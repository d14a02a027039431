/*
 * Stands in for the system message box with a dark, chrome-less WPF dialog. Every Show overload
 * funnels into the six-argument Show. That Show falls back to the plain system box when there is
 * no usable UI thread, or when building or showing the custom dialog throws. OwnerFor picks a
 * visible owner so the dialog never parents to a hidden or minimized window. The nested MivovoBox
 * builds its title bar, body and button row in code and records the chosen answer in a field. Ask
 * returns that field once the modal loop ends, and any close without a click returns the escape
 * answer.
 */
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;

namespace Mivovo
{
    /// <summary>
    /// Inside namespace Mivovo this type is found before any imported MessageBox, so unqualified
    /// calls land here.
    /// </summary>
    public static class MessageBox
    {
        // The signatures below drop in over System.Windows.MessageBox call-for-call, so the
        // whole app picks up the dark dialog without a single call-site change.

        public static MessageBoxResult Show(string text) => Show(null, text, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        /// <summary>
        /// Overloads without a caption use "MIVOVO", and those without an icon or default pass
        /// None; the dialog then focuses its first button.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption) => Show(null, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) => Show(null, text, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(null, text, caption, button, icon, MessageBoxResult.None);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => Show(null, text, caption, button, icon, defaultResult);

        public static MessageBoxResult Show(Window? owner, string text) => Show(owner, text, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(Window? owner, string text, string caption) => Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button) => Show(owner, text, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon) => Show(owner, text, caption, button, icon, MessageBoxResult.None);

        public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            var app = Application.Current;

            // No UI thread to draw on (background thread, or the app is already shutting
            // down), so the plain system box answers instead.
            if (app == null || app.Dispatcher.HasShutdownStarted || !app.Dispatcher.CheckAccess())
                return Plain(owner, text, caption, button, icon, defaultResult);

            try
            {
                // Null text becomes empty and a null caption becomes "MIVOVO", the same
                // substitutions Plain makes.
                var box = new MivovoBox(OwnerFor(owner), text ?? "", caption ?? "MIVOVO", button, icon, defaultResult);
                // Ask blocks inside ShowDialog until the box closes, then returns the recorded
                // answer.
                return box.Ask();
            }
            catch
            {
                // The custom window is the nicety, real MessageBox is the guarantee, a dialog
                // must always answer.
                return Plain(owner, text, caption, button, icon, defaultResult);
            }
        }

        /// <summary>
        /// Passes the owner to the system box only once it has loaded. If that call throws, it
        /// retries once without an owner, and a throw from the retry reaches the caller.
        /// </summary>
        private static MessageBoxResult Plain(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            try
            {
                return owner != null && owner.IsLoaded
                    ? System.Windows.MessageBox.Show(owner, text ?? "", caption ?? "MIVOVO", button, icon, defaultResult)
                    : System.Windows.MessageBox.Show(text ?? "", caption ?? "MIVOVO", button, icon, defaultResult);
            }
            catch
            {
                return System.Windows.MessageBox.Show(text ?? "", caption ?? "MIVOVO", button, icon, defaultResult);
            }
        }

        /// <summary>The dialog owns a real fallback chain.</summary>
        /// <remarks>
        /// If the dialog always owned Application.Current.MainWindow, a box raised while
        /// another window was in front could land behind it and wait for a click on a window
        /// the user is not on. The dialog owns the window in front instead.
        /// </remarks>
        private static Window? OwnerFor(Window? given)
        {
            // A caller-supplied owner wins only while Alive; a dead one is skipped, not used.
            if (Alive(given)) return given;

            var app = Application.Current;
            if (app == null) return null;

            // The window in front, except our own boxes, a dialog must never own a dialog.
            var focused = app.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w is not MivovoBox);
            // Without a live active window, the main window is the last choice.
            if (Alive(focused)) return focused;

            // Null leads MivovoBox to center on screen and stay topmost instead of centering on an
            // owner.
            return Alive(app.MainWindow) ? app.MainWindow : null;
        }

        // A hidden or minimized owner would parent the dialog invisibly, a hung flow with no
        // box on screen.
        internal static bool Alive(Window? w) =>
            w != null && w.IsLoaded && w.IsVisible && w.WindowState != WindowState.Minimized;

        // ===================================================================== the dialog itself

        private sealed class MivovoBox : Window
        {
            /// <summary>
            /// Frozen brushes are immutable, so one static instance can be shared by every box.
            /// </summary>
            private static Brush Frozen(byte r, byte g, byte b)
            {
                var brush = new SolidColorBrush(MediaColor.FromRgb(r, g, b));
                brush.Freeze();
                return brush;
            }

            private static readonly Brush Card = Frozen(30, 33, 41);
            private static readonly Brush Edge = Frozen(52, 58, 72);
            private static readonly Brush Footer = Frozen(24, 27, 33);
            private static readonly Brush Words = Frozen(220, 223, 228);
            private static readonly Brush Quiet = Frozen(141, 148, 163);

            private static readonly Brush Blue = Frozen(88, 101, 242);
            private static readonly Brush Red = Frozen(237, 66, 69);
            private static readonly Brush Amber = Frozen(240, 178, 50);
            private static readonly Brush Secondary = Frozen(43, 48, 64);

            private readonly MessageBoxImage _icon;
            /// <summary>
            /// Starts as the escape answer, so a close that comes from no button click returns that
            /// answer.
            /// </summary>
            private MessageBoxResult _result;
            /// <summary>
            /// Escape, the close button and any close without a click all answer with this value.
            /// </summary>
            private readonly MessageBoxResult _escapeResult;
            /// <summary>
            /// The button for the focused answer, given keyboard focus once the window has loaded.
            /// </summary>
            private Button? _focusFirst;

            public MivovoBox(Window? owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult)
            {
                _icon = icon;

                Title = caption;
                WindowStyle = WindowStyle.None;
                // AllowsTransparency only works with WindowStyle.None, set just above; with the
                // transparent background, it lets the rounded card and its shadow show.
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ResizeMode = ResizeMode.NoResize;
                SizeToContent = SizeToContent.WidthAndHeight;
                FontFamily = new FontFamily("Segoe UI");
                UseLayoutRounding = true;

                // With an owner the box centers on it and stays off the taskbar; without one it
                // centers on screen and stays topmost so it cannot sit behind other windows.
                if (owner != null)
                {
                    Owner = owner;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    ShowInTaskbar = false;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    Topmost = true;
                    WindowIcon.Apply(this);
                }

                var choices = Choices(buttons);
                // The escape answer prefers Cancel, then No, then OK: YesNoCancel and OKCancel
                // give Cancel, YesNo gives No, OK gives OK.
                _escapeResult = choices.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
                              : choices.Contains(MessageBoxResult.No) ? MessageBoxResult.No
                              : MessageBoxResult.OK;
                _result = _escapeResult;
                // A default not among the choices, such as the None from the short overloads,
                // falls back to the first choice; YesNo with None focuses Yes.
                var focusedResult = choices.Contains(defaultResult) ? defaultResult : choices[0];

                // --------------------------------------------------------- the title bar
                // No OS title bar (window is chrome-less), so the window is dragged from
                // here, and the app icon sits at its left.

                var bar = new DockPanel
                {
                    Margin = new Thickness(14, 10, 8, 0),
                    Background = Brushes.Transparent
                };
                // DragMove throws if the button is released before it runs, so that failure is
                // swallowed.
                bar.MouseLeftButtonDown += (_, e) =>
                {
                    if (e.ButtonState == MouseButtonState.Pressed)
                    {
                        try { DragMove(); } catch { }
                    }
                };

                // Not focusable, so Tab and Enter stay among the answer buttons; a click answers
                // exactly as Escape does.
                var close = new Button
                {
                    Width = 28,
                    Height = 28,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Focusable = false,
                    ToolTip = "Close",
                    Content = new Path
                    {
                        Data = Geometry.Parse("M0,0 L10,10 M10,0 L0,10"),
                        Stroke = Quiet,
                        StrokeThickness = 1.6,
                        Width = 10,
                        Height = 10
                    }
                };
                close.Click += (_, _) => Answer(_escapeResult);
                DockPanel.SetDock(close, Dock.Right);
                bar.Children.Add(close);

                // Returns null when the icon cannot be loaded, and the bar then shows only caption
                // and close button.
                var appIcon = AppIcon();
                if (appIcon != null)
                {
                    DockPanel.SetDock(appIcon, Dock.Left);
                    bar.Children.Add(appIcon);
                }

                // As the last child of the DockPanel, the caption fills the space left between
                // icon and close button and trims with an ellipsis.
                bar.Children.Add(new TextBlock
                {
                    Text = caption,
                    Foreground = Quiet,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                // ------------------------------------------------------------- the words

                var body = new DockPanel { Margin = new Thickness(22, 10, 26, 20) };

                // Icons with no mark, such as None, leave the text at the body's left edge.
                var sign = Sign(icon);
                if (sign != null)
                {
                    DockPanel.SetDock(sign, Dock.Left);
                    body.Children.Add(sign);
                }

                // Messages taller than 380 pixels scroll; the text wraps between 220 and 400 wide,
                // so long text grows the box downward, not sideways.
                body.Children.Add(new ScrollViewer
                {
                    MaxHeight = 380,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock
                    {
                        Text = text,
                        Foreground = Words,
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 21,
                        MinWidth = 220,
                        MaxWidth = 400
                    }
                });

                // --------------------------------------------------------- the buttons

                var warn = icon == MessageBoxImage.Warning || icon == MessageBoxImage.Stop;
                // Only a Warning or Stop box with more than one button paints its focused button
                // red; a lone OK on a warning stays blue.
                var danger = warn && choices.Length > 1;

                var row = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };

                foreach (var choice in choices)
                {
                    // Exactly one button is primary because focusedResult is always one of the
                    // choices; it takes Enter through IsDefault.
                    bool primary = choice == focusedResult;
                    var button = new Button
                    {
                        Content = Label(choice),
                        MinWidth = 84,
                        Height = 32,
                        Padding = new Thickness(16, 0, 16, 0),
                        Margin = new Thickness(8, 0, 0, 0),
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        Cursor = Cursors.Hand,
                        Background = primary ? (danger ? Red : Blue) : Secondary,
                        IsDefault = primary,
                        IsCancel = choice == _escapeResult && choices.Length > 1 // a lone OK does not also listen to Escape
                    };
                    var answer = choice;
                    button.Click += (_, _) => Answer(answer);
                    row.Children.Add(button);
                    // Remembered so Loaded can focus it; focus waits until the button is in the
                    // visual tree.
                    if (primary) _focusFirst = button;
                }

                var footer = new Border
                {
                    Background = Footer,
                    CornerRadius = new CornerRadius(0, 0, 10, 10),
                    Padding = new Thickness(16, 12, 16, 12),
                    Child = row
                };

                // ----------------------------------------------------------------- layout

                var inner = new DockPanel { LastChildFill = true };
                // Bar and footer are docked and added before the body, so with LastChildFill the
                // body takes the middle; adding it earlier would make it fill first.
                DockPanel.SetDock(bar, Dock.Top);
                DockPanel.SetDock(footer, Dock.Bottom);
                inner.Children.Add(bar);
                inner.Children.Add(footer);
                inner.Children.Add(body);

                // The 18-pixel margin leaves room in the transparent window for the drop shadow to
                // draw, and MinWidth keeps short messages from a narrow card.
                Content = new Border
                {
                    Background = Card,
                    BorderBrush = Edge,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(18),
                    MinWidth = 340,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 24,
                        ShadowDepth = 4,
                        Opacity = 0.55,
                        Color = Colors.Black
                    },
                    Child = inner
                };

                PreviewKeyDown += (_, e) =>
                {
                    // Escape answers through the box's own cancel path, which also covers
                    // the boxes whose lone button does not listen to Escape.
                    if (e.Key == Key.Escape)
                    {
                        // Marking the key handled keeps it from going on to the focused element
                        // after the box has closed.
                        e.Handled = true;
                        Answer(_escapeResult);
                    }
                };

                // Focus and sound wait for Loaded, when the window is on screen and its buttons
                // exist.
                Loaded += (_, _) =>
                {
                    _focusFirst?.Focus();
                    Sound();
                };
            }

            public MessageBoxResult Ask()
            {
                // Returns only after Answer or any other close ends the modal loop.
                ShowDialog();
                return _result;
            }

            /// <summary>
            /// Every answer button, the close button and Escape end here; Close ends ShowDialog in
            /// Ask.
            /// </summary>
            private void Answer(MessageBoxResult result)
            {
                _result = result;
                Close();
            }

            /// <summary>
            /// Array order is the left-to-right button order; OK and any other value give a single
            /// OK button.
            /// </summary>
            private static MessageBoxResult[] Choices(MessageBoxButton buttons) => buttons switch
            {
                MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
                MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
                MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
                _ => new[] { MessageBoxResult.OK },
            };

            private static string Label(MessageBoxResult choice) => choice switch
            {
                MessageBoxResult.Yes => "Yes",
                MessageBoxResult.No => "No",
                MessageBoxResult.Cancel => "Cancel",
                _ => "OK",
            };

            // ---------------------------------------------------------------- pieces

            private static FrameworkElement? AppIcon()
            {
                // Any load failure returns null, so a missing or unreadable icon never stops the
                // dialog.
                try
                {
                    var src = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app_icon.png");
                    if (!File.Exists(src)) return null;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(src);
                    bmp.DecodePixelWidth = 36; // decode small, at twice the drawn size
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable and lets it be used from any thread.
                    bmp.Freeze();

                    var image = new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        Width = 18,
                        Height = 18,
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    // High-quality scaling smooths the 36-pixel decode down to the 18-pixel drawn
                    // size.
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    return image;
                }
                catch { return null; }
            }

            // A drawn mark behind the glyph rather than a unicode warning sign.
            private static FrameworkElement? Sign(MessageBoxImage icon)
            {
                string glyph;
                Brush ring;
                var ink = false;

                // Error and Hand share Stop's value and Exclamation shares Warning's, so they get
                // the same marks; None and other values get no mark.
                switch (icon)
                {
                    case MessageBoxImage.Warning:
                        glyph = "!"; ring = Amber; ink = true;
                        break;
                    case MessageBoxImage.Stop:
                        glyph = "✕"; ring = Red;
                        break;
                    case MessageBoxImage.Information:
                        glyph = "i"; ring = Blue;
                        break;
                    case MessageBoxImage.Question:
                        glyph = "?"; ring = Blue;
                        break;
                    default:
                        return null;
                }

                var mark = new Grid { Width = 34, Height = 34, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
                // Only Warning draws a filled triangle; the other marks are a filled circle.
                if (ink)
                {
                    mark.Children.Add(new Path
                    {
                        Data = Geometry.Parse("M17,2 L33,31 L1,31 Z"),
                        Fill = ring,
                        StrokeLineJoin = PenLineJoin.Round,
                        Stroke = ring,
                        StrokeThickness = 2
                    });
                }
                else
                {
                    mark.Children.Add(new Ellipse { Fill = ring });
                }
                // The ink glyph uses the card colour to stand out on the amber triangle and sits 7
                // pixels lower, toward the wide base.
                mark.Children.Add(new TextBlock
                {
                    Text = glyph,
                    Foreground = ink ? Frozen(30, 33, 41) : Brushes.White,
                    FontSize = ink ? 18 : 17,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = ink ? new Thickness(0, 7, 0, 0) : new Thickness(0, -1, 0, 0)
                });
                return mark;
            }

            private void Sound()
            {
                // Any failure to play is swallowed so sound never stops the dialog.
                try
                {
                    // Icons with no case here, such as None, stay silent.
                    switch (_icon)
                    {
                        case MessageBoxImage.Warning: SystemSounds.Exclamation.Play(); break;
                        case MessageBoxImage.Stop: SystemSounds.Hand.Play(); break;
                        case MessageBoxImage.Question: SystemSounds.Question.Play(); break;
                        case MessageBoxImage.Information: SystemSounds.Asterisk.Play(); break;
                    }
                }
                catch { }
            }
        }
    }
}
