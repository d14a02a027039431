using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

// A Lanczos-3 resampler, because nothing else in here was up to the job.
//
// Windows' own scaling only does this properly when shrinking; enlarging falls back to
// pixel blocks. So: decode once, do the maths on the CPU, and encode once as a PNG.
namespace Mivovo.Services;

/// <summary>Resizing a picture for chat — and keeping it small once it is in a message.</summary>
internal static class SharpScale
{
    // Cut pictures are read again and again while a chat scrolls, and the whole file is read to
    // decide they may stay. Remembering the answer per file makes a re-measure free.
    private static readonly Dictionary<string, string> Shrunk = new();

    /// <summary>
    /// <paramref name="source"/> cut to a square of sizeDip × sizeDip physical pixels, filling
    /// it and losing whatever's beyond the edges (the Discord avatar move). Smaller sources are
    /// returned untouched — there's nothing to gain by enlarging, and no crispness to lose.
    /// </summary>
    public static BitmapSource FitSquare(BitmapSource source, double sizeDip, double dpiScale)
    {
        // Device pixels, at least 1: for example, 32 DIP at 150% scaling is 48 pixels.
        var size = Math.Max(1, (int)Math.Round(sizeDip * dpiScale));
        // Even a source that is too small in only one dimension comes back uncropped and unscaled.
        if (source.PixelWidth <= size || source.PixelHeight <= size) return source;
        try
        {
            // Pbgra32 is premultiplied, which is what Resample's clamping to alpha assumes.
            var rgba = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            int iw = rgba.PixelWidth, ih = rgba.PixelHeight;
            var bytes = new byte[iw * ih * 4];
            rgba.CopyPixels(bytes, iw * 4, 0);
            // Floats, because resampling in bytes loses a gray level on every pass.
            var input = new float[bytes.Length];
            for (int i = 0; i < bytes.Length; i++) input[i] = bytes[i];
            // The larger factor makes the short side exactly fill the square. A 200×100 source
            // into 48 gives factor 0.48 and a 96×48 result.
            var factor = Math.Max(size / (double)iw, size / (double)ih);
            // Math.Max guards rounding so the resampled image is never narrower or shorter than
            // the square being cut from it.
            var rw = Math.Max(size, (int)Math.Round(iw * factor));
            var rh = Math.Max(size, (int)Math.Round(ih * factor));
            // Horizontal pass first (iw×ih to rw×ih), then vertical (rw×ih to rw×rh); the second
            // pass takes the first pass's width.
            var pass = Resample(Resample(input, iw, ih, rw, true), rw, ih, rh, false);
            // Centre crop. For 96×48 and size 48 this gives crop 24 and top 0; an odd surplus
            // leaves the extra pixel on the right or bottom.
            var crop = (rw - size) / 2;
            var top = (rh - size) / 2;
            var o = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    for (int c = 0; c < 4; c++)
                        o[(y * size + x) * 4 + c] =
                            (byte)Math.Clamp(Math.Round(pass[((y + top) * rw + x + crop) * 4 + c]), 0, 255);
            // DPI is set to match dpiScale, so WPF draws the square at sizeDip without rescaling
            // it.
            var bmp = BitmapSource.Create(size, size, 96 * dpiScale, 96 * dpiScale,
                System.Windows.Media.PixelFormats.Pbgra32, null, o, size * 4);
            // Frozen so it can be handed to another thread and drawn without copying.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return source;
        }
    }

    /// <summary>
    /// <paramref name="source"/> scaled down to fit inside maxWidth × maxHeight, keeping its
    /// shape, and returned untouched when it already fits — enlarging is never the job.
    /// </summary>
    public static BitmapSource FitWithin(BitmapSource source, int maxWidth, int maxHeight)
    {
        // Limited by the tighter side. For example, 1000×500 into 400×400 gives min(0.4, 0.8) =
        // 0.4, so the result is 400×200.
        var scale = Math.Min(maxWidth / (double)source.PixelWidth, maxHeight / (double)source.PixelHeight);
        if (scale >= 1) return source;
        try
        {
            var rgba = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            int iw = rgba.PixelWidth, ih = rgba.PixelHeight;
            var ib = new byte[iw * ih * 4];
            rgba.CopyPixels(ib, iw * 4, 0);
            var input = new float[ib.Length];
            for (int i = 0; i < ib.Length; i++) input[i] = ib[i];
            // Each side is at least 1 pixel, so a very thin image never resamples to zero width or
            // height.
            var rw = Math.Max(1, (int)Math.Round(iw * scale));
            var rh = Math.Max(1, (int)Math.Round(ih * scale));
            var pass = Resample(Resample(input, iw, ih, rw, true), rw, ih, rh, false);
            var o = new byte[rw * rh * 4];
            for (int i = 0; i < o.Length; i++) o[i] = (byte)Math.Clamp(Math.Round(pass[i]), 0, 255);
            var result = BitmapSource.Create(rw, rh, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32, null, o, rw * 4);
            result.Freeze();
            return result;
        }
        catch
        {
            return source;
        }
    }

