using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Mivovo.Services;

/// <summary>
/// Plays animated GIFs inline. The GIF's frames are read with WPF's own decoder, composited into
/// full pictures and played back through an image animation. Fetching only accepts URLs that pass
/// KlipyMedia's host check, and keeps the bytes in a local disk cache.
///
/// Cost model: the frames are held already decoded (CacheOption.OnLoad) and the animation is
/// frozen, so steady-state memory is the frames and nothing else.
/// </summary>
public static class GifPlayer
{
    /// <summary>A decoded GIF: full-size frames and the delay preceding each one.</summary>
    public sealed class Frames
    {
        public required List<BitmapSource> Pictures { get; init; }
        public required List<TimeSpan> Delays { get; init; }
        /// <summary>
        /// Pictures is never empty, because Read returns null rather than a Frames with no
        /// pictures.
        /// </summary>
        public int Width => Pictures[0].PixelWidth;
        public int Height => Pictures[0].PixelHeight;

        /// <summary>Bytes this costs decoded: Width x Height x 4 in BGRA32 per frame.</summary>
        internal long Bytes => (long)Width * Height * 4 * Pictures.Count;
    }

    const int MostFrames = 300;
    const long MostBytesInMemory = 160 * 1024 * 1024;
    const long MostBytesOneGif = 12 * 1024 * 1024;

    /// <summary>Cap on one GIF's decoded frames in total. Frames past it are not composited;
    /// their delays are added to the last frame kept.</summary>
    const long MostFrameBytes = 48 * 1024 * 1024;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly object Lock = new();
    static readonly LinkedList<(string Url, Frames Frames)> InMemory = new();
    /// <summary>
    /// One task per URL in flight, so callers asking for the same URL at once share one download
    /// and decode.
    /// </summary>
    static readonly Dictionary<string, Task<Frames?>> Loading = new(StringComparer.Ordinal);
    static long _bytesInMemory;

    /// <summary>The cached frames for a KLIPY URL, fetching them if necessary; null if the URL
    /// isn't KLIPY, it can't be fetched, or its bytes don't decode.</summary>
    public static Task<Frames?> LoadAsync(string url)
    {
        if (!KlipyMedia.Allowed(url))
        {
            return Task.FromResult<Frames?>(null);
        }

        lock (Lock)
        {
            // A linear scan under the lock. A hit moves to the front, so the back is always the
            // least recently used.
            for (var node = InMemory.First; node is not null; node = node.Next)
            {
                if (node.Value.Url == url)
                {
                    InMemory.Remove(node);
                    InMemory.AddFirst(node);
                    return Task.FromResult<Frames?>(node.Value.Frames);
                }
            }
            if (Loading.TryGetValue(url, out var inFlight))
            {
                return inFlight;
            }
            // The task is registered in Loading before the lock is released, so a second caller
            // for this URL finds it. Task.Run keeps the fetch from starting on the caller's thread
            // while the lock is held.
            var task = Task.Run(() => FetchAndReadAsync(url));
            Loading[url] = task;
            return task;
        }
    }

