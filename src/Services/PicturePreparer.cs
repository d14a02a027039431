using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mivovo.Services;

/// <summary>
/// Turns a chosen picture into two copies of it: the picture that is sent, and the
/// small preview that stands for it in the chat and the library.
///
/// The picture is sent as it came where it can be, and otherwise made smaller and
/// re-encoded to fit under the limit that is passed in; the preview is always made smaller,
/// so a page of a hundred previews costs a hundred thumbnails rather than a hundred pictures.
/// </summary>
public static class PicturePreparer
{
    /// <summary>The longest side the picture itself is kept within - above this it is made smaller
    /// rather than shipped whole.</summary>
    public const int LongestSide = 2560;

    /// <summary>What is already small enough is sent exactly as it is.</summary>
    public const int KeepAsIsBytes = 3 * 1024 * 1024;

    public const int PreviewWidth = 480;
    public const int PreviewHeight = 360;

    /// <summary>
    /// Thumbnail is the preview as a bitmap to show at once, while Preview holds its encoded bytes.
    /// </summary>
    public sealed record Prepared(byte[] Picture, byte[] Preview, int Width, int Height, string Kind, ImageSource Thumbnail);

    /// <summary>The picture and its preview, ready to give to the server.</summary>
    public static Prepared Prepare(byte[] original, int maxPictureBytes, int maxPreviewBytes)
    {
        BitmapDecoder decoder;
        // OnLoad decodes everything now, so the stream is not needed afterwards, and
        // PreservePixelFormat keeps alpha formats visible to HasTransparency.
        try { decoder = BitmapDecoder.Create(new MemoryStream(original), BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad); }
        catch { throw new PictureProblem("That isn't a picture MIVOVO can open. PNG, JPEG, GIF and BMP pictures work."); }
        if (decoder.Frames.Count == 0) throw new PictureProblem("That picture is empty.");

        // Only the first frame is used, so an animated GIF's preview is its first frame.
        var source = (BitmapSource)decoder.Frames[0];
        source = TurnUpright(source, Orientation(decoder.Frames[0]));   // a camera's turn is in the metadata, not the pixels, so it is applied here before anything else
        // The bitmap is frozen so it can be used from a thread other than the one that decoded it.
        if (source.CanFreeze) source.Freeze();

        var transparent = HasTransparency(source.Format);
        var isGif = decoder is GifBitmapDecoder;
        var isPng = decoder is PngBitmapDecoder;
        var isJpeg = decoder is JpegBitmapDecoder;
        var longest = Math.Max(source.PixelWidth, source.PixelHeight);

        // The picture itself. A GIF that fits is sent exactly as it came, because anything
        // remade from it would be a single still; a PNG small enough already is sent as it
        // came too. A JPEG within the longest side is re-encoded at its own size. Anything
        // else is made smaller and encoded as PNG when something transparent is in the way,
        // JPEG when nothing is.
        byte[] picture; string kind;
        BitmapSource resized;
        // A GIF over the limit falls through to the last branch and goes out as a single still.
        if (isGif && original.Length <= maxPictureBytes)
        {
            picture = original; kind = "gif";
        }
        else if (isPng && original.Length <= KeepAsIsBytes && longest <= LongestSide)
        {
            picture = original; kind = "png";
        }
        else if (isJpeg && longest <= LongestSide)
        {
            // Encoding from the turned source puts a camera's turn into the pixels of what is
            // sent.
            picture = Jpeg(source, 90); kind = "jpeg";      // re-encoded at its own size
        }
        else
        {
            resized = Fit(source, LongestSide, LongestSide);
            if (transparent)
            {
                picture = Encode(new PngBitmapEncoder(), resized); kind = "png";
                if (picture.Length > maxPictureBytes) { picture = Jpeg(resized, 85); kind = "jpeg"; }   // still too big at this size - trade detail for fitting under the limit
            }
            else { picture = Jpeg(resized, 85); kind = "jpeg"; }
        }
        if (picture.Length > maxPictureBytes)
            throw new PictureProblem($"That picture is too big to send, even made smaller - the most is {maxPictureBytes / (1024 * 1024)} MB.");

        // And the preview, made smaller from the same decoded picture.
        var small = Fit(source, PreviewWidth, PreviewHeight);
        var preview = transparent ? Encode(new PngBitmapEncoder(), small) : Jpeg(small, 80);
        // The preview falls back to quality 70, and then to a 240x180 fit at 70.
        if (preview.Length > maxPreviewBytes) preview = Jpeg(small, 70);
        if (preview.Length > maxPreviewBytes) preview = Jpeg(Fit(source, 240, 180), 70);

        // The size the picture is reported at is what was kept, not what was asked for -
        // a picture small enough to keep was kept its own size. A GIF is never resampled, so it
        // joins the kept-as-it-was cases: the decoder's own width is the one it will be shown at.
        resized = Fit(source, LongestSide, LongestSide);
        return new Prepared(picture, preview, kind is "gif" || picture == original ? source.PixelWidth : resized.PixelWidth,
                            kind is "gif" || picture == original ? source.PixelHeight : resized.PixelHeight, kind, small);
    }

