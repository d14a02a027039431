/*
 * Startup window that shows an optional head image and version label and offers ShowStatus for
 * callers to update its status text. The image is read from an Assets folder beside the
 * executable, and the window can be dragged by the element wired to the mouse handler.
 */
using Mivovo.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Mivovo
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
            var demonPngFilePath = Path.Combine(AppContext.BaseDirectory, "Assets", "demon_head.png");
            // A missing image file leaves the image control empty instead of throwing.
            if (File.Exists(demonPngFilePath))
            {
                BitmapImage demonHeadBitmapImage = new BitmapImage();
                demonHeadBitmapImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so the PNG is not kept open
                // afterwards.
                demonHeadBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                demonHeadBitmapImage.UriSource = new Uri(demonPngFilePath);
                demonHeadBitmapImage.EndInit();
                DemonHeadImage.Source = demonHeadBitmapImage;
            }

            var version = MivovoUpdater.CurrentVersion;
            // An empty version leaves the label blank instead of showing a bare "Version ".
            VersionText.Text = version.Length == 0 ? "" : ("Version " + version);
        }

        public void ShowStatus(string text)
        {
            StatusText.Text = text;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