    /// <summary>A picture on disk as base64 bytes small enough to send in a message.</summary>
    public static string FileToBase64(string path, int maxWidth, int maxHeight)
    {
        if (path is null || !File.Exists(path)) return null;
        string key, cached;
        try
        {
            var fileInfo = new FileInfo(path);
            // The key includes size, write time and limits, so an edited file or a different
            // maxWidth×maxHeight misses the cache instead of returning stale bytes.
            key = $"{fileInfo.FullName}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}|{maxWidth}x{maxHeight}";
        }
        catch { return null; }
        // The lock is released while encoding, so two threads can encode the same file at once;
        // whichever stores last wins, with identical content.
        lock (Shrunk) if (Shrunk.TryGetValue(key, out cached)) return cached;
        // And the answer is remembered per FILE, so the second look at a cut picture costs
        // nothing, and is dropped when the file changes.
        var encoded = MakeBase64(path, maxWidth, maxHeight);
        // Failures are not cached. Past 33 entries the cache is emptied all at once rather than
        // evicting one entry.
        if (encoded != null) { lock (Shrunk) { if (Shrunk.Count > 32) Shrunk.Clear(); Shrunk[key] = encoded; } }
        return encoded;
    }

    private static string MakeBase64(string path, int maxWidth, int maxHeight)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); } catch { return null; }
        try
        {
            using var source = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(source,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Multi-frame files are sent as read, because resizing only the first frame would drop
            // the animation.
            if (decoder.Frames.Count != 1) return Convert.ToBase64String(bytes); // animated: leave it be
            var frame = decoder.Frames[0];
            var resized = FitWithin(frame, maxWidth, maxHeight);
            // FitWithin returns the same instance when no shrink was needed, so the file's own
            // bytes go out unchanged.
            if (ReferenceEquals(resized, frame)) return Convert.ToBase64String(bytes);
            // A PNG — lossless and far smaller for a graphic, which is what made this worth doing;
            // the original bytes stay when they are smaller still.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return Convert.ToBase64String(ms.Length < bytes.Length ? ms.ToArray() : bytes);
        }
        catch
        {
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>Normalised sinc windowed over three lobes, zero beyond.</summary>
    private static double Lanczos(double x)
    {
        // The limit at zero is 1; this branch avoids dividing 0 by 0.
        if (x == 0) return 1;
        if (Math.Abs(x) >= 3) return 0;
        var p = Math.PI * x;
        // This is sin(πx)·sin(πx/3)/(πx·πx/3) multiplied out: 3·sin(p)·sin(p/3)/p².
        return 3 * Math.Sin(p) * Math.Sin(p / 3) / (p * p);
    }

    /// <summary>One pass over every line of the image. Premultiplied alpha throughout, so a
    /// transparent pixel never drags its (irrelevant) colour into a semi-transparent one.</summary>
    private static float[] Resample(float[] input, int width, int height, int newSize, bool horizontal)
    {
        var length = horizontal ? width : height;
        var outWidth = horizontal ? newSize : width;
        var output = new float[outWidth * (horizontal ? height : newSize) * 4];
        // Greater than 1 enlarges, less than 1 shrinks. For example, 400 to 100 gives 0.25, so
        // filter is 4 and support is 12 source pixels on each side.
        var ratio = (double)newSize / length;
        // When shrinking, the kernel widens with the ratio so it averages over every source
        // pixel, which keeps a downscale from shimmering.
        var filter = Math.Max(1, 1 / ratio);
        var support = 3 * filter;
        var start = new int[newSize];
        var weights = new double[newSize][];
        for (int i = 0; i < newSize; i++)
        {
            // Pixel centres are aligned, not corners. When shrinking 400 to 100, output 0 is
            // centred at source 1.5.
            var centre = (i + 0.5) / ratio - 0.5;
            // first and last are the outermost whole pixels strictly inside ±support, where the
            // kernel is not already zero.
            var first = (int)Math.Floor(centre - support) + 1;
            var last = (int)Math.Ceiling(centre + support) - 1;
            var count = last - first + 1;
            var values = new double[count];
            double sum = 0;
            for (int w = first; w <= last; w++)
            {
                var value = Lanczos((w - centre) / filter);
                values[w - first] = value;
                sum += value;
            }
            // Normalised, so edge pixels keep their weight and bounces at the border can't
            // darken or brighten it (Lanczos is not a partition of unity).
            for (int i2 = 0; i2 < values.Length; i2++) values[i2] /= sum;
            start[i] = first;
            weights[i] = values;
        }
        var lines = horizontal ? height : width;
        for (int line = 0; line < lines; line++)
        {
            for (int o = 0; o < newSize; o++)
            {
                double r = 0, g = 0, b = 0, a = 0;
                var v = weights[o];
                for (int k = 0; k < v.Length; k++)
                {
                    // Taps past the image edge reuse the edge pixel, so borders are extended, not
                    // faded to black.
                    var src = Math.Clamp(start[o] + k, 0, length - 1);
                    var p = horizontal ? (line * width + src) * 4 : (src * width + line) * 4;
                    r += input[p] * v[k];
                    g += input[p + 1] * v[k];
                    b += input[p + 2] * v[k];
                    a += input[p + 3] * v[k];
                }
                var index = horizontal ? (line * outWidth + o) * 4 : (o * outWidth + line) * 4;
                // Alpha is clamped first because it is the ceiling for the colour channels below.
                var alpha = (float)Math.Clamp(a, 0, 255);
                output[index + 3] = alpha;
                // Ringing below zero and above alpha would be invalid premultiplied data.
                output[index] = (float)Math.Clamp(r, 0, alpha);
                output[index + 1] = (float)Math.Clamp(g, 0, alpha);
                output[index + 2] = (float)Math.Clamp(b, 0, alpha);
            }
        }
        return output;
    }
}
