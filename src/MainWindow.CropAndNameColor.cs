/*
 * Runs the window's image crop dialog, the name colour picker and the display name change.
 * ConfigureCropViewportForTarget sizes and clips the viewport for the current crop target.
 * InitializeCropImagePlacement then fits the loaded bitmap so it covers that viewport. The slider,
 * wheel, zoom buttons and drag handlers all move one ScaleTransform and one TranslateTransform,
 * and ClampCropPlacement keeps the image inside the viewport's bounds, or centres it when smaller.
 * On accept, rectangular targets cut the matching source pixels through CropSourceRect, while the
 * other targets render the clipped viewport itself; the new file is loaded back and handed to that
 * target's setting, preview or push. Name colours picked locally are saved and sent out, and
 * colours received from others are recorded and applied to messages already held.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Mivovo.Services;

namespace Mivovo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the viewport size, clip shape, corner radius and accept-button text for the
        /// target, then applies them to the dialog; call it before InitializeCropImagePlacement,
        /// which reads the viewport size set here. Banner and home targets replace the fixed size
        /// with one that follows the on-screen element's shape, and set _cropPreviewScale to
        /// preview width over real width; every other target uses a scale of 1.
        /// </summary>
        private void ConfigureCropViewportForTarget(CropTarget target)
        {
            double viewportWidth;
            double viewportHeight;
            bool ellipseClip;
            double rectRadius;
            string acceptButtonText;

            switch (target)
            {
                case CropTarget.Avatar:
                    viewportWidth = viewportHeight = 280;
                    ellipseClip = true;
                    rectRadius = 0;
                    acceptButtonText = "Use this avatar";
                    break;
                case CropTarget.NewServerIcon:
                case CropTarget.ServerIcon:
                case CropTarget.TreasuryIcon:
                case CropTarget.ModuleIcon:
                    viewportWidth = viewportHeight = 280;
                    ellipseClip = false;
                    rectRadius = 84;
                    acceptButtonText = "Use this icon";
                    break;
                case CropTarget.ServerBanner:
                    viewportWidth = 300;
                    viewportHeight = 110;
                    ellipseClip = false;
                    rectRadius = 14;
                    acceptButtonText = "Use this banner";
                    break;
                case CropTarget.TopBanner:
                    viewportWidth = 300;
                    viewportHeight = 100;
                    ellipseClip = false;
                    rectRadius = 14;
                    acceptButtonText = "Use this banner";
                    break;
                case CropTarget.UserTopBanner:
                    viewportWidth = 300;
                    viewportHeight = 100;
                    ellipseClip = false;
                    rectRadius = 14;
                    acceptButtonText = "Use this banner";
                    break;
                case CropTarget.HomeImage:
                    viewportWidth = 300;
                    viewportHeight = 180;
                    ellipseClip = false;
                    rectRadius = 14;
                    acceptButtonText = "Use this image";
                    break;
                case CropTarget.SpotlightPicture:
                    viewportWidth = viewportHeight = 240;
                    ellipseClip = false;
                    rectRadius = 28;
                    acceptButtonText = "Use this picture";
                    break;
                case CropTarget.EventPicture:
                    viewportWidth = 320;
                    viewportHeight = 180;
                    ellipseClip = false;
                    rectRadius = 12;
                    acceptButtonText = "Use this picture";
                    break;
                case CropTarget.Pics:
                    // Pics take their viewport size from PicsCropBox, whose first item is the
                    // width and second the height.
                    var picsSize = PicsCropBox();
                    viewportWidth = picsSize.Item1;
                    viewportHeight = picsSize.Item2;
                    ellipseClip = false;
                    rectRadius = 8;
                    acceptButtonText = "Use this picture";
                    break;
                // Fleet tiles and daily drivers share one shape: the fleet tile width by a fixed
                // 200 high.
                case CropTarget.FleetTile:
                case CropTarget.DailyDriver:
                    viewportWidth = FleetTileWidth;
                    viewportHeight = 200;
                    ellipseClip = false;
                    rectRadius = 8;
                    acceptButtonText = "Use this picture";
                    break;
                // Any target not listed gets the round 280 by 280 crop, like the avatar.
                default:
                    viewportWidth = viewportHeight = 280;
                    ellipseClip = true;
                    rectRadius = 0;
                    acceptButtonText = "Use this image";
                    break;
            }

            // The banner and home targets are previewed in the real element's proportions, so the
            // sizes chosen in the switch above are overwritten for them.
            bool isBannerPreview = target == CropTarget.TopBanner || target == CropTarget.UserTopBanner;
            bool isHomePreview = target == CropTarget.HomeImage;
            if (isBannerPreview)
            {
                // Before the banner has been laid out its ActualWidth and ActualHeight are 0, so
                // the window width (at least 1000) and a height of 110 are used instead.
                double screenWidth = TopBanner.ActualWidth > 0 ? TopBanner.ActualWidth : Math.Max(ActualWidth, 1000.0);
                double screenHeight = TopBanner.ActualHeight > 0 ? TopBanner.ActualHeight : 110.0;
                // The preview is the banner width less 168, never under 300, and keeps the
                // banner's aspect ratio. Example: a 1400 by 110 banner gives a width of 1232, a
                // height of round(1232 × 110 / 1400) = 97 and a preview scale of 0.88.
                viewportWidth = Math.Max(300.0, screenWidth - 120 - 48);
                viewportHeight = Math.Round(viewportWidth * screenHeight / screenWidth);
                // Square corners for the banner preview, overriding the radius 14 chosen in the
                // switch.
                rectRadius = 0;
                _cropPreviewScale = viewportWidth / screenWidth;
            }
            else if (isHomePreview)
            {
                // Before layout, a 1040 by 200 home picture is assumed.
                double screenWidth = HomeImageBackground.ActualWidth > 0 ? HomeImageBackground.ActualWidth : 1040.0;
                double screenHeight = HomeImageBackground.ActualHeight > 0 ? HomeImageBackground.ActualHeight : 200;
                // The home preview is no wider than the home picture itself nor than the window
                // less 168, but never under 300; the height then follows the picture's aspect
                // ratio.
                viewportWidth = Math.Max(300.0, Math.Min(screenWidth, ActualWidth - 120 - 48));
                viewportHeight = Math.Round(viewportWidth * screenHeight / screenWidth);
                _cropPreviewScale = viewportWidth / screenWidth;
                // The corner radius is 18 scaled down with the preview and kept at least 4; at a
                // scale of 0.5 that gives 9.
                rectRadius = Math.Max(4.0, 18 * _cropPreviewScale);
            }
            else
            {
                _cropPreviewScale = 1.0;
            }

            bool wideBranding = isBannerPreview || isHomePreview;

            // Wide previews make the dialog 48 wider than the viewport; all other targets use a
            // fixed 360 wide dialog.
            CropDialog.Width = wideBranding ? viewportWidth + 48 : 360;
            // The home subtitle says the preview is at full size once the scale is 0.99 or more.
            CropSubtitleText.Text = isBannerPreview
                ? "This is your banner at nearly the size it shows. Scroll to zoom, drag to reposition. " +
                  "(In a wider or narrower window, a little is trimmed from the top and bottom, or the sides.)"
                : isHomePreview
                    ? "This is the home picture's own shape" + (_cropPreviewScale >= 0.99 ? ", at the size it shows" : ", a little smaller than it shows") +
                      ". Scroll to zoom, drag to reposition. " +
                      "(In a wider or narrower window, a little is trimmed from the top and bottom, or the sides.)"
                    : "Scroll to zoom, drag to reposition";
            CropSubtitleText.TextWrapping = TextWrapping.Wrap;

            // Only the server top banner shows the server name over the preview, with its font
            // size, margins and width scaled by _cropPreviewScale so it sits as it would on the
            // real banner; a font size of 44 at a scale of 0.88 gives about 38.7.
            if (target == CropTarget.TopBanner)
            {
                CropBannerNamePreview.FontSize = 44 * _cropPreviewScale;
                // Uses the label on the shown banner name, and the saved server name when that
                // label is null.
                EmojiText.SetLabel(CropBannerNamePreview, EmojiText.GetLabel(TopBannerServerName) ?? _settings.ServerName);
                CropBannerNamePreview.Margin = new Thickness(24 * _cropPreviewScale, 0,
                    24 * _cropPreviewScale, 8 * _cropPreviewScale);
                CropBannerNamePreview.MaxWidth = viewportWidth;
                CropBannerNamePreview.Visibility = Visibility.Visible;
            }
            else
            {
                CropBannerNamePreview.Visibility = Visibility.Collapsed;
            }

            // The outer element and the viewport are sized alike, so the outline shapes line up
            // with the clip.
            CropViewportOuter.Width = viewportWidth;
            CropViewportOuter.Height = viewportHeight;
            CropViewport.Width = viewportWidth;
            CropViewport.Height = viewportHeight;
            CropAcceptButton.Content = acceptButtonText;

            // The clip decides what part of the image the user sees; the matching outline shape is
            // sized to it and the other outline hidden. For Avatar and unlisted targets the clip
            // also gives the saved image its round shape, because CropAccept_Click renders those
            // from the viewport itself.
            if (ellipseClip)
            {
                CropViewport.Clip = new EllipseGeometry(
                    new Point(viewportWidth / 2, viewportHeight / 2),
                    viewportWidth / 2,
                    viewportHeight / 2);

                CropOutlineEllipse.Width = viewportWidth;
                CropOutlineEllipse.Height = viewportHeight;
                CropOutlineEllipse.Visibility = Visibility.Visible;
                CropOutlineRectangle.Visibility = Visibility.Collapsed;
            }
            else
            {
                // A rounded rectangle with the same radius on both axes; a radius of 0 gives
                // square corners.
                CropViewport.Clip = new RectangleGeometry(new Rect(0, 0, viewportWidth, viewportHeight), rectRadius, rectRadius);

                CropOutlineRectangle.Width = viewportWidth;
                CropOutlineRectangle.Height = viewportHeight;
                CropOutlineRectangle.RadiusX = rectRadius;
                CropOutlineRectangle.RadiusY = rectRadius;
                CropOutlineRectangle.Visibility = Visibility.Visible;
                CropOutlineEllipse.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fits the freshly loaded bitmap to the viewport at zoom 1: _cropBaseScale is the smallest
        /// scale at which the image still covers the whole viewport, and the image is centred.
        /// Example: a 1000 by 500 image in a 280 by 280 viewport gives max(0.28, 0.56) = 0.56, a
        /// 560 by 280 rendering and an X offset of (280 − 560) / 2 = −140. Does nothing when no
        /// bitmap is loaded.
        /// </summary>
        private void InitializeCropImagePlacement()
        {
            if (_cropSourceBitmap == null)
            {
                return;
            }

            double vw = CropViewport.Width;
            double vh = CropViewport.Height;
            double iw = _cropSourceBitmap.PixelWidth;
            double ih = _cropSourceBitmap.PixelHeight;

            _cropBaseScale = Math.Max(vw / iw, vh / ih);

            // The image element keeps the bitmap's pixel size and all zoom lives in
            // CropImageScale, so translate and scale are in viewport units and CropSourceRect can
            // turn them back into pixels by dividing by the scale.
            AvatarCropImage.Width = iw;
            AvatarCropImage.Height = ih;
            CropImageScale.ScaleX = _cropBaseScale;
            CropImageScale.ScaleY = _cropBaseScale;
            CropImageTranslate.X = (vw - iw * _cropBaseScale) / 2;
            CropImageTranslate.Y = (vh - ih * _cropBaseScale) / 2;
            // Refreshes the resolution hint for the new placement.
            UpdateCropQualityHint();
        }

        /// <summary>
        /// On each axis where the scaled image is larger than the viewport, the offset is held
        /// between viewport size minus rendered size and 0, so no gap shows; on an axis where it is
        /// smaller it is centred instead. Example: a 560 wide rendering in a 280 viewport allows X
        /// from −280 to 0, so a drag to X = 30 is held at 0.
        /// </summary>
        private void ClampCropPlacement()
        {
            if (_cropSourceBitmap == null)
            {
                return;
            }

            double renderedWidth = AvatarCropImage.Width * CropImageScale.ScaleX;
            double renderedHeight = AvatarCropImage.Height * CropImageScale.ScaleY;
            double vw = CropViewport.Width;
            double vh = CropViewport.Height;

            CropImageTranslate.X = renderedWidth <= vw
                ? (vw - renderedWidth) / 2
                : Math.Clamp(CropImageTranslate.X, vw - renderedWidth, 0);
            CropImageTranslate.Y = renderedHeight <= vh
                ? (vh - renderedHeight) / 2
                : Math.Clamp(CropImageTranslate.Y, vh - renderedHeight, 0);
        }

        /// <summary>
        /// Maps the visible viewport back to a rectangle in source pixels by undoing the translate
        /// and dividing by the scale. Example: a scale of 0.5 and an X offset of −100 give x = 200,
        /// and a 280 viewport gives width 560. The result is clamped to lie inside the bitmap and
        /// be at least 1 by 1, so CroppedBitmap gets a valid rectangle even when the image is
        /// smaller than the viewport. Requires a loaded bitmap.
        /// </summary>
        private Int32Rect CropSourceRect()
        {
            BitmapImage image = _cropSourceBitmap!;
            double scale = CropImageScale.ScaleX;
            int x = (int)Math.Round(-CropImageTranslate.X / scale);
            int y = (int)Math.Round(-CropImageTranslate.Y / scale);
            int width = (int)Math.Round(CropViewport.Width / scale);
            int height = (int)Math.Round(CropViewport.Height / scale);

            x = Math.Clamp(x, 0, image.PixelWidth - 1);
            y = Math.Clamp(y, 0, image.PixelHeight - 1);
            width = Math.Clamp(width, 1, image.PixelWidth - x);
            height = Math.Clamp(height, 1, image.PixelHeight - y);
            return new Int32Rect(x, y, width, height);
        }

        /// <summary>
        /// Width of the top banner in device pixels: its layout width (the window width before
        /// layout) times the horizontal DPI scale, so 1600 at 125% gives 2000.
        /// </summary>
        private double TopBannerScreenPixels()
        {
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            double width = TopBanner.ActualWidth > 0 ? TopBanner.ActualWidth : ActualWidth;
            return width * dpi;
        }

        /// <summary>
        /// Shows a warning only for the two top-banner targets, and only when the chosen source
        /// width is below 80% of the banner's device-pixel width. Example: a banner needing 2000
        /// pixels hides the hint from 1600 picked pixels up, and shows it for 1200.
        /// </summary>
        private void UpdateCropQualityHint()
        {
            if (_cropSourceBitmap == null || _cropTarget is not (CropTarget.TopBanner or CropTarget.UserTopBanner))
            {
                CropQualityHint.Visibility = Visibility.Collapsed;
                return;
            }

            int picked = CropSourceRect().Width;
            int needed = (int)Math.Round(TopBannerScreenPixels());
            if (picked >= needed * 0.8)
            {
                CropQualityHint.Visibility = Visibility.Collapsed;
                return;
            }

            CropQualityHint.Text = $"The part you've chosen is {picked} pixels wide, and the banner is {needed} on your screen, " +
                "so it will look a little soft. Zooming out, or a wider picture, will be sharper.";
            CropQualityHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The slider value is a multiple of _cropBaseScale, so 1 is the cover fit from
        /// InitializeCropImagePlacement. The image point under the viewport centre is found before
        /// the scale changes, and the translate is reset so that point stays at the centre, making
        /// zoom pivot on the middle of the crop; ClampCropPlacement then pulls the image back if an
        /// edge would show.
        /// </summary>
        private void CropZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (AvatarCropImage.Source == null)
            {
                return;
            }

            double newScale = _cropBaseScale * e.NewValue;
            double centerX = CropViewport.Width / 2;
            double centerY = CropViewport.Height / 2;
            // Example: a centre of 140, an X offset of −140 and a scale of 0.56 give image x =
            // 500, the middle of a 1000 wide image; at a new scale of 1.12 the offset becomes 140
            // − 560 = −420.
            double imageX = (centerX - CropImageTranslate.X) / CropImageScale.ScaleX;
            double imageY = (centerY - CropImageTranslate.Y) / CropImageScale.ScaleY;

            CropImageScale.ScaleX = newScale;
            CropImageScale.ScaleY = newScale;
            CropImageTranslate.X = centerX - imageX * newScale;
            CropImageTranslate.Y = centerY - imageY * newScale;
            ClampCropPlacement();
            UpdateCropQualityHint();
        }

        /// <summary>
        /// Each wheel event moves the slider 0.15 up or down by the sign of Delta, whatever its
        /// size, within the slider's range; the zoom itself happens in CropZoomSlider_ValueChanged.
        /// Marking the event handled keeps the wheel from also scrolling whatever surrounds the
        /// viewport.
        /// </summary>
        private void CropViewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double step = e.Delta > 0 ? 0.15 : -0.15;
            CropZoomSlider.Value = Math.Clamp(CropZoomSlider.Value + step, CropZoomSlider.Minimum, CropZoomSlider.Maximum);
            e.Handled = true;
        }

        /// <summary>
        /// The zoom buttons step by 0.25, clamped to the slider range, and zoom through the same
        /// ValueChanged handler.
        /// </summary>
        private void CropZoomIn_Click(object sender, RoutedEventArgs e)
        {
            CropZoomSlider.Value = Math.Clamp(CropZoomSlider.Value + 0.25, CropZoomSlider.Minimum, CropZoomSlider.Maximum);
        }

        private void CropZoomOut_Click(object sender, RoutedEventArgs e)
        {
            CropZoomSlider.Value = Math.Clamp(CropZoomSlider.Value - 0.25, CropZoomSlider.Minimum, CropZoomSlider.Maximum);
        }

        /// <summary>
        /// Records the pointer position and the translate at the start of the drag, because
        /// MouseMove sets the translate from these rather than adding up small moves. Capturing the
        /// mouse keeps move and button-up events coming to the viewport when the pointer leaves it.
        /// </summary>
        private void CropViewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _cropDragging = true;
            _cropDragStart = e.GetPosition(CropViewport);
            _cropDragStartX = CropImageTranslate.X;
            _cropDragStartY = CropImageTranslate.Y;
            CropViewport.CaptureMouse();
        }

        private void CropViewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_cropDragging)
            {
                return;
            }

            // The new offset is the start translate plus the total pointer movement, then clamped
            // so the image still covers the viewport.
            Vector offset = e.GetPosition(CropViewport) - _cropDragStart;
            CropImageTranslate.X = _cropDragStartX + offset.X;
            CropImageTranslate.Y = _cropDragStartY + offset.Y;
            ClampCropPlacement();
        }

        private void CropViewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag and releases the capture taken on button-down.
            _cropDragging = false;
            CropViewport.ReleaseMouseCapture();
        }

        /// <summary>
        /// Closes the crop dialog without saving and reopens whichever overlay it came from: the
        /// create-server dialog for a new server icon, and server or account settings when their
        /// return flags are set, clearing each flag.
        /// </summary>
        private void CropCancel_Click(object sender, RoutedEventArgs e)
        {
            AvatarCropOverlay.Visibility = Visibility.Collapsed;
            // With no bitmap, InitializeCropImagePlacement, ClampCropPlacement and
            // UpdateCropQualityHint return early until a new image is loaded.
            _cropSourceBitmap = null;

            if (_cropTarget == CropTarget.NewServerIcon)
            {
                CreateServerOverlay.Visibility = Visibility.Visible;
            }

            if (_cropReturnToServerSettings)
            {
                _cropReturnToServerSettings = false;
                ServerSettingsOverlay.Visibility = Visibility.Visible;
            }

            if (_cropReturnToAccountSettings)
            {
                _cropReturnToAccountSettings = false;
                AccountSettingsOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Largest width, in pixels, a saved crop may have for each rectangular target;
        /// CropAccept_Click scales wider crops down to it. Pics use PicsMostWidth instead, and
        /// targets not listed get 1200.
        /// </summary>
        private static int MostCropWidth(CropTarget target) => target switch
        {
            CropTarget.TopBanner or CropTarget.UserTopBanner => 3840,
            CropTarget.HomeImage => 2400,
            CropTarget.ServerBanner => 1200,
            CropTarget.FleetTile or CropTarget.DailyDriver => 1240,
            CropTarget.EventPicture => 800,
            CropTarget.SpotlightPicture => 480,
            _ => 1200,
        };

        /// <summary>
        /// Saves the crop to the roaming folder, closes the dialog, loads the file back and hands
        /// it to whatever the target updates. Each accept writes a fresh GUID-named file rather
        /// than reusing a name.
        /// </summary>
        private void CropAccept_Click(object sender, RoutedEventArgs e)
        {
            string cropFolder = AppFolders.Roaming;
            Directory.CreateDirectory(cropFolder);

            string savedPath;
            // Rectangular targets are cut from the source bitmap's own pixels, so their resolution
            // comes from the picture rather than from the size of the preview.
            if (_cropTarget is CropTarget.ServerBanner or CropTarget.TopBanner or CropTarget.UserTopBanner or
                CropTarget.HomeImage or CropTarget.FleetTile or CropTarget.EventPicture or CropTarget.DailyDriver or
                CropTarget.SpotlightPicture or CropTarget.Pics)
            {
                BitmapSource cutting = new CroppedBitmap(_cropSourceBitmap!, CropSourceRect());
                // Example: a 3000 pixel wide cut with a cap of 1200 is scaled by 0.4 in both
                // directions, keeping its shape.
                int cap = _cropTarget == CropTarget.Pics ? PicsMostWidth() : MostCropWidth(_cropTarget);
                if (cutting.PixelWidth > cap)
                {
                    double scale = (double)cap / cutting.PixelWidth;
                    cutting = new TransformedBitmap(cutting, new ScaleTransform(scale, scale));
                }

                // Formats that may carry transparency, indexed ones included, count as having
                // alpha, which decides between PNG and JPEG below.
                bool hasAlpha = cutting.Format == PixelFormats.Bgra32 || cutting.Format == PixelFormats.Pbgra32
                    || cutting.Format == PixelFormats.Rgba64 || cutting.Format == PixelFormats.Prgba64
                    || cutting.Format == PixelFormats.Rgba128Float || cutting.Format == PixelFormats.Prgba128Float
                    || cutting.Format == PixelFormats.Indexed8 || cutting.Format == PixelFormats.Indexed4
                    || cutting.Format == PixelFormats.Indexed2 || cutting.Format == PixelFormats.Indexed1;
                // Event, spotlight and Pics pictures are flattened onto a solid dark colour and
                // converted to 24-bit BGR so they can be saved as JPEG; other rectangular targets
                // with alpha stay PNG.
                if (hasAlpha && _cropTarget is CropTarget.EventPicture or CropTarget.SpotlightPicture or CropTarget.Pics)
                {
                    var flat = new DrawingVisual();
                    using (DrawingContext ctx = flat.RenderOpen())
                    {
                        var whole = new Rect(0, 0, cutting.PixelWidth, cutting.PixelHeight);
                        ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(13, 17, 22)), null, whole);
                        ctx.DrawImage(cutting, whole);
                    }
                    // Rendered at 96 DPI so one device-independent unit is one pixel and the
                    // flattened copy has the same pixel size as the cut.
                    var rendered = new RenderTargetBitmap(cutting.PixelWidth, cutting.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                    rendered.Render(flat);
                    cutting = new FormatConvertedBitmap(rendered, PixelFormats.Bgr24, null, 0);
                    hasAlpha = false;
                }
                // JPEG for opaque results, at quality 85 for Pics and 92 otherwise; PNG keeps
                // transparency.
                BitmapEncoder encoder = !hasAlpha
                    ? new JpegBitmapEncoder { QualityLevel = _cropTarget == CropTarget.Pics ? 85 : 92 }
                    : new PngBitmapEncoder();

                string fileName = $"crop_{Guid.NewGuid():N}{(hasAlpha ? ".png" : ".jpg")}";
                savedPath = Path.Combine(cropFolder, fileName);
                encoder.Frames.Add(BitmapFrame.Create(cutting));
                using var stream = File.Create(savedPath);
                encoder.Save(stream);
            }
            else
            {
                // Avatar, icon and unlisted targets are saved by rendering the viewport element
                // itself, so its round or rounded clip becomes transparent corners in a PNG.
                // Server icons render at 1× and the others at 3× with the DPI raised to match, so
                // a 280 viewport gives an 840 pixel square image.
                double showAt = _cropTarget is CropTarget.ServerIcon or CropTarget.NewServerIcon ? 1.0 : 3.0;
                int width = (int)(CropViewport.ActualWidth * showAt);
                int height = (int)(CropViewport.ActualHeight * showAt);
                var rendered = new RenderTargetBitmap(width, height, 96 * showAt, 96 * showAt, PixelFormats.Pbgra32);
                rendered.Render(CropViewport);

                savedPath = Path.Combine(cropFolder, $"crop_{Guid.NewGuid():N}.png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rendered));
                using var stream = File.Create(savedPath);
                encoder.Save(stream);
            }

            // The dialog is closed and the bitmap dropped before the saved file is loaded; if
            // loading fails, the method returns and no target is updated.
            AvatarCropOverlay.Visibility = Visibility.Collapsed;
            _cropSourceBitmap = null;

            if (!TryLoadImage(savedPath, out var savedPicture))
            {
                return;
            }

            // Each target stores the new path in its own place and refreshes what shows it; the
            // calls to PushServerIdentityAsync and PushAvatarAsync start their uploads without
            // waiting for them.
            switch (_cropTarget)
            {
                case CropTarget.Avatar:
                    var avatarBrush = new ImageBrush(savedPicture) { Stretch = Stretch.UniformToFill };
                    YourAvatar.Fill = avatarBrush;
                    _settings.AvatarImagePath = savedPath;
                    SaveSettings();
                    RefreshYourTileAppearance();
                    _ = PushAvatarAsync(true);
                    break;

                case CropTarget.NewServerIcon:
                    _pendingNewServerIconPath = savedPath;
                    NewServerIconPreview.Source = savedPicture;
                    NewServerIconPreview.Visibility = Visibility.Visible;
                    NewServerIconPlaceholder.Visibility = Visibility.Collapsed;
                    CreateServerOverlay.Visibility = Visibility.Visible;
                    break;

                case CropTarget.ServerIcon:
                    _settings.IconImagePath = savedPath;
                    SaveSettings();
                    UpdateRecentServer(_currentHost, _currentPort, _settings.ServerName, savedPath);
                    _ = PushServerIdentityAsync();
                    break;

                case CropTarget.ServerBanner:
                    ServerBanner.Background = new ImageBrush(savedPicture) { Stretch = Stretch.UniformToFill };
                    ServerBannerPlaceholder.Visibility = Visibility.Collapsed;
                    _settings.BannerImagePath = savedPath;
                    SaveSettings();
                    _ = PushServerIdentityAsync();
                    break;

                case CropTarget.TopBanner:
                    TopBannerImage.Background = new ImageBrush(savedPicture) { Stretch = Stretch.UniformToFill };
                    TopBannerPlaceholder.Visibility = Visibility.Collapsed;
                    _settings.TopBannerImagePath = savedPath;
                    SaveSettings();
                    _ = PushServerIdentityAsync();
                    break;

                case CropTarget.UserTopBanner:
                    _settings.UserTopBannerImagePath = savedPath;
                    SaveSettings();
                    RefreshTopBannerDisplay();
                    break;

                case CropTarget.TreasuryIcon:
                    // The treasury icon is stored under the path MatchModuleIconSize returns
                    // rather than the raw crop, and the icon picker is rebuilt only while the
                    // module editor is open.
                    _settings.TreasuryIconImagePath = MatchModuleIconSize(savedPath);
                    SaveSettings();
                    RefreshTreasuryTile();
                    if (ModuleEditorOverlay.Visibility == Visibility.Visible)
                    {
                        BuildModuleIconPicker(TreasuryModule);
                    }
                    _ = PushServerIdentityAsync();
                    break;

                case CropTarget.ModuleIcon:
                    ApplyUploadedModuleIcon(savedPath);
                    break;

                case CropTarget.EventPicture:
                    ApplyEventPicture(savedPath);
                    break;

                case CropTarget.SpotlightPicture:
                    ApplySpotlightPicture(savedPath);
                    break;

                case CropTarget.Pics:
                    ApplyPicsPicture(savedPath);
                    break;

                case CropTarget.FleetTile:
                    _settings.FleetTileImagePath = savedPath;
                    SaveSettings();
                    RefreshFleetTile();
                    break;

                case CropTarget.DailyDriver:
                    _settings.DailyDriverImagePath = savedPath;
                    SaveSettings();
                    RefreshDailyDriverTile();
                    break;

                case CropTarget.HomeImage:
                    HomeImageBackground.Background = new ImageBrush(savedPicture) { Stretch = Stretch.UniformToFill };
                    HomeImagePlaceholder.Visibility = Visibility.Collapsed;
                    _settings.HomeImagePath = savedPath;
                    SaveSettings();
                    _ = PushServerIdentityAsync();
                    break;
            }

            // After any target, the settings overlay the crop was opened from is refreshed and
            // shown again, and its flag cleared.
            if (_cropReturnToServerSettings)
            {
                _cropReturnToServerSettings = false;
                RefreshServerSettingsPreviews();
                ServerSettingsOverlay.Visibility = Visibility.Visible;
            }

            if (_cropReturnToAccountSettings)
            {
                _cropReturnToAccountSettings = false;
                RefreshAccountSettingsPreviews();
                AccountSettingsOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog seeded with the current name colour. On OK the
        /// colour becomes a #RRGGBB string with alpha dropped, which is shown, saved, set on the
        /// chat client, sent to the chat server when connected and pushed to the account server.
        /// Cancelling changes nothing.
        /// </summary>
        private void ChangeNameColor_Click(object sender, MouseButtonEventArgs e)
        {
            using var picker = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.ColorTranslator.FromHtml(_settings.NameColor)
            };
            if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Example: red 255, green 128, blue 0 gives #FF8000.
            string hex = $"#{picker.Color.R:X2}{picker.Color.G:X2}{picker.Color.B:X2}";
            ApplyNameColor(hex);
            _settings.NameColor = hex;
            _chatClient.NameColor = hex;
            SaveSettings();
            RefreshYourTileAppearance();

            if (_chatClient.IsConnected)
            {
                _ = _chatClient.UpdateNameColorAsync(hex);
            }
            _ = PushNameColorToAccountServerAsync(hex);
        }

        /// <summary>
        /// Handles another user's colour: an empty name or colour is ignored. The update runs
        /// through Dispatcher.BeginInvoke, so the colour table and messages change on the window's
        /// UI thread whatever thread raised this.
        /// </summary>
        private void OnNameColorReceived(string username, string hex)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(hex))
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                // Remembered so later messages from this user can take the colour through
                // ApplyKnownNameColor, while the loop recolours messages already held, matching
                // the name without regard to case.
                _remoteNameColors[username] = hex;
                foreach (var msg in _allMessages)
                {
                    if (string.Equals(msg.User, username, StringComparison.OrdinalIgnoreCase))
                    {
                        msg.Color = hex;
                    }
                }
            });
        }

        /// <summary>
        /// Leaves the message's colour alone when no colour has been received for its user.
        /// </summary>
        private void ApplyKnownNameColor(Models.ChatMessage message)
        {
            if (_remoteNameColors.TryGetValue(message.User, out var hex))
            {
                message.Color = hex;
            }
        }

        /// <summary>
        /// Does nothing without a signed-in user id or with a blank colour. Any failure of the
        /// account call is swallowed, so a failed push leaves the local colour in place and is not
        /// retried here.
        /// </summary>
        private async Task PushNameColorToAccountServerAsync(string hex)
        {
            if (string.IsNullOrEmpty(_userId) || string.IsNullOrWhiteSpace(hex))
            {
                return;
            }
            try
            {
                await _account.AskAsync(c => c.SetNameColorAsync(_userId, hex));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses any colour string BrushConverter accepts and applies it to the name text and the
        /// settings swatch; a string it cannot parse, or one that does not give a SolidColorBrush,
        /// is ignored and the old colour stays.
        /// </summary>
        private void ApplyNameColor(string hex)
        {
            try
            {
                var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                YourNameText.Foreground = brush;
                SettingsNameColorSwatch.Background = brush;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The display name is the account's, so this only takes the name once the account has, and hands
        /// the account's answer back when it refuses.
        /// </summary>
        private async Task<string?> ApplyAndSaveDisplayNameAsync(string newName)
        {
            // An empty name becomes "You".
            string finalName = string.IsNullOrEmpty(newName) ? "You" : newName;
            // Only an actual change, compared case-sensitively, is sent to the account, and only
            // when a user id is known.
            bool renamed = !string.Equals(finalName, _settings.Username, StringComparison.Ordinal);
            bool savedToAccount = false;

            if (renamed && !string.IsNullOrEmpty(_userId))
            {
                try
                {
                    // A refusal returns the account's message and leaves the local name, settings
                    // and chat name untouched.
                    var (ok, message, _) = await _account.AskAsync(c => c.SetDisplayNameAsync(_userId, finalName));
                    if (!ok)
                    {
                        return message;
                    }
                    // If the call throws instead, savedToAccount stays false: the name is still
                    // applied locally and PushDisplayNameToAccountServerAsync tries again at the
                    // end.
                    savedToAccount = true;
                }
                catch
                {
                }
            }

            // Applies the name everywhere it shows locally, saves it, and renames on the chat
            // server when connected.
            YourNameText.Text = finalName;
            UserBrandingHeader.Text = finalName;
            UserHomeGreeting.Text = "Welcome, " + finalName;
            _settings.Username = finalName;
            SaveSettings();
            RefreshYourTileAppearance();

            if (_chatClient.IsConnected)
            {
                await _chatClient.RenameAsync(finalName);
            }

            if (!savedToAccount)
            {
                await PushDisplayNameToAccountServerAsync(finalName);
            }
            // Null tells the caller the name was applied.
            return null;
        }
    }
}
