using System.IO;
using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace Mivovo.Services;

/// <summary>
/// Self-updates through Velopack from a signed update feed.
/// </summary>
public static class MivovoUpdater
{
    /// <summary>The update feed the signed update source reads from.</summary>
    public const string UpdateFeedUrl = "http://203.0.113.40/mivovo-updates/";

    /// <summary>The public key update packages are verified against. Left empty, the copy
    /// doesn't update itself.</summary>
    const string SigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2aFrb+UcpjiEbGjG6siB8y6wAjvmbLWjrX4mmBKJsLibejsbmcqQUpabigmE+O79JYxJMV7CsbkcTrxsRMdACw==";

    /// <summary>
    /// Only an installed, working manager is cached; a null result is worked out again on every
    /// access.
    /// </summary>
    static UpdateManager? _manager;

    static UpdateManager? Manager
    {
        get
        {
            if (_manager is not null)
            {
                return _manager;
            }
            // A build without a signing key doesn't update.
            if (SigningPublicKey.Length == 0)
            {
                return null;
            }
            try
            {
                var source = new SignedUpdateSource(UpdateFeedUrl, SigningPublicKey);
                var manager = new UpdateManager(source);
                // Velopack can only update a copy it installed itself, so any other copy reports
                // no manager.
                if (!manager.IsInstalled)
                {
                    return null;
                }
                return _manager = manager;
            }
            catch (Exception)
            {
                // A manager that fails to build means no updates, not a crash.
                return null;
            }
        }
    }

    /// <summary>Whether an update check can run at all: false from a copy that isn't installed,
    /// or built without a signing key. Callers gate every check on this; nothing runs otherwise.</summary>
    public static bool CanUpdate => Manager is not null;

    /// <summary>This copy's own version: the installed version if known, else the entry
    /// assembly's informational version without any "+" build suffix.</summary>
    public static string CurrentVersion
    {
        get
        {
            try
            {
                if (Manager?.CurrentVersion is { } version)
                {
                    return version.ToString();
                }
            }
            catch
            {
                // Falls through to the assembly's own AssemblyInformationalVersion below
            }
            // Falls back to the assembly version in three parts, then to an empty string.
            var informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
                ?? "";
            // Example: "1.4.2+abc123" becomes "1.4.2".
            var plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }
    }

    /// <summary>Asks the release source for a newer version, giving up after <paramref name="timeout"/>
    /// rather than leaving a check hanging (no network, DNS failure, or a reachable-but-frozen
    /// connection would otherwise stall indefinitely). Returns null when there's nothing to do
    /// (this copy isn't updating at all, no release has shipped, it's already current, or the check
    /// timed out) rather than signalling the distinction via an exception.</summary>
    public static async Task<UpdateInfo?> CheckAsync(TimeSpan timeout)
    {
        var manager = Manager;
        if (manager is null)
        {
            return null;
        }
        try
        {
            var check = manager.CheckForUpdatesAsync();
            // The timeout only stops the wait; the check itself is not cancelled and keeps running
            // in the background.
            if (await Task.WhenAny(check, Task.Delay(timeout)) != check)
            {
                // Observe a later fault of the abandoned check so it isn't left unobserved.
                _ = check.ContinueWith(t => t.Exception, TaskScheduler.Default);
                return null;
            }
            return await check;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Records the version last attempted and when, so a failing update isn't retried at once.
    static string AttemptFile => AppFolders.InRoaming("update_attempt.txt");

    static void NoteAttempt(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AttemptFile)!);
            // Stored as "version|UTC ticks", the format TriedJustNow parses; any failure is
            // ignored, so at worst the retry guard is missing.
            File.WriteAllText(AttemptFile, $"{version}|{DateTime.UtcNow.Ticks}");
        }
        catch
        {
        }
    }

    /// <summary>Whether <paramref name="version"/> was already attempted within the last five
    /// minutes.</summary>
    public static bool TriedJustNow(string version)
    {
        try
        {
            var parts = File.ReadAllText(AttemptFile).Split('|');
            // A missing, unreadable or malformed file counts as not tried. Example: the same
            // version checked 3 minutes after its attempt is true; 6 minutes after, false.
            return parts.Length == 2 && parts[0] == version
                && long.TryParse(parts[1], out var ticks)
                && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < RetryAfter;
        }
        catch
        {
            return false;
        }
    }

    static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>Downloads the update without applying anything yet, so the caller can wait for
    /// a moment the user isn't in the middle of typing a message first.</summary>
    public static Task DownloadAsync(UpdateInfo update, Action<int>? progress = null)
        => (Manager ?? throw new InvalidOperationException("This copy of MIVOVO doesn't update itself."))
            .DownloadUpdatesAsync(update, progress, System.Threading.CancellationToken.None);

    /// <summary>Applies an already-downloaded update and restarts into it: notes the attempt,
    /// shows a notice, waits briefly, then has Velopack apply the update once this process has
    /// exited, and exits.</summary>
    public static async Task ApplyAndRestartAsync(UpdateInfo update)
    {
        var manager = Manager ?? throw new InvalidOperationException("This copy of MIVOVO doesn't update itself.");
        // Noted before exiting, so if the updated copy fails and this version comes back, the next
        // start within five minutes can skip another attempt.
        NoteAttempt(update.TargetFullRelease.Version.ToString());
        UpdatingNotice.Show(update.TargetFullRelease.Version.ToString());
        // A short settle so the notice is seen before the window goes away.
        await Task.Delay(1500);
        manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: true, restartArgs: null);
        // Velopack applies the update only after this process exits, so the exit must follow the
        // request.
        Environment.Exit(0);
    }
}