    /// <summary>The clipboard's picture, encoded as PNG.</summary>
    public static byte[] FromClipboardImage(BitmapSource image) => Encode(new PngBitmapEncoder(), image);

    /// <summary>A picture's bytes, decoded for somewhere to show.</summary>
    public static ImageSource? Decode(byte[] data)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    private static BitmapSource Fit(BitmapSource source, int maxWidth, int maxHeight)
    {
        // The scale is capped at 1, so nothing is ever enlarged. 4000x3000 into 480x360 scales by
        // 0.12 to 480x360, and 1000x200 scales by 0.48 to 480x96.
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / source.PixelWidth, (double)maxHeight / source.PixelHeight));
        if (scale >= 1) return source;
        var small = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        small.Freeze();
        return small;
    }

    private static byte[] Jpeg(BitmapSource source, int quality)
    {
        var flat = HasTransparency(source.Format) ? OnWhite(source) : source;
        return Encode(new JpegBitmapEncoder { QualityLevel = quality }, flat);
    }

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource source)
    {
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A version of a picture with nothing transparent in it, for the things - JPEG,
    /// mainly - that have no transparency and would otherwise show it as black.</summary>
    private static BitmapSource OnWhite(BitmapSource source)
    {
        // Converting to Bgra32 gives four bytes per pixel with alpha in the fourth, whatever the
        // source format.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);

        var flat = new byte[width * height * 3];
        for (int i = 0, o = 0; i < pixels.Length; i += 4, o += 3)
        {
            var a = pixels[i + 3];
            // Each channel is blended over white: alpha 0 gives 255, alpha 255 keeps the channel,
            // and alpha 128 over a channel of 0 gives 127. The largest product, 255 times 255,
            // fits in an int.
            flat[o] = (byte)((pixels[i] * a + 255 * (255 - a)) / 255);
            flat[o + 1] = (byte)((pixels[i + 1] * a + 255 * (255 - a)) / 255);
            flat[o + 2] = (byte)((pixels[i + 2] * a + 255 * (255 - a)) / 255);
        }
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, flat, width * 3);
        result.Freeze();
        return result;
    }

    private static bool HasTransparency(PixelFormat format) =>
        format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 ||
        format == PixelFormats.Prgba64 || format == PixelFormats.Rgba64 ||
        format == PixelFormats.Prgba128Float || format == PixelFormats.Rgba128Float;

    /// <summary>How a camera's metadata says this picture wants turning to be upright, 1-8 in the TIFF
    /// way (1 is already right) - missing or unreadable metadata is 1.</summary>
    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            // Tag 274 is the EXIF orientation; a format without it, or metadata that throws on
            // query, gives 1.
            if (frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("/app1/ifd/{ushort=274}") &&
                metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort o)
                return o;
        }
        catch { }
        return 1;
    }

    /// <summary>The orientation's turn, applied to the pixels, so what is sent, shown and
    /// previewed is upright.</summary>
    private static BitmapSource TurnUpright(BitmapSource source, int orientation)
    {
        // Only the plain turns are applied; the mirrored values 2, 4, 5 and 7 are treated as
        // upright.
        var angle = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (angle == 0) return source;                 // nearly every picture - no quality lost with no work done
        var turned = new TransformedBitmap(source, new RotateTransform(angle));
        turned.Freeze();
        return turned;
    }

    public sealed class PictureProblem(string message) : Exception(message);
}
