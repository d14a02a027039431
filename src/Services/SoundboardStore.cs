using System.IO;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>
/// Keeps the soundboards that servers have shared, so a pilot who has played a sound once can
/// play it on later connections even when the server they're on doesn't have it.
///
/// The sound clips themselves live in their own folder, named by their id — so two servers that
/// have both registered THE SAME sound keep one copy, and forgetting a registration doesn't
/// delete a clip. Beside them sits one record: each account's saved soundboards, by server.
/// </summary>
public sealed class SoundboardStore {
    /// <summary>Outside this, the least-recently-used sound is deleted.</summary>
    private const int MostClipsKept = 400;

    /// <summary>One server's soundboard, as saved.</summary>
    public sealed class SavedSoundboard {
        public string ServerName { get; set; } = "";
        public List<SoundboardSoundPayload> Sounds { get; set; } = new();
    }

    private readonly string _folder;
    private readonly string _boardsPath;
    /// <summary>
    /// Account, then server id, then that server's board. Null until the first Boards() call.
    /// </summary>
    private Dictionary<string, Dictionary<string, SavedSoundboard>>? _boards;
    private readonly object _lock = new();

    /// <summary>What each clip sounds like, already unpacked.</summary>
    private readonly Dictionary<string, short[]> _decoded = new();

    public SoundboardStore(string folder) {
        _folder = folder;
        _boardsPath = Path.Combine(folder, "boards.json");
    }

    /// <summary>The sounds a pilot has played — kept on roaming storage.</summary>
    public static SoundboardStore ForThisPc() => new(AppFolders.InRoaming("soundboard"));

    /// <summary>
    /// Exactly 32 lowercase hex characters; with no separator or dot allowed, PathFor always names
    /// a file directly in _folder.
    /// </summary>
    public static bool IsValidId(string id) =>
        id != null && id.Length == 32 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private string PathFor(string id) => Path.Combine(_folder, id + ".ksnd");

    public bool HasClip(string id) {
        try { return IsValidId(id) && File.Exists(PathFor(id)); } catch { return false; }
    }

    /// <summary>The packed clip, for serving between pilots; null when it isn't here.</summary>
    public byte[]? GetClip(string id) {
        if (!IsValidId(id)) return null;
        try {
            var path = PathFor(id);
            if (!File.Exists(path)) return null;
            // This is what last-used order is based on, so reading a clip counts as using it.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            return File.ReadAllBytes(path);
        } catch { return null; }
    }

    public void PutClip(string id, byte[] clip) {
        if (!IsValidId(id)) return;
        try {
            Directory.CreateDirectory(_folder);
            var path = PathFor(id);
            // Written under a temporary name and moved into place, so GetClip never reads a
            // half-written clip under its real name.
            File.WriteAllBytes(path + ".partial", clip);
            File.Move(path + ".partial", path, overwrite: true);
        } catch { }
    }

    /// <summary>The sound itself — what a player plays — read from disk once and then kept.</summary>
    public short[]? GetSound(string id) {
        // The lock is not held while reading and decoding, so two callers may decode the same id;
        // the later one simply overwrites the entry.
        lock (_lock) if (_decoded.TryGetValue(id, out var kept)) return kept;
        var clip = GetClip(id);
        var sound = clip == null ? null : SoundClip.Read(clip);
        if (sound == null) return null;
        lock (_lock) {
            // Clips are small; a cap just means nothing piles up.
            if (_decoded.Count > 64) _decoded.Clear();
            _decoded[id] = sound;
        }
        return sound;
    }

    /// <summary>
    /// Makes room: beyond the cap, the least-recently-used clips are deleted.
    /// </summary>
    public void Trim() {
        try {
            if (!Directory.Exists(_folder)) return;
            var all = new DirectoryInfo(_folder).GetFiles("*.ksnd")
                .OrderByDescending(f => f.LastAccessTimeUtc).ToList();
            // The first MostClipsKept are kept; a failed delete stops the rest for this call.
            foreach (var stale in all.Skip(MostClipsKept)) stale.Delete();
        } catch { }
    }

    /// <summary>Read once; a saved file that can't be read is treated as none.</summary>
    private Dictionary<string, Dictionary<string, SavedSoundboard>> Boards() {
        // Must be called under _lock. Loaded once per instance; later outside changes to
        // boards.json are not seen.
        if (_boards != null) return _boards;
        try {
            _boards = File.Exists(_boardsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, SavedSoundboard>>>(File.ReadAllText(_boardsPath))
                : null;
        } catch { _boards = null; }
        // A file holding JSON null also ends up as an empty map.
        return _boards ?? (_boards = new());
    }

    /// <summary>A copy of <paramref name="account"/>'s saved soundboards, by server id.</summary>
    public Dictionary<string, SavedSoundboard> BoardsOf(string account) {
        // The outer dictionary is a new one, but its SavedSoundboard values are the same objects
        // held by the store.
        lock (_lock) return Boards().TryGetValue(account, out var found)
            ? found.ToDictionary(kv => kv.Key, kv => kv.Value)
            : new Dictionary<string, SavedSoundboard>();
    }

    /// <param name="sounds">Empty forgets the registration, so the account stops pointing at a server that kept none.</param>
    public void SaveBoard(string account, string serverId, string serverName, List<SoundboardSoundPayload> sounds) {
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(serverId)) return;
        lock (_lock) {
            var boards = Boards();
            // An account entry is created even when sounds is empty, and it stays after its last
            // server is removed.
            if (!boards.TryGetValue(account, out var byServer)) boards[account] = byServer = new();
            if (sounds.Count == 0) byServer.Remove(serverId);
            else byServer[serverId] = new SavedSoundboard { ServerName = serverName, Sounds = sounds.ToList() };
            WriteBoards();
        }
    }

    /// <summary>Forgets the saved soundboards of servers not in <paramref name="serverIds"/>.</summary>
    public void KeepOnly(string account, IEnumerable<string> serverIds) {
        // Built before taking the lock, so enumerating the caller's sequence does not hold it.
        var keep = serverIds.ToHashSet();
        lock (_lock) {
            if (!Boards().TryGetValue(account, out var byServer)) return;
            // Listed first because removing keys while enumerating byServer.Keys would throw.
            var gone = byServer.Keys.Where(id => !keep.Contains(id)).ToList();
            // Nothing removed means no rewrite of boards.json.
            if (gone.Count == 0) return;
            foreach (var id in gone) byServer.Remove(id);
            WriteBoards();
        }
    }

    private void WriteBoards() {
        try {
            Directory.CreateDirectory(_folder);
            // Callers hold _lock and have already called Boards(), so _boards is loaded when it is
            // serialized.
            File.WriteAllText(_boardsPath, JsonSerializer.Serialize(_boards));
        } catch { }
    }
}
