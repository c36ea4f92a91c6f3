/*
 * Loads an image file from a path, outputs it as a `System.Drawing.Bitmap` with a size and format
 * string, and draws a thumbnail of it over the component on the canvas. Loaded bitmaps are cached
 * by full path and reused until Reload is set or the file's write time or length changes. Each
 * solution records the paths it used so that `AfterSolveInstance` can drop cache entries for other
 * paths. The last shown bitmap is kept in `_bmp`, and the attributes class asks `CurrentThumbnail`
 * for a downscaled copy of it, which is rebuilt when `_bmp` changes to a different object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using ObnoRix.Helps;
using Helpers = ObnoRix.Helps.Helpers;

namespace ObnoRix.GH
{
    /// <summary>
    /// Grasshopper component whose attributes paint a thumbnail of the last bitmap it output.
    /// </summary>
    public class XImageViewer : LicensedGHComponent
    {
        /// <summary>
        /// One cache entry: the decoded bitmap together with the file write time and length it was
        /// read at, used to detect on-disk changes.
        /// </summary>
        private sealed class LoadedBitmap
        {
            public LoadedBitmap(Bitmap bitmap, DateTime lastWriteUtc, long length)
            {
                Bitmap = bitmap;
                LastWriteUtc = lastWriteUtc;
                Length = length;
            }

            public Bitmap Bitmap { get; }
            public DateTime LastWriteUtc { get; }
            public long Length { get; }
        }

        /// <summary>
        /// Bitmap from the last successful solve. It is cleared when loading fails, and the
        /// thumbnail is derived from it.
        /// </summary>
        private Bitmap _bmp;
        private Bitmap _thumbnail;
        /// <summary>
        /// Bitmap the current thumbnail was made from, compared by reference to decide whether the
        /// thumbnail is stale.
        /// </summary>
        private Bitmap _thumbnailSource;

        private const int ThumbnailSize = 512;
        /// <summary>
        /// Limits checked in order: file size before decoding (256 MB) and pixel count after
        /// decoding (150 million pixels).
        /// </summary>
        private const long MaxFileBytes = 256L * 1024 * 1024;
        private const long MaxPixels = 150L * 1000 * 1000;
        /// <summary>
        /// Path keys compare without case, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, LoadedBitmap> _loaded =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths requested during the current solution; it is cleared in `BeforeSolveInstance`
        /// and read in `AfterSolveInstance`.
        /// </summary>
        private readonly HashSet<string> _usedThisSolution =
            new(StringComparer.OrdinalIgnoreCase);

        public XImageViewer()
            : base("Image Viewer", "ImgView",
                  "Hiển thị ảnh từ đường dẫn file và xuất Bitmap",
                  "ObnoRix", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Path", "P", "Đường dẫn ảnh (PNG/JPG/BMP…)", GH_ParamAccess.item);
            p.AddBooleanParameter("Reload", "R", "Bật để nạp lại khi thay ảnh trên đĩa",
                                  GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Bitmap", "B", "Ảnh đã nạp (System.Drawing.Bitmap)", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Thông tin ảnh (w×h, format)", GH_ParamAccess.item);
        }

        public override void CreateAttributes()
        {
            m_attributes = new XImageViewerAttributes(this);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            string path = null;
            bool reload = false;

            // An absent or blank path only warns and leaves both outputs unset.
            if (!da.GetData(0, ref path) || string.IsNullOrWhiteSpace(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa nhập đường dẫn ảnh.");
                return;
            }
            da.GetData(1, ref reload);

            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File không tồn tại.");
                return;
            }
            var fileInfo = new FileInfo(path);
            var fileLength = fileInfo.Length;
            if (fileLength > MaxFileBytes)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"File {fileLength / 1048576d:0.#} MB vượt giới hạn {MaxFileBytes / 1048576} MB.");
                return;
            }
            // Normalising to a full path lets relative and absolute spellings of the same file hit
            // the same cache entry.
            var fullPath = Path.GetFullPath(path);
            var lastWriteUtc = File.GetLastWriteTimeUtc(path);
            // The path is marked as used before loading, so an entry for it is not treated as
            // stale in this solution even if the load fails.
            _usedThisSolution.Add(fullPath);

            // The file is re-read on a cache miss, when Reload is true, or when the write time or
            // length differs from the cached entry. Otherwise the cached bitmap is reused without
            // touching the file contents.
            if (!_loaded.TryGetValue(fullPath, out LoadedBitmap loaded)
                || reload
                || loaded.LastWriteUtc != lastWriteUtc
                || loaded.Length != fileLength)
            {
                // The old entry is removed first, so a failed reload leaves nothing cached for
                // this path.
                _loaded.Remove(fullPath);
                Bitmap loadedBitmap = null;
                try
                {
                    loadedBitmap = LoadBitmapUnlocked(path);
                    // The product is computed as a long because width × height can exceed the int
                    // range. For example, 50000 × 50000 is 2.5 billion.
                    if ((long)loadedBitmap.Width * loadedBitmap.Height > MaxPixels)
                    {
                        var size = $"{loadedBitmap.Width}×{loadedBitmap.Height}";
                        loadedBitmap.Dispose();
                        _bmp = null;
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Ảnh {size} vượt giới hạn {MaxPixels / 1000000L} megapixel.");
                        return;
                    }
                    loaded = new LoadedBitmap(loadedBitmap, lastWriteUtc, fileLength);
                    _loaded[fullPath] = loaded;
                }
                catch (Exception ex)
                {
                    // Disposes a bitmap that was decoded before the failure, and clears `_bmp` so
                    // the thumbnail no longer shows the previous image.
                    loadedBitmap?.Dispose();
                    _bmp = null;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể đọc ảnh: " + ex.Message);
                    return;
                }
            }

            // The cached bitmap object itself is output and shown, so downstream components
            // receive the same instance that the cache holds.
            var bitmap = loaded.Bitmap;
            _bmp = bitmap;
            Message = $"{bitmap.Width}×{bitmap.Height}";
            da.SetData(0, bitmap);
            da.SetData(1, $"{bitmap.Width}×{bitmap.Height}, PixelFormat={bitmap.PixelFormat}");
        }

        protected override void BeforeSolveInstance()
        {
            // Clears the size label only when nothing is loaded, so a valid image keeps its label
            // between solutions.
            if (_bmp == null)
                Message = string.Empty;
            _usedThisSolution.Clear();
            base.BeforeSolveInstance();
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // The stale-path scan only runs when the cache holds more entries than the paths used
            // this solution. Entries for paths not used in this solution are removed.
            if (_loaded.Count > _usedThisSolution.Count)
            {
                var stale = new List<string>();
                foreach (var key in _loaded.Keys)
                {
                    if (!_usedThisSolution.Contains(key))
                        stale.Add(key);
                }
                foreach (var key in stale)
                    _loaded.Remove(key);
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Removing the component empties the cache and frees the thumbnail.
            _loaded.Clear();
            _bmp = null;
            ReleaseThumbnail();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            // Unloading the document frees only the thumbnail. Cached bitmaps and `_bmp` stay, so
            // the thumbnail can be rebuilt later.
            if (context == GH_DocumentContext.Unloaded)
                ReleaseThumbnail();
        }

        // Thumbnail cache: tạo lại khi ảnh thay đổi (so sánh reference), nhả khi xoá hoặc đóng doc.
        internal Bitmap CurrentThumbnail()
        {
            // The thumbnail is reused while `_bmp` is the same object it was made from; a new
            // bitmap object forces a rebuild.
            var source = _bmp;
            if (source == null)
                return null;
            if (ReferenceEquals(source, _thumbnailSource) && _thumbnail != null)
                return _thumbnail;

            ReleaseThumbnail();
            try
            {
                var w = source.Width;
                var h = source.Height;
                // The longest side is scaled to at most 512 pixels, and smaller images are never
                // enlarged. For example, 2000×1000 gives scale 0.256 and a 512×256 thumbnail,
                // while 300×200 stays 300×200.
                var scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(w, h));
                var tw = Math.Max(1, (int)Math.Round(w * scale));
                var th = Math.Max(1, (int)Math.Round(h * scale));
                // Each side is clamped to at least 1 pixel so a very thin image still yields a
                // valid bitmap.
                var thumb = new Bitmap(tw, th, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(source, new Rectangle(0, 0, tw, th), 0, 0, w, h, GraphicsUnit.Pixel);
                }
                _thumbnail = thumb;
                _thumbnailSource = source;
            }
            catch (Exception)
            {
                ReleaseThumbnail();
            }
            // Returns null if drawing the thumbnail threw an exception, because the catch block
            // released it.
            return _thumbnail;
        }

        private void ReleaseThumbnail()
        {
            _thumbnail?.Dispose();
            _thumbnail = null;
            _thumbnailSource = null;
        }

        /// <summary>
        /// Exposes the shown bitmap to other code in the assembly without going through the
        /// outputs.
        /// </summary>
        internal Bitmap CurrentBitmap => _bmp;

        /// <summary>
        /// Decodes a copy of the image so the returned bitmap does not depend on the file stream.
        /// The stream is opened with read/write sharing so that other programs can keep the file
        /// open or rewrite it.
        /// </summary>
        private static Bitmap LoadBitmapUnlocked(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var original = Image.FromStream(stream, true, true))
            {
                // Copying into a new `Bitmap` lets both `using` blocks close the stream and the
                // decoded image. GDI+ requires a stream to stay open while an image decoded from
                // it is in use.
                return new Bitmap(original);
            }
        }

        protected override Bitmap Icon =>
            Helpers.BitmapFromResource("Icons/XImageViewer");

        public override Guid ComponentGuid =>
            new Guid("EBDFA51A-2A1E-45AE-BC2F-F2508F8E9000");


    }

    /// <summary>
    /// Canvas attributes that paint the owner's thumbnail over the component's standard body.
    /// </summary>
    public class XImageViewerAttributes : GH_ComponentAttributes
    {
        public XImageViewerAttributes(IGH_Component owner) : base(owner)
        {
        }

        /// <summary>
        /// Normal component rendering happens first, then the thumbnail is painted over it during
        /// the Objects channel only.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            if (channel != GH_CanvasChannel.Objects)
                return;

            // The cast assumes the owner is an `XImageViewer`, which is the only type that creates
            // these attributes here.
            var thumb = ((XImageViewer)Owner).CurrentThumbnail();
            if (thumb == null)
                return;

            var b = Bounds;
            b.Inflate(0, 0);
            // Bounds of 10 pixels or less in either direction are skipped.
            if (b.Width <= 10 || b.Height <= 10)
                return;

            var imgW = thumb.Width;
            var imgH = thumb.Height;
            // Fit-inside scaling keeps the aspect ratio. With 150×150 bounds and a 512×256
            // thumbnail, the scale is min(0.293, 0.586), giving 150×75.
            var scale = Math.Min(b.Width / (float)imgW, b.Height / (float)imgH);
            var fitW = (int)(imgW * scale);
            var fitH = (int)(imgH * scale);

            // Centres the image in the bounds. In the 150×75 example it is shifted down by 37.5
            // pixels, which rounds to 38.
            var imgX = b.X + (b.Width - fitW) / 2f;
            var imgY = b.Y + (b.Height - fitH) / 2f;
            var imgRect = new Rectangle(
                (int)Math.Round(imgX),
                (int)Math.Round(imgY),
                fitW,
                fitH);

            // The previous interpolation mode is saved and restored so the bicubic setting does
            // not carry over to later canvas drawing.
            var oldInterpolation = graphics.InterpolationMode;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // A black fill covers the whole component body before the thumbnail and a grey border
            // are drawn on top.
            graphics.FillRectangle(Brushes.Black, b);
            graphics.DrawImage(thumb, imgRect);
            graphics.DrawRectangle(Pens.DarkGray, b.X, b.Y, b.Width, b.Height);
            graphics.InterpolationMode = oldInterpolation;
        }
    }
}
