using System.Windows;

namespace Mivovo.Services;

/// <summary>
/// The "updating, back in a moment" notice shown while an update is applied. It doesn't wait:
/// the updater closes the program a moment later.
/// </summary>
public static class UpdatingNotice
{
    public static void Show(string version) => Application.Current?.Dispatcher.Invoke(() =>
    {
        var notice = new LoadingWindow { Topmost = true };
        notice.ShowStatus($"Updating to version {version} - MIVOVO starts again by itself.");
        notice.Show();
    });
}
