using System.IO;

namespace Mivovo.Services;

/// <summary>
/// Pictures on disk, so a picture already sent or looked at is served from here the next
/// time rather than fetched from the server again.
///
/// Keyed by the picture's own name on the server, which is long enough that a clash with
/// another picture is not a worry, so 'is a copy here' is the whole question - there is no
/// update time to compare, because a copy of a name is always the same picture.
///
/// Capped at 500 MB with the least recently used going first.
/// </summary>
public sealed class PictureCache
{
    public const long MaxBytes = 500L * 1024 * 1024;

    private readonly string _folder;

    public PictureCache(string folder) => _folder = folder;

    /// <summary>The cache for this machine, however many accounts somebody keeps here -
    /// it is the same pictures seen from any of them.</summary>
    public static PictureCache ForThisPc() => new(AppFolders.InRoaming("pictures"));

    /// <summary>The bytes of a picture kept here, or null when there is none or the name is
    /// not a valid one.</summary>
    public byte[]? Get(string id, bool full)
    {
        // Only 32 lowercase hex characters pass, so an id can never carry a path separator or
        // "..".
        if (!IsValidId(id)) return null;
        try
        {
            var path = PathFor(id, full);
            if (!File.Exists(path)) return null;
            // Set by hand because reading a file does not reliably update its access time, and
            // Trim sorts by that time.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);   // the limit goes by this, and reading it is as used as it gets
            return File.ReadAllBytes(path);
        }
        catch { return null; }
    }

    /// <summary>Keeps a copy, written beside it first and then moved into place so a
    /// half-written file is never read as the picture. A failure is ignored: a missing
    /// copy costs only a fetch from the server.</summary>
    public void Put(string id, bool full, byte[] data)
    {
        if (!IsValidId(id)) return;
        try
        {
            Directory.CreateDirectory(_folder);
            var path = PathFor(id, full);
            // The temporary name is the final name plus ".partial", which is how Trim spots
            // leftovers.
            var temporary = path + ".partial";
            File.WriteAllBytes(temporary, data);
            // Overwriting replaces any existing copy of the same name, which holds the same
            // picture.
            File.Move(temporary, path, overwrite: true);
        }
        catch { }
    }

    /// <summary>Takes the pictures away starting with the ones nobody has looked at for longest,
    /// until there are no more than <paramref name="maxBytes"/> of them left. Leftover
    /// half-written copies always go.</summary>
    public void Trim(long maxBytes = MaxBytes)
    {
        try
        {
            if (!Directory.Exists(_folder)) return;
            // Leftovers sort first, with the oldest possible time.
            var files = new DirectoryInfo(_folder).EnumerateFiles()
                .OrderBy(f => f.Extension == ".partial" ? DateTime.MinValue : Newer(f.LastAccessTimeUtc, f.LastWriteTimeUtc))
                .ToList();                                  // oldest first, on either of the two clocks recency is kept on:
            var size = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                // The loop only stops once under the cap and past the leftovers, which sort first,
                // so every ".partial" file is deleted.
                if (size <= maxBytes && f.Extension != ".partial") break;
                try { size -= f.Length; f.Delete(); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Each id has up to two files, a full picture and a preview, and Trim counts them separately.
    /// </summary>
    private string PathFor(string id, bool full) =>
        Path.Combine(_folder, id + (full ? ".full" : ".preview"));

    public static bool IsValidId(string id) =>
        id is { Length: 32 } && id.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    // The later of the two times, which is when the copy was last written or looked at.
    internal static DateTime Newer(DateTime a, DateTime b) => a > b ? a : b;
}
