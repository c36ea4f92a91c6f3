/*
 * Turns a loosely typed input into a new Bitmap owned by the caller. The input can be a bitmap,
 * any other image, or the path of an existing file; any other input returns false with a null
 * bitmap.
 */
using Grasshopper.Kernel;
using Rhino;
using System.Drawing;
using RalveLio.ClassUseful;

namespace BelbeVan.Utils
{
    public static class GHBitmap
    {
        public static bool TryGet(object input, out Bitmap bmp)
        {
            bmp = null;
            switch (input)
            {
                case Bitmap b:
                    // The Bitmap case must come before the broader Image case, or it could never
                    // match.
                    bmp = new Bitmap(b);
                    return true;
                case Image im:
                    bmp = new Bitmap(im);
                    return true;
                case string path when !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path):
                    // The loaded image is disposed once copied, so the file is not held open.
                    using (var img = Image.FromFile(path))
                        bmp = new Bitmap(img);
                    return true;
                default:
                    return false;
            }
        }
    }
}
