using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Mivovo.Services;

/// <summary>
/// The emoji MIVOVO can show as pictures.
///
/// The catalogue is read from a folder holding <c>emoji.json</c> and a zip of the
/// pictures. Text that matches a known emoji is drawn as its picture; everything
/// else is left as the text it was typed as.
/// </summary>
public sealed class EmojiCatalog
{
    /// <summary>
    /// The image for each piece of text. Every sequence an emoji answers to is here
    /// -- the codepoint sequence it is drawn as, its alternate sequences, and the
    /// same without the emoji presentation selector -- so each renders as the one image.
    /// </summary>
    private readonly Dictionary<string, string> _imageByText;

    private readonly Dictionary<string, Entry> _byText;           // text -> its entry, the names and category it carries
    private readonly int _longest;                                // of _imageByText, in characters
    private readonly HashSet<char> _firstChars;                   // only these can begin one
    private readonly HashSet<char> _emojiOnTheirOwn;              // ones a single character is one of, not part of another

    private readonly string? _zipPath;                             // null if the pack will not load
    private readonly object _zipLock = new();
    private ZipArchive? _zip;

    private EmojiCatalog(IReadOnlyList<string> categories, IReadOnlyList<Entry> all,
                         Dictionary<string, string> imageByText, Dictionary<string, Entry> byText, string? zipPath)
    {
        Categories = categories;
        All = all;
        _imageByText = imageByText;
        _byText = byText;
        _zipPath = zipPath;

        _longest = imageByText.Count == 0 ? 0 : imageByText.Keys.Max(k => k.Length);
        // k[0] is safe because Add never stores an empty key.
        _firstChars = imageByText.Keys.Select(k => k[0]).ToHashSet();
        // with the presentation selector dropped too, as keyboards send them
        _emojiOnTheirOwn = byText.Keys.Select(k => k.Replace("\uFE0F", "")).Where(k => k.Length == 1).Select(k => k[0]).ToHashSet();
    }

    /// <summary>
    /// The pack MIVOVO ships with, loaded once: a catalogue of the emoji and a
    /// zip of their pictures. The catalogue is read right away, the pictures one
    /// at a time as they are asked for. (&quot;Load&quot; builds one from any folder.)
    /// </summary>
    public static EmojiCatalog Instance => Shared.Value;

