using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ObnoRix.Helps;

namespace ObnoRix.GHComponent
{
    public class ImageDots : ObnoRix.Helps.LicensedGHComponent
    {
        public ImageDots()
          : base(
              name: "ImageDotsToCNC",
              nickname: "DotToCNC",
              description: "[Ngừng phát triển] " + Replacement,
              category: "ObnoRix",
              subcategory: "Image & IFC")
        { }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Helpers.BitmapFromResource("Icons/ImageDots"); }
        }

        public override bool Obsolete { get { return true; } }
        public override Guid ComponentGuid
            => new Guid("6B2DFC7C-BE87-4CDD-97AD-3EBBC46E6644");

        // Thông báo ngừng phát triển: dùng chung cho thông báo runtime trên canvas (sau Solve)
        // và dòng mô tả component — tất cả phải khớp nhau.
        internal const string Replacement =
            "ImageDotsToCNC đã ngừng phát triển. Dùng Image To CNC (ObnoRix › Image): "
          + "cùng việc chấm lỗ từ ảnh, thêm nhiều kiểu lỗ, layout và hàng rào gia công.";

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Image", "Img", "Bitmap/Image, or file path (string)", GH_ParamAccess.item);
            p.AddNumberParameter("Width", "W", "Panel width", GH_ParamAccess.item, 200.0);
            p.AddNumberParameter("Length", "L", "Panel length", GH_ParamAccess.item, 200.0);
            p.AddNumberParameter("Pitch X", "dx", "Hole spacing X", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Pitch Y", "dy", "Hole spacing Y", GH_ParamAccess.item, 5.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert (bright→large)", GH_ParamAccess.item, false);
            p.AddTextParameter("Size Spec", "Sizes", "Either a range \"min~max\" (e.g. 10~20) or a list \"d1,d2,d3\" (e.g. 2,3,5,7,10).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Panel", "Panel", "Panel boundary", GH_ParamAccess.item);
            p.AddCircleParameter("Circles", "C", "Hole circles", GH_ParamAccess.list);
            p.AddTextParameter("CSV", "CSV", "X,Y,Diameter", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // LEGACY: ngừng phát triển, dùng Image To CNC (node mới cùng việc này).
            // Công khai chức năng đã deprecate: nhắc ngay trên node (tooltip)
            // + tin nhắn warning hiện luôn trên canvas sau khi Solve.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Replacement);

            // The pipeline may hand over its own Bitmap, so only a Bitmap built here (owned) is
            // disposed after solving; disposing a pipeline bitmap would break upstream components.
            if (!TryGetBitmap(da, 0, out var bmp, out bool owned) || bmp == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image is null/unsupported. Provide Bitmap/Image or a file path.");
                return;
            }

            try
            {
                SolveWithBitmap(da, bmp);
            }
            finally
            {
                if (owned) bmp.Dispose();
            }
        }

        private void SolveWithBitmap(IGH_DataAccess da, Bitmap bmp)
        {
            // Read inputs
            double W = 0, L = 0, dx = 0, dy = 0;
            bool inv = false;
            string sizeSpec = string.Empty;

            // Width and length are validated before pitch so one error message names the first bad
            // input.
            if (!da.GetData(1, ref W) || !da.GetData(2, ref L) || W <= 0 || L <= 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid panel size."); return; }
            if (!da.GetData(3, ref dx) || dx <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid dx."); return; }
            if (!da.GetData(4, ref dy) || dy <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid dy."); return; }
            da.GetData(5, ref inv);
            da.GetData(6, ref sizeSpec);
            var szParsed = ObnoRix.Helps.Helpers.ParseSizes(sizeSpec);
            if (szParsed.Error != null)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Sizes parse error: " + szParsed.Error); return; }
            bool isRange = szParsed.IsRange;
            double sMin = szParsed.Min;
            double sMax = szParsed.Max;
            List<double> diaList = szParsed.List;

            // (Optional) output the panel outline
            var rect = new Polyline(new[]
            {
                new Point3d(0,0,0), new Point3d(W,0,0), new Point3d(W,L,0),
                new Point3d(0,L,0), new Point3d(0,0,0)
            });
            var panelCurve = new PolylineCurve(rect);
            da.SetData(0, panelCurve);

            // Geometry
            int nx = Math.Max(1, (int)Math.Floor(W / dx));   // số ô theo X
            // At least one cell per axis even when the pitch exceeds the panel; W=200, dx=5 gives
            // 40 columns.
            int ny = Math.Max(1, (int)Math.Floor(L / dy));   // số ô theo Y

            // Clamp đường kính để không chạm biên (nếu bạn muốn giới hạn theo pitch)
            double dMaxByPitch = 0.98 * Math.Min(dx, dy); // chừa chút an toàn

            var circles = new List<Circle>();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("X,Y,Diameter"); // header

            // Khóa bitmap chỉ ĐỌC mỗi Solve thay vì mỗi-pixel trong SampleGray (getter GDI+ rất đắt)
            var fmt = bmp.PixelFormat;
            if (fmt != PixelFormat.Format24bppRgb && fmt != PixelFormat.Format32bppArgb && fmt != PixelFormat.Format32bppRgb)
                fmt = PixelFormat.Format24bppRgb;
            var fullRect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // LockBits below asks for fmt; when the source format is unsupported a copy is read
            // instead, so the caller's bitmap is never locked in a foreign format or altered.
            Bitmap src = (bmp.PixelFormat == fmt) ? bmp : new Bitmap(bmp); // bmp thuộc pipeline GH: copy nếu cần, không sửa bmp gốc
            var distinct = new List<double>();
            if (!isRange)
            {
                // List mode drops non-positive sizes, clamps each to 98% of the smaller pitch and
                // deduplicates after clamping, so with dx=dy=5 the list 2,5,7 becomes 2,4.9.
                distinct = diaList.Where(v => v > 0).Select(v => Math.Min(v, dMaxByPitch)).Distinct().OrderBy(v => v).ToList();
                // An empty list here returns before LockBits, so no bitmap is locked on this path;
                // the copy made above is not disposed on this return.
                if (distinct.Count == 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "All diameters in list are invalid or exceed pitch."); return; }
            }
            BitmapData bd = null;
            try
            {
                bd = src.LockBits(fullRect, ImageLockMode.ReadOnly, fmt);
                for (int j = 0; j < ny; j++)
                {
                    // Centres sit mid-cell: j=0 with dy=5 gives Y=2.5; the skip only triggers when
                    // one cell is wider than the panel.
                    double Y = (j + 0.5) * dy;            // Y tăng theo trục dọc
                    if (Y <= 0 || Y >= L) continue;   // không chạm biên

                    for (int i = 0; i < nx; i++)
                    {
                        double X = (i + 0.5) * dx;           // X tăng theo trục ngang
                        if (X <= 0 || X >= W) continue;   // không chạm biên

                        // u,v ∈ [0..1] lấy theo toạ độ thực (không phụ thuộc kích thước ảnh)
                        double u = X / W;                     // 0..1 trái→phải
                        // Panel Y grows upward while image rows grow downward, so v is flipped; u
                        // and v depend only on panel size, not image resolution.
                        double v = 1.0 - (Y / L);             // 0..1 theo image space

                        // Lấy mẫu ảnh
                        double gray = ObnoRix.Helps.Helpers.SampleGray(src, u, v, bd); // 0..1

                        double dia;
                        if (isRange)
                        {
                            dia = ObnoRix.Helps.Helpers.MapGrayToDiameter(gray, inv, sMin, sMax, dMaxByPitch);
                        }
                        else
                        {
                            double minD = distinct.First(), maxD = distinct.Last();
                            // Without Invert dark pixels (low gray) give large holes; t=0.25 over
                            // sizes 2..10 targets 4 before snapping to the nearest listed size.
                            double t = inv ? gray : (1.0 - gray);
                            double targetD = minD + t * (maxD - minD);
                            dia = ObnoRix.Helps.Helpers.ChooseNearest(distinct, targetD, dMaxByPitch);
                        }
                        // Near-zero diameters leave the cell empty instead of emitting a hole too
                        // small to drill.
                        if (dia <= 0.05) continue;   // quá nhạt → bỏ trống

                        double r = 0.5 * dia;
                        var center = new Point3d(X, Y, 0.0);

                        // Bỏ qua nếu vòng chạm biên panel
                        if (center.X - r < 0 || center.X + r > W || center.Y - r < 0 || center.Y + r > L) continue;

                        circles.Add(new Circle(Plane.WorldXY, center, r));
                        sb.AppendLine($"{X:0.###},{Y:0.###},{dia:0.###}");
                    }
                }
            }
            finally
            {
                // Unlock must happen before disposing the copy, and the pipeline bitmap is only
                // unlocked, never disposed.
                if (bd != null) src.UnlockBits(bd);
                if (!ReferenceEquals(src, bmp)) src.Dispose();
            }

            // Outputs
            da.SetDataList(1, circles);
            da.SetData(2, sb.ToString());
        }

        private static bool TryGetBitmap(IGH_DataAccess da, int index, out Bitmap bmp, out bool owned)
        {
            bmp = null;
            owned = false;

            object value = null;
            if (!da.GetData(index, ref value) || value == null) return false;

            // Unwrap Grasshopper goo
            if (value is GH_ObjectWrapper ow && ow.Value != null) value = ow.Value;

            if (value is Bitmap b)
            {
                // Pipeline-owned: owned stays false so the caller never disposes it.
                bmp = b; // Caller owns; don't dispose if you got it from pipeline
                return true;
            }

            if (value is System.Drawing.Image img)
            {
                bmp = new Bitmap(img);
                owned = true; // We created a new Bitmap; dispose in caller
                return true;
            }

            if (value is GH_String ghs) value = ghs.Value;
            if (value is string path && File.Exists(path))
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var fileImg = System.Drawing.Image.FromStream(fs))
                {
                    // Copying into a new Bitmap releases the stream, so the file is not kept open
                    // after the using block.
                    bmp = new Bitmap(fileImg); // decouple from file handle
                }
                owned = true;
                return true;
            }

            return false;
        }
    }
}
