/*
 * Loads an image file or a Bitmap into a GrayImage. ReadFile decodes the file, reads its EXIF
 * orientation tag, copies the image into a Bitmap and rotates or flips it upright. Read then
 * redraws it onto a white 32-bit ARGB canvas and converts each pixel to a luma value in [0,1], so
 * transparent areas come out white.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ToolCore.ImageCnc;

namespace ToolCore.WindowsImageCnc;

/// <summary>Locks RGBA once and converts pixels to a private luma buffer; the returned image owns its pixels.</summary>
public static class BitmapGrayImageReader
{
    private const int ExifOrientationId = 0x0112;

    public static GrayImage ReadFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Image path is empty.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Image file was not found.", path);

        // FileShare.ReadWrite allows opening a file another process holds open for writing;
        // validateImageData has GDI+ check the data while decoding.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var source = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
        // The tag is read from the decoded source before the Bitmap copy, and the copy is then
        // turned so its rows follow the upright view.
        var orientation = ReadOrientation(source);
        using var bitmap = new Bitmap(source);
        ApplyOrientation(bitmap, orientation);
        return Read(bitmap);
    }

    public static GrayImage Read(Bitmap bitmap)
    {
        if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));

        // Materialize a decode-neutral RGBA canvas once. White is the physical default for transparency.
        using var canonical = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(canonical))
        {
            // Clearing to white makes transparent pixels white, and drawing converts any source
            // format to one known byte layout.
            graphics.Clear(Color.White);
            graphics.DrawImage(bitmap,
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel);
        }

        var bounds = new Rectangle(0, 0, canonical.Width, canonical.Height);
        BitmapData data = null;
        try
        {
            data = canonical.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // The absolute stride is the byte length of one padded row; the row offset below
            // depends on the stride's sign.
            int stride = Math.Abs(data.Stride);
            var bytes = new byte[checked(stride * canonical.Height)];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            var pixels = new double[checked(canonical.Width * canonical.Height)];
            for (int y = 0; y < canonical.Height; y++)
            {
                int row = data.Stride >= 0 ? y * stride : (canonical.Height - 1 - y) * stride;
                int target = y * canonical.Width;
                for (int x = 0; x < canonical.Width; x++)
                {
                    // In memory, Format32bppArgb stores each pixel as blue, green, red and alpha
                    // bytes.
                    int offset = row + x * 4;
                    double b = bytes[offset + 0];
                    double g = bytes[offset + 1];
                    double r = bytes[offset + 2];
                    double alpha = bytes[offset + 3] / 255.0;
                    // Rec. 709 luma weights on the stored 0..255 channel values, so opaque pure
                    // red gives 0.2126.
                    double luma = (0.2126 * r + 0.7152 * g + 0.0722 * b);
                    // Alpha blends toward white: alpha 0.5 over black gives (0 + 0.5 * 255) / 255
                    // = 0.5.
                    pixels[target + x] = ((alpha * luma) + ((1.0 - alpha) * 255.0)) / 255.0;
                }
            }

            // The new array is handed over without a copy.
            return new GrayImage(canonical.Width, canonical.Height, pixels, takeOwnership: true);
        }
        finally
        {
            // Unlocks even when the conversion throws.
            if (data != null) canonical.UnlockBits(data);
        }
    }

    /// <summary>
    /// Returns 1, which ApplyOrientation treats as no change, when the tag is absent, shorter than
    /// two bytes, or reading it throws.
    /// </summary>
    private static int ReadOrientation(Image image)
    {
        try
        {
            if (Array.IndexOf(image.PropertyIdList, ExifOrientationId) < 0) return 1;
            var item = image.GetPropertyItem(ExifOrientationId);
            if (item?.Value == null || item.Value.Length < 2) return 1;
            return BitConverter.ToUInt16(item.Value, 0);
        }
        catch { return 1; }
    }

    private static void ApplyOrientation(Bitmap bitmap, int orientation)
    {
        // Maps orientation values 2 to 8 to GDI+ rotate/flip operations; 1 and any other value
        // leave the bitmap as it is.
        var flip = orientation switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone
        };
        if (flip != RotateFlipType.RotateNoneFlipNone) bitmap.RotateFlip(flip);
    }
}
