/*
 * Grasshopper component that loads an image file into a cached Bitmap and outputs it with a size
 * and pixel-format summary. It also paints the image as a thumbnail over the component on the
 * canvas. The solve reloads only when the path changes, Reload is true, or the file's last-write
 * time is newer than the cached one; otherwise it reuses the cached bitmap. File size and pixel
 * count are capped before an image is kept. The attributes class reads the bitmap through
 * CurrentBitmap, while the component owns it and disposes it before each replacement.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    public class XImageViewer : LicensedGHComponent
    {
        public XImageViewer()
          : base("Image Viewer",
                 "ImgView",
                 "Hiển thị ảnh từ đường dẫn file và xuất Bitmap",
                 "ObnoRix",
                 "Display")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Path", "P", "Đường dẫn ảnh (PNG/JPG/BMP…)", GH_ParamAccess.item);
            p.AddBooleanParameter("Reload", "R", "Bật để nạp lại khi thay ảnh trên đĩa", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Bitmap", "B", "Ảnh đã nạp (System.Drawing.Bitmap)", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Thông tin ảnh (w×h, format)", GH_ParamAccess.item);
        }
        /// <summary>
        /// Cached image shared by the solve outputs and the canvas thumbnail; it is null when no
        /// image is loaded.
        /// </summary>
        private Bitmap _bmp;            // ảnh đã nạp
        /// <summary>
        /// An empty value means nothing valid is cached. It is reset on any load failure so the
        /// next solve tries again.
        /// </summary>
        private string _loadedPath = ""; // để biết khi nào cần nạp lại

        public override void CreateAttributes()
        {
            // GÁN attribute (không phải biến cục bộ)
            m_attributes = new XImageViewerAttributes(this);
        }
        /// <summary>
        /// UTC last-write time of the file when it was loaded, compared on each solve to detect
        /// changes on disk.
        /// </summary>
        private DateTime _loadedTime;
        // ===== Giới hạn an toàn =====
        private const long MaxFileBytes = 256L * 1024 * 1024;     // 256 MB
        private const long MaxPixels = 150_000_000L;             // 150 megapixel (jpeg bomb)

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            string path = null; bool reload = false;

            if (!da.GetData(0, ref path) || string.IsNullOrWhiteSpace(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa nhập đường dẫn ảnh.");
                return;
            }
            da.GetData(1, ref reload);

            if (!File.Exists(path)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File không tồn tại."); return; }

            var fi = new FileInfo(path);
            // The size check runs on every solve, before any decoding. An oversize file therefore
            // stops the solve without outputs, while an image loaded earlier stays cached and
            // drawn.
            if (fi.Length > MaxFileBytes)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"File {fi.Length / 1048576.0:0.#} MB vượt giới hạn {MaxFileBytes / (1024 * 1024)} MB.");
                return;
            }

            var write = File.GetLastWriteTimeUtc(path);
            // The path is compared case-insensitively, so changing only the letter case of the
            // path does not by itself force a reload.
            if (!_loadedPath.Equals(path, StringComparison.OrdinalIgnoreCase) || reload ||
               (_loadedPath == path && write > _loadedTime))
            {
                // The old bitmap is disposed before loading, so a rejected load leaves nothing
                // cached.
                TryDispose(ref _bmp);
                try
                {
                    _bmp = LoadBitmapUnlocked(path);

                    // The product is taken as long so large dimensions cannot overflow int. For
                    // example, 20000×10000 = 200,000,000 pixels exceeds the cap, so the decoded
                    // image is disposed and rejected.
                    if ((long)_bmp.Width * _bmp.Height > MaxPixels)
                    {
                        string dims = $"{_bmp.Width}×{_bmp.Height}";
                        TryDispose(ref _bmp);
                        _loadedPath = "";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Ảnh {dims} vượt giới hạn {MaxPixels / 1_000_000} megapixel.");
                        return;
                    }

                    _loadedPath = path; _loadedTime = write;
                    Message = $"{_bmp.Width}×{_bmp.Height}";
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể đọc ảnh: " + ex.Message);
                    _bmp = null; _loadedPath = "";
                }
            }

            if (_bmp != null)
            {
                da.SetData(0, _bmp);
                da.SetData(1, $"{_bmp.Width}×{_bmp.Height}, PixelFormat={_bmp.PixelFormat}");
            }
        }

        protected override void BeforeSolveInstance()
        {
            // Giữ dòng trạng thái ("w×h") khi đã có ảnh; chỉ xoá khi chưa nạp được ảnh.
            if (_bmp == null) Message = string.Empty;



            base.BeforeSolveInstance();
        }
        /// <summary>
        /// Decodes from a stream opened with read-write sharing and returns a copy. The file is
        /// closed when this method returns, so it can be overwritten on disk, and the last-write
        /// check then picks up the change.
        /// </summary>
        private static Bitmap LoadBitmapUnlocked(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = (Bitmap)Image.FromStream(fs, useEmbeddedColorManagement: true, validateImageData: true))
            {
                return new Bitmap(img); // copy -> nhả handle
            }
        }
        /// <summary>
        /// Disposes the caller's field and sets it to null through the ref parameter; a null field
        /// is left alone.
        /// </summary>
        private static void TryDispose<T>(ref T obj) where T : class, IDisposable
        {
            if (obj != null) { obj.Dispose(); obj = null; }
        }

        // Cho Attributes vẽ thumbnail (không thêm tham số component)
        internal Bitmap CurrentBitmap => _bmp;

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XImageViewer");
        public override Guid ComponentGuid => new Guid("EBDFA51A-2A1E-45AE-BC2F-F2508F8E9000");
    }

    // ========= ATTRIBUTES: VẼ THUMBNAIL (center-fit, NearestNeighbor) =========
    public class XImageViewerAttributes : GH_ComponentAttributes
    {
        public XImageViewerAttributes(IGH_Component owner) : base(owner) { }

        /// <summary>
        /// Draws the normal component first. Then, on the objects channel only, it covers the
        /// component bounds with a black backdrop and draws the cached image scaled to fit and
        /// centred.
        /// </summary>
        protected override void Render(Grasshopper.GUI.Canvas.GH_Canvas canvas, Graphics graphics, Grasshopper.GUI.Canvas.GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects) return;

            var comp = (XImageViewer)Owner;
            var bmp = comp.CurrentBitmap;
            if (bmp == null) return;

            RectangleF bounds = Bounds;
            bounds.Inflate(0, 0);
            if (bounds.Width <= 10 || bounds.Height <= 10) return;

            int iw = bmp.Width, ih = bmp.Height;
            // The smaller ratio keeps the aspect ratio. For example, bounds of 100×60 and a
            // 400×200 image give min(0.25, 0.3) = 0.25, so the image is drawn at 100×50 with 5
            // units above and below.
            float scale = Math.Min(bounds.Width / iw, bounds.Height / ih);
            int dw = (int)(iw * scale), dh = (int)(ih * scale);
            float left = bounds.X + (bounds.Width - dw) / 2f;
            float top = bounds.Y + (bounds.Height - dh) / 2f;

            var destRect = new Rectangle((int)Math.Round(left), (int)Math.Round(top), dw, dh);

            // Không bo góc: draw full vào viewport, giữ tỉ lệ, ít RAM (NearestNeighbor)
            var oldInterp = graphics.InterpolationMode;
            // Nearest-neighbour sampling is set only for this drawing and restored afterwards, so
            // other canvas rendering keeps its own mode.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

            // Nền & viền nhẹ
            graphics.FillRectangle(Brushes.Black, bounds);
            graphics.DrawImage(bmp, destRect);
            graphics.DrawRectangle(Pens.DarkGray, bounds);

            graphics.InterpolationMode = oldInterp;
        }
    }
}
