using System.IO;

namespace Mivovo.Services;

/// <summary>
/// Where this app keeps its files after a rename, without losing what the old
/// name's folders already hold.
///
/// Files live under <c>%AppData%\MIVOVO</c> for what the person made, and the same
/// name under <c>%LocalAppData%</c> for the machine's own caches and the WebView2
/// profile. Older installs used the Echo folders instead; <see cref="Settle"/>
/// moves the roaming one across while the old folder is still in place.
/// </summary>
public static class AppFolders
{
    public const string Name = "MIVOVO";
    private const string OldName = "Echo";

    // Roaming, Local and the paths under them are read all over the app and
    // are fixed once a process is running: compute each once.
    private static readonly Lazy<string> RoamingFolder = new(() => Settle(Environment.SpecialFolder.ApplicationData, moveOld: true));
    /// <summary>
    /// Lazy's default mode caches an exception thrown by its factory. If either Settle throws,
    /// every later read of Roaming or Local throws the same exception.
    /// </summary>
    private static readonly Lazy<string> LocalFolder = new(() => Settle(Environment.SpecialFolder.LocalApplicationData, moveOld: false));

    public static string Roaming => RoamingFolder.Value;
    /// <summary>
    /// This is worked out on every read and never checked for existence, so it names the old folder
    /// whether or not it is still there.
    /// </summary>
    public static string OldRoaming => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OldName);
    public static string Local => LocalFolder.Value;

    /// <summary>
    /// Any call settles the roaming folder first. With no parts it returns Roaming itself.
    /// </summary>
    public static string InRoaming(params string[] parts) => Path.Combine([Roaming, .. parts]);
    public static string InLocal(params string[] parts) => Path.Combine([Local, .. parts]);

    /// <summary>
    /// Make sure both folders are settled now, while the app is still
    /// starting: the move away from the old name is a one-time job and
    /// reads, writes and can throw. Afterwards every read is the fixed
    /// result below.
    /// </summary>
    public static void Settle() { _ = Roaming; _ = Local; }

    /// <summary>
    /// Where <paramref name="where"/> holds this app's folder: the new name, the old
    /// one until it can move, or the new one created. <paramref name="moveOld"/>
    /// applies only to the roaming folder – under Local the old WebView2 caches are
    /// deleted rather than carried over.
    /// </summary>
    private static string Settle(Environment.SpecialFolder where, bool moveOld)
    {
        var root = Environment.GetFolderPath(where);
        var folder = Path.Combine(root, Name);
        var oldFolder = Path.Combine(root, OldName);
        try
        {
            if (Directory.Exists(oldFolder))
            {
                // Under Local only the two WebView2 caches are removed, and anything else stays.
                // The old folder goes only if that leaves it empty, and it is never returned for
                // Local.
                if (!moveOld)
                {
                    foreach (var cache in new[] { "WebView2", "WebView2Share" })
                    {
                        var path = Path.Combine(oldFolder, cache);
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, recursive: true);
                        }
                    }
                    DeleteIfEmpty(oldFolder);
                }
                else if (!Directory.Exists(folder))
                {
                    // If this move fails, for instance because a file is in use, the catch leaves
                    // both folders as they were and the check below returns the old one.
                    Directory.Move(oldFolder, folder);
                }
                else
                {
                    // Both folders exist: merge the old one in without
                    // overwriting, so nothing is lost either way.
                    MoveWhatsMissing(oldFolder, folder);
                    // Whatever couldn't move stays in the old folder, which is then kept. The new
                    // folder is used either way.
                    DeleteIfEmpty(oldFolder);
                }
            }
        }
        catch (Exception)
        {
            // A move that failed leaves the old folder in use below.
        }

        // The old folder is returned only when the new one doesn't exist at all. After any merge,
        // even a partial one, the new folder wins.
        if (moveOld && Directory.Exists(oldFolder) && !Directory.Exists(folder))
        {
            return oldFolder;
        }
        // This does nothing if the folder already exists. A failure here isn't caught.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Move entries across one at a time rather than the folder wholesale,
    /// so the ones that already settled in the new folder are never
    /// overwritten – and any one that can't move (locked, read-only) is
    /// simply left where it is rather than stopping the rest. <c>Directory.
    /// Move</c> itself fails the whole thing as soon as a destination
    /// already exists.
    /// </summary>
    private static void MoveWhatsMissing(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from))
        {
            var target = Path.Combine(to, Path.GetFileName(file));
            // A name already taken in the destination, by a file or a folder, keeps the old copy
            // where it is.
            if (!File.Exists(target) && !Directory.Exists(target))
            {
                // Without overwrite, File.Move also throws if the target appeared in between, and
                // that is swallowed too.
                try { File.Move(file, target); } catch (Exception) { }
            }
        }
        foreach (var folder in Directory.GetDirectories(from))
        {
            var target = Path.Combine(to, Path.GetFileName(folder));
            try
            {
                if (File.Exists(target))
                {
                    // A file of the same name is already there: leave this folder.
                    continue;
                }
                if (!Directory.Exists(target))
                {
                    Directory.Move(folder, target);
                }
                else
                {
                    // Same-named folders are merged in turn, so the recursion goes as deep as the
                    // folder tree.
                    MoveWhatsMissing(folder, target);
                    DeleteIfEmpty(folder);
                }
            }
            catch (Exception) { }
        }
    }

    private static void DeleteIfEmpty(string folder)
    {
        try
        {
            // Children go first, so a folder holding only empty folders is removed as well.
            foreach (var sub in Directory.GetDirectories(folder))
            {
                DeleteIfEmpty(sub);
            }
            if (Directory.GetFileSystemEntries(folder).Length == 0)
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception) { }
    }
}
