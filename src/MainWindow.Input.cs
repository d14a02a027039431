using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow
{
    private void MessageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter falls through so the text box inserts a line break; plain Enter sends
        // instead.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            _ = SendCurrentMessageAsync();
            return;
        }

        // Up edits only with no modifiers and a message to edit; otherwise the caret moves as
        // usual.
        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None && TryEditLastOwnMessage())
        {
            e.Handled = true;
            return;
        }

        // Ctrl+V with a picture on the clipboard stages that picture; anything
        // else is left to the text box's own paste.
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && CanPostPictures)
        {
            try
            {
                if (Clipboard.ContainsImage() && Clipboard.GetImage() is BitmapSource image)
                {
                    e.Handled = true;
                    // A frozen bitmap is read-only and usable off the UI thread, where the staging
                    // lambda may run.
                    image.Freeze();
                    _ = StagePictureAsync(() => PicturePreparer.FromClipboardImage(image), "Pasted picture");
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    // Only the first picture file in the list is staged; the rest are ignored.
                    var file = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsPictureFile);
                    if (file is not null)
                    {
                        e.Handled = true;
                        _ = StagePictureFileAsync(file);
                    }
                }
            }
            catch
            {
                // A clipboard that can't be read is left to the text box.
            }
        }
    }

    // Dropping a picture file onto the chat stages it like a pasted one.
    // Anything that isn't a picture does nothing.
    private void ChatView_DragOver(object sender, DragEventArgs e)
    {
        bool wanted = CanPostPictures
                      && e.Data.GetDataPresent(DataFormats.FileDrop)
                      && e.Data.GetData(DataFormats.FileDrop) is string[] paths
                      && paths.Any(IsPictureFile);

        // Marked handled so this effect stands rather than the default.
        e.Effects = wanted ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ChatView_Drop(object sender, DragEventArgs e)
    {
        if (!CanPostPictures)
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths
            && paths.FirstOrDefault(IsPictureFile) is { } file)
        {
            e.Handled = true;
            _ = StagePictureFileAsync(file);
        }
    }

    /// <summary>
    /// Compared in lower case, so ".PNG" matches too.
    /// </summary>
    private static bool IsPictureFile(string path) => Path.GetExtension(path).ToLowerInvariant() is
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff";
}
