/*
 * Appends timestamped diagnostic lines to a log file in the roaming folder, one writer at a time.
 */
using System.IO;

namespace Mivovo.Services;

/// <summary>Tiny audio diagnostics log in the roaming folder.</summary>
internal static class AudioDebugLog
{
    private static readonly string LogPath = AppFolders.InRoaming("audio_client.log");
    private static readonly object Lock = new();

    public static void Write(string message)
    {
        // Any failure is swallowed, so logging never throws to callers.
        try
        {
            lock (Lock)
            {
                var directory = Path.GetDirectoryName(LogPath);
                // Recreates the folder on each write in case it is missing.
                if (directory is not null) Directory.CreateDirectory(directory);
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
