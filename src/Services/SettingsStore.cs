using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>
/// Reads and writes the settings file in roaming app data. Quiet about its own failures:
/// losing settings must never crash the app.
/// </summary>
public static class SettingsStore
{
    private static readonly string FilePath =
        AppFolders.InRoaming("settings.json");

    public static ServerSettings Load()
    {
        try
        {
            // No file yet means defaults, as on first run.
            if (!File.Exists(FilePath)) return new ServerSettings();
            // Paths are rewritten on the raw JSON before binding, so the model never sees the old
            // folder.
            var json = FixMovedPaths(File.ReadAllText(FilePath));
            // A file holding JSON null deserializes to null; defaults stand in for it.
            return JsonSerializer.Deserialize<ServerSettings>(json) ?? new ServerSettings();
        }
        catch
        {
            return new ServerSettings();
        }
    }

    /// <summary>
    /// The exiles came home. The installer used to ship as "Echo" and kept everyone's data
    /// folder under that name; AppFolders moves the roaming folder back to where Mivovo looks.
    ///
    /// <para>Absolute paths to OUR OWN folder are the trap: JsonSerializer would hand back the
    /// stale `...\Roaming\Echo\...` path and the embedded server would boot there. They're
    /// rewritten in memory and the next Save() writes the truth down. Anything under OUR
    /// roaming folder counts, not just one recorded path.</para>
    /// </summary>
    private static string FixMovedPaths(string json)
    {
        // The trailing separator keeps a sibling folder that merely starts with the old name, such
        // as "Echo2", from matching.
        var paths = (old: AppFolders.OldRoaming + Path.DirectorySeparatorChar,
                     now: AppFolders.Roaming + Path.DirectorySeparatorChar);
        // Skips parsing entirely when the folders are the same or the text never names the old
        // folder, which is the usual case.
        if (string.Equals(paths.old, paths.now, StringComparison.OrdinalIgnoreCase)
            || json.IndexOf("Echo", StringComparison.OrdinalIgnoreCase) < 0) return json;
        try
        {
            var root = JsonNode.Parse(json);
            // The original text is returned unless at least one value actually moved, so an
            // untouched file binds exactly as written.
            return (root != null && FixPaths(root, ref paths))
                ? root.ToJsonString()
                : json;
        }
        catch
        {
            // A file that won't parse as JSON is passed on as is; Deserialize then fails and
            // Load() falls back to defaults.
            return json;
        }
    }

    private static bool FixPaths(JsonNode node, ref (string old, string now) paths)
    {
        var moved = false;
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied first because assigning obj[key] while enumerating the object
                // would throw.
                foreach (var key in obj.Select(p => p.Key).ToList()) // ToList: we rewrite as we go
                {
                    var child = obj[key];
                    if (child == null) continue;
                    // A replaced string is not descended into; everything that is not a rewritten
                    // string is searched recursively.
                    if (FixedPath(child, ref paths) is { } replacement)
                    {
                        obj[key] = replacement;
                        moved = true;
                    }
                    else moved |= FixPaths(child, ref paths);
                }
                break;
            case JsonArray arr:
                // Walked by index so that replacing arr[i] leaves the loop valid.
                for (var i = 0; i < arr.Count; i++)
                {
                    var child = arr[i];
                    if (child == null) continue;
                    if (FixedPath(child, ref paths) is { } replacement)
                    {
                        arr[i] = replacement;
                        moved = true;
                    }
                    else moved |= FixPaths(child, ref paths);
                }
                break;
        }
        return moved;
    }

    /// <summary>
    /// Only string values starting with the old prefix are rewritten: "&lt;old&gt;\data\a.db"
    /// becomes "&lt;now&gt;\data\a.db". Numbers, booleans and other strings return null and stay as
    /// they are.
    /// </summary>
    private static string FixedPath(JsonNode node, ref (string old, string now) paths) =>
        node is JsonValue value
            && value.TryGetValue<string>(out var text)
            && text.StartsWith(paths.old, StringComparison.OrdinalIgnoreCase)
                ? paths.now + text[paths.old.Length..]
                : null;

    public static void Save(ServerSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (dir != null) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole file; on failure the previous file, if any, is left in place.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // non-fatal: the app simply won't remember this between launches
        }
    }

    /// <summary>
    /// The port the next embedded server should start at: two past the highest port that
    /// already has a server state file in the roaming folder, or <paramref name="basePort"/>
    /// when there is none.
    /// </summary>
    public static int GetNextEmbeddedServerPort(int basePort = 7777)
    {
        var folder = AppFolders.Roaming;
        try
        {
            if (!Directory.Exists(folder)) return basePort;
            var ports = new List<int>();
            // A file name whose suffix is not a whole number, such as "server_state_old.json", is
            // skipped.
            foreach (var file in Directory.GetFiles(folder, "server_state_*.json"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(file).Substring("server_state_".Length), out var port))
                    ports.Add(port);
            // For example, files for 7777 and 7779 give 7781; an empty folder, or one with no
            // parseable files, gives basePort.
            return ports.Count > 0 ? ports.Max() + 2 : basePort;
        }
        catch
        {
            return basePort;
        }
    }
}
