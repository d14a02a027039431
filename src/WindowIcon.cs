using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Mivovo;

/// <summary>Gives a window MIVOVO's icon (Assets/app_icon.ico beside the program); none when the file is missing.</summary>
public static class WindowIcon
{
    public static void Apply(Window window)
    {
        try { window.Icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "app_icon.ico"))); } catch { }
    }
}