    public static EmojiCatalog Load(string folder)
    {
        var imageByText = new Dictionary<string, string>(StringComparer.Ordinal);
        var byText = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var all = new List<Entry>();
        var categories = new List<string>();

        var zipPath = Path.Combine(folder, "twemoji-64.zip");
        try
        {
            // Without the zip there is nothing to draw, so emoji.json is not read and Available is
            // false.
            if (!File.Exists(zipPath)) return new EmojiCatalog(categories, all, imageByText, byText, null);

            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "emoji.json")));

            foreach (var c in doc.RootElement.GetProperty("categories").EnumerateArray())
                categories.Add(c.GetString() ?? "");

            foreach (var e in doc.RootElement.GetProperty("emoji").EnumerateArray())
            {
                var codes = e.GetProperty("u").GetString() ?? "";
                var text = FromCodes(codes);
                if (text.Length == 0) continue;

                // The picture is named from the codes as written, e.g. "1F44B-1F3FD" gives
                // "1f44b-1f3fd.png".
                var image = codes.ToLowerInvariant() + ".png";
                var names = e.GetProperty("n").EnumerateArray()
                             .Select(n => n.GetString() ?? "").Where(n => n.Length > 0).ToList();

                var entry = new Entry(text, image, names.FirstOrDefault() ?? "", names, e.GetProperty("c").GetInt32());
                all.Add(entry);
                Add(imageByText, text, image);
                // On a duplicate text, Find returns the first entry, yet All still lists both.
                byText.TryAdd(text, entry);

                if (e.TryGetProperty("q", out var unqualified) && unqualified.GetString() is { Length: > 0 } q)
                    Add(imageByText, FromCodes(q), image);

                // keyboards and phones drop the emoji presentation selector off plain symbols
                Add(imageByText, text.Replace("\uFE0F", ""), image);

                // variants, each with its own picture
                if (e.TryGetProperty("v", out var vs))
                    foreach (var v in vs.EnumerateArray())
                    {
                        var vcodes = v.GetString() ?? "";
                        var vtext = FromCodes(vcodes);
                        if (vtext.Length == 0) continue;
                        Add(imageByText, vtext, vcodes.ToLowerInvariant() + ".png");
                        Add(imageByText, vtext.Replace("\uFE0F", ""), vcodes.ToLowerInvariant() + ".png");
                    }
            }
        }
        catch
        {
            // A catalogue that failed to load is treated as no catalogue at all.
            imageByText.Clear();
            byText.Clear();
            all.Clear();
            categories.Clear();
            return new EmojiCatalog(categories, all, imageByText, byText, null);
        }

        return new EmojiCatalog(categories, all, imageByText, byText, zipPath);
    }

    private static readonly Lazy<EmojiCatalog> Shared = new(
        () => Load(Path.Combine(AppContext.BaseDirectory, "Assets", "emoji")));

    private static string FromCodes(string codes)
    {
        var b = new StringBuilder();
        foreach (var part in codes.Split('-', StringSplitOptions.RemoveEmptyEntries))
        {
            // One unparsable part voids the whole sequence and the entry is skipped. An
            // out-of-range code point instead throws in ConvertFromUtf32, and Load's catch then
            // empties the whole catalogue.
            if (!int.TryParse(part, NumberStyles.HexNumber, null, out var cp)) return "";
            b.Append(char.ConvertFromUtf32(cp));
        }
        return b.ToString();
    }

    internal static void Add(Dictionary<string, string> map, string text, string image)
    {
        // First writer wins: an emoji's own text keeps its picture even if a later entry's
        // unqualified or stripped form is the same string, so entry order in emoji.json decides
        // clashes.
        if (text.Length > 0) map.TryAdd(text, image);
    }

    public IReadOnlyList<string> Categories { get; }
    public IReadOnlyList<Entry> All { get; }
    public bool Available => All.Count > 0;

    /// <summary>An emoji, as a window picks it: its own text, its picture, and what it is called.</summary>
    public sealed record Entry(string Text, string ImageName, string Name, IReadOnlyList<string> Names, int Category);

    public Entry? Find(string text) => _byText.GetValueOrDefault(text);

    /// <summary>Cut a message up into the bits a window should print plainly and the emoji it should print as pictures.</summary>
    public List<(string Text, string? ImageName)> Split(string text)
    {
        var runs = new List<(string, string?)>();
        // With no keys, or null or empty text, the whole text is one plain run; null becomes "".
        if (string.IsNullOrEmpty(text) || _longest == 0) { runs.Add((text ?? "", null)); return runs; }

        var plainStart = 0;
        var i = 0;
        while (i < text.Length)
        {
            if (!_firstChars.Contains(text[i])) { i++; continue; }

            string? image = null;
            var take = 0;
            // Tries the longest possible key first, so a joined sequence is drawn as one picture
            // rather than as its first emoji. With _longest 11 and 4 chars left, it tries lengths
            // 4, 3, 2, 1.
            for (var n = Math.Min(_longest, text.Length - i); n > 0; n--)
                if (_imageByText.TryGetValue(text.Substring(i, n), out image)) { take = n; break; }

            // A one-character match is drawn only when that character is an entry's own text
            // (ignoring the presentation selector); any other lone match is left as plain text.
            // Since a surrogate pair is two chars, only BMP characters can take this path.
            if (image is null || (take == 1 && !_emojiOnTheirOwn.Contains(text[i]))) { i++; continue; }

            // Flushes the plain text that came before this emoji.
            if (i > plainStart) runs.Add((text[plainStart..i], null));
            runs.Add((text.Substring(i, take), image));
            i += take;
            plainStart = i;
        }
        if (plainStart < text.Length) runs.Add((text[plainStart..], null));
        return runs;
    }

    /// <summary>The picture's bytes as stored in the pack; null if this catalogue has none.</summary>
    public byte[]? ImageBytes(string imageName)
    {
        if (_zipPath is null) return null;
        lock (_zipLock)
        {
            try
            {
                // Opened once and kept open. The lock also covers reads, since one ZipArchive is
                // shared. If opening fails, _zip stays null and the next call tries again.
                _zip ??= ZipFile.OpenRead(_zipPath);
                var entry = _zip.GetEntry(imageName);
                if (entry is null) return null;
                using var s = entry.Open();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }
    }
}