    /// <summary>Decodes GIF bytes already in hand; null if they don't decode.</summary>
    public static Frames? FromBytes(byte[] bytes)
    {
        try
        {
            return Read(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Plays frames in an Image: frame 0 at once, the rest at their own delays,
    /// forever, via an ObjectAnimationUsingKeyFrames. The frames are already decoded, so there's
    /// no decode timer here; WPF swaps the frozen BitmapSources on its own clock.</summary>
    public static void Play(Image image, Frames frames)
    {
        // The running animation is cleared first; while one is attached, it overrides the Source
        // set here.
        image.BeginAnimation(Image.SourceProperty, null);
        image.Source = frames.Pictures[0];
        // A single frame is shown as a still, with no animation.
        if (frames.Pictures.Count < 2)
        {
            return;
        }
        var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var at = TimeSpan.Zero;
        for (var i = 0; i < frames.Pictures.Count; i++)
        {
            // Each key time is the sum of the delays before it. For example, delays of 100 and 200
            // ms give key times of 0 and 100 ms and a duration of 300 ms.
            animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frames.Pictures[i], KeyTime.FromTimeSpan(at)));
            at += frames.Delays[i];
        }
        // The duration includes the last frame's delay, so that frame stays up that long before
        // the loop restarts.
        animation.Duration = at;
        animation.Freeze();
        image.BeginAnimation(Image.SourceProperty, animation);
    }

    /// <summary>Stops an Image's animation and holds it on the current frame.</summary>
    public static void Stop(Image image)
    {
        // While animated, Source reads as the frame on screen; clearing the animation and setting
        // that frame back holds it.
        var shown = image.Source;
        image.BeginAnimation(Image.SourceProperty, null);
        image.Source = shown;
    }

    static async Task<Frames?> FetchAndReadAsync(string url)
    {
        try
        {
            TidyOnce();
            var bytes = await BytesAsync(url);
            var frames = bytes is null ? null : Read(bytes);
            lock (Lock)
            {
                // Removed from Loading on every path, success or not, so a URL that failed can be
                // asked for again.
                Loading.Remove(url);
                if (frames is not null)
                {
                    InMemory.AddFirst((url, frames));
                    _bytesInMemory += frames.Bytes;
                    // Count > 1 keeps the newest entry even when it alone is over the cap.
                    while (_bytesInMemory > MostBytesInMemory && InMemory.Count > 1)
                    {
                        _bytesInMemory -= InMemory.Last!.Value.Frames.Bytes;
                        InMemory.RemoveLast();
                    }
                }
            }
            return frames;
        }
        catch
        {
            lock (Lock)
            {
                Loading.Remove(url);
            }
            return null;
        }
    }

    /// <summary>The GIF's raw bytes: the local cache if they're there, else downloaded and
    /// written back. A miss just fetches the bytes again; nothing is lost.</summary>
    /// <remarks>SHA-1 is the cache key here: filename use, not security.</remarks>
    static async Task<byte[]?> BytesAsync(string url)
    {
        // The same URL always maps to the same name of 40 hex digits.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".gif";
        var path = Path.Combine(Folder, key);
        try
        {
            if (File.Exists(path))
            {
                // Touched on every hit, so TidyOnce, which keeps the newest write times, treats
                // the file as recently used.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                return await File.ReadAllBytesAsync(path);
            }
        }
        catch
        {
        }

        // Headers come first, so a declared Content-Length over the cap is refused before the body
        // is read. A missing length compares as false and is checked after reading instead.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MostBytesOneGif)
        {
            return null;
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // An empty body is refused as well as an oversized one.
        if (bytes.Length == 0 || bytes.Length > MostBytesOneGif)
        {
            return null;
        }
        // If the write fails, the downloaded bytes are still returned.
        try
        {
            Directory.CreateDirectory(Folder);
            await File.WriteAllBytesAsync(path, bytes);
        }
        catch
        {
        }
        return bytes;
    }
    const long MostBytesOnDisk = 300 * 1024 * 1024;

    /// <summary>At most once per run: delete cached GIFs past the LRU cap or 30 days old.</summary>
    static void TidyOnce()
    {
        // Only the first caller in the process tidies; the rest return at once.
        if (Interlocked.Exchange(ref _tidied, 1) == 1)
        {
            return;
        }
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            var files = new DirectoryInfo(Folder).GetFiles("*.gif").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long kept = 0;
            foreach (var file in files)
            {
                kept += file.Length;
                // The running total counts every file, deleted or not, so once the newest files
                // reach 300 MB, everything older goes.
                if (kept > MostBytesOnDisk || DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromDays(30))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }
    static int _tidied;
    static string Folder => AppFolders.InLocal("gifs");

    /// <summary>Decodes every frame of a GIF, composited onto the GIF's own canvas so each
    /// frame is a complete picture (a GIF frame only carries the rectangle that changed):
    /// the background is transparent, Disposal 2 clears the area under a frame before the
    /// next lands, Disposal 3 restores the canvas to what it was before the frame, and any
    /// other disposal keeps the canvas as it was.</summary>
    static Frames? Read(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // OnLoad decodes every frame now, so the stream can be disposed when this returns.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            return null;
        }
        // Anything that is not an animated GIF becomes one still in BGRA32. Its delay is never
        // played, since Play stops at one frame.
        if (decoder is not GifBitmapDecoder || decoder.Frames.Count == 1)
        {
            var still = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            still.Freeze();
            return new Frames { Pictures = [still], Delays = [TimeSpan.FromSeconds(1)] };
        }

        var first = decoder.Frames[0];
        // The logical screen size is the canvas; if there is none, the first frame's size is used.
        var width = (int)(Query(decoder.Metadata, "/logscrdesc/Width") ?? first.PixelWidth);
        var height = (int)(Query(decoder.Metadata, "/logscrdesc/Height") ?? first.PixelHeight);
        // A canvas no real GIF claims falls back to the first frame's size.
        if (width is < 1 or > 2048 || height is < 1 or > 2048)
        {
            width = first.PixelWidth;
            height = first.PixelHeight;
        }
        // For example, a 400 x 300 canvas has a 1,600-byte stride and 480,000 bytes per picture.
        var stride = width * 4;
        var canvas = new byte[stride * height];
        var pictures = new List<BitmapSource>();
        var delays = new List<TimeSpan>();
        var frameBytes = (long)stride * height;
        foreach (var source in decoder.Frames)
        {
            // Every picture is canvas-sized, so the byte cap sets the frame count: at 400 x 300 it
            // allows 104 frames, at 2048 x 2048 only 3.
            if (pictures.Count >= MostFrames || (pictures.Count + 1) * frameBytes > MostFrameBytes)
            {
                // It stays as far as it got; the rest never get composited at all.
                if (delays.Count > 0)
                {
                    // Dropped frames' delays are folded into the last kept frame, so one loop
                    // still takes the same time.
                    delays[^1] += Delay(source.Metadata as BitmapMetadata);
                }
                continue;
            }
            var sub = source.Metadata as BitmapMetadata;
            var left = (int)(Query(sub, "/imgdesc/Left") ?? 0);
            var top = (int)(Query(sub, "/imgdesc/Top") ?? 0);
            var disposal = (int)(Query(sub, "/grctlext/Disposal") ?? 0);

            var pixels = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var fw = pixels.PixelWidth;
            var fh = pixels.PixelHeight;
            var fb = new byte[fw * fh * 4];
            pixels.CopyPixels(fb, fw * 4, 0);
            // Disposal 3 needs the canvas as it was before this frame is drawn, so it is copied
            // first.
            var before = disposal == 3 ? (byte[])canvas.Clone() : null;

            for (var y = 0; y < fh; y++)
            {
                var cy = top + y;
                if (cy < 0 || cy >= height)
                {
                    continue;
                }
                for (var x = 0; x < fw; x++)
                {
                    var cx = left + x;
                    if (cx < 0 || cx >= width)
                    {
                        continue;
                    }
                    var i = (y * fw + x) * 4;
                    // GIF pixels are either fully transparent or fully opaque, so a plain copy is
                    // enough and no blending is needed.
                    if (fb[i + 3] == 0)
                    {
                        continue; // transparent in this frame shows through to what's below
                    }
                    Buffer.BlockCopy(fb, i, canvas, cy * stride + cx * 4, 4);
                }
            }

            // Disposal is applied after this snapshot, so it only shapes what the next frame is
            // drawn onto.
            var picture = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, stride);
            picture.Freeze();
            pictures.Add(picture);
            delays.Add(Delay(sub));

            if (disposal == 2) // restore to background: the area under this frame clears
            {
                var x0 = Math.Max(0, left);
                var x1 = Math.Min(width, left + fw);
                if (x1 > x0)
                {
                    // Rows and columns are clipped to the canvas, so a frame hanging off an edge
                    // clears only the part that is on it.
                    for (var y = Math.Max(0, top); y < Math.Min(height, top + fh); y++)
                    {
                        Array.Clear(canvas, y * stride + x0 * 4, (x1 - x0) * 4);
                    }
                }
            }
            else if (before is not null)
            {
                canvas = before; // restore to previous: the next frame composites onto what was there
            }
        }
        return pictures.Count == 0 ? null : new Frames { Pictures = pictures, Delays = delays };
    }

    static TimeSpan Delay(BitmapMetadata? meta)
    {
        // The delay is in hundredths of a second and defaults to 10 when absent. For example, 4
        // plays for 40 ms, while 0 or 1 plays for 100 ms.
        var hundredths = Query(meta, "/grctlext/Delay") ?? 10;
        // Browsers clamp anything at or below 1/100s up to 0.1s.
        return TimeSpan.FromMilliseconds(hundredths <= 1 ? 100 : hundredths * 10);
    }

    /// <summary>A metadata value as a number, whatever width the encoder wrote it in.</summary>
    static long? Query(BitmapMetadata? meta, string query)
    {
        try
        {
            // Each integer width is widened to long. Any other type, or a failed query, gives
            // null, so callers fall back to their default.
            return meta?.GetQuery(query) switch
            {
                ushort value => value,
                byte value => value,
                int value => value,
                uint value => value,
                short value => value,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }
}
