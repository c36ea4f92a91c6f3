using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    /// <summary>
    /// Inline capsule button ("Bake" style) rendered in the lower part of the component.
    /// </summary>
    internal sealed class BakeButtonAttributes : GH_ComponentAttributes
    {
        private const int ButtonHeight = 22; // tăng cao button lên (px)
        private readonly string _label;
        private readonly Action _onClick;

        private RectangleF _button;
        private bool _pressed;

        public BakeButtonAttributes(IGH_Component owner, string label, Action onClick)
            : base(owner)
        {
            _label = label;
            _onClick = onClick;
        }

        // Extend the bounds so the button lives inside the component body
        protected override void Layout()
        {
            // Base layout runs first so the extra height is added to the final bounds; the button
            // occupies the bottom 22 px, inset 2 px each side.
            base.Layout();

            // Give room for the button at the bottom
            var rect = GH_Convert.ToRectangle(Bounds);
            rect.Height += ButtonHeight; // taller node
            var b = rect;
            b.Y = b.Bottom - ButtonHeight;
            b.Height = ButtonHeight;

            // Inset a bit from the edges for nicer look
            b.Inflate(-2, -2);

            Bounds = rect;
            _button = b;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            if (channel != GH_CanvasChannel.Objects) return;

            var palette = _pressed ? GH_Palette.Grey : GH_Palette.Black;
            // Drawing on the Objects channel only keeps the button from being painted more than once
            // per redraw.
            using (GH_Capsule capsule = GH_Capsule.CreateTextCapsule(_button, _button, palette, _label, 2, 0))
            {
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The click is captured only inside the button and only when the component is
            // unlocked, leaving other mouse handling to the base.
            if (e.Button == MouseButtons.Left && _button.Contains(e.CanvasLocation) && !Owner.Locked)
            {
                _pressed = true;
                sender.Refresh();
                return GH_ObjectResponse.Capture; // capture mouse
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_pressed)
            {
                _pressed = false;
                sender.Refresh();

                // Releasing outside the button cancels the click, but the pressed state is still
                // cleared.
                if (_button.Contains(e.CanvasLocation))
                {
                    // fire the bake on mouse-up inside the button
                    _onClick?.Invoke();
                }
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseUp(sender, e);
        }
    }

    public class BiArcBetweenLines : ObnoRix.Helps.LicensedGHComponent
    {
        public BiArcBetweenLines()
          : base("BiArcBetweenLines",
                 "BiArcLn",
                 "Tạo 2 cung tròn dạng dấu \"~\" nối giữa 2 line.\nCung 1: tiếp tuyến với Start của Line A, đi qua Start(Line A) và C.\nCung 2: tiếp tuyến với End của Line B, đi qua End(Line B) và C.",
                 "ObnoRix", "Geometry")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("Line A", "A", "Danh sách đường thẳng A", GH_ParamAccess.list);
            pManager.AddLineParameter("Line B", "B", "Danh sách đường thẳng B", GH_ParamAccess.list);
            pManager.AddBooleanParameter("G1", "G1",
                "false (mặc định, như bản cũ): C là trung điểm hai trung điểm line — hai cung thường GÃY GÓC tại C. "
                + "true: biarc thật — C chọn sao cho hai cung tiếp tuyến nhau tại C (trơn G1 suốt từ Start(A) tới End(B)).",
                GH_ParamAccess.item, false);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddArcParameter("Arc 1", "A1", "Cung tròn nối từ Start(Line A) tới C", GH_ParamAccess.list);
            pManager.AddArcParameter("Arc 2", "A2", "Cung tròn nối từ End(Line B) tới C", GH_ParamAccess.list);
            pManager.AddPointParameter("Mid C", "C", "Điểm nối hai cung: trung điểm hai trung điểm line (G1 = false) hoặc điểm nối biarc (G1 = true).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var lineAs = new List<Line>();
            var lineBs = new List<Line>();

            if (!DA.GetDataList(0, lineAs)) return;
            if (!DA.GetDataList(1, lineBs)) return;

            bool g1Continuity = false;
            DA.GetData(2, ref g1Continuity);

            if (lineAs.Count == 0 || lineBs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Danh sách Line A hoặc Line B đang rỗng.");
                return;
            }

            int count = Math.Min(lineAs.Count, lineBs.Count);
            if (lineAs.Count != lineBs.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Số lượng A ({lineAs.Count}) và B ({lineBs.Count}) khác nhau. Chỉ xử lý {count} cặp đầu tiên.");
            }

            var outArcs1 = new List<Arc>();
            var outArcs2 = new List<Arc>();
            var midPoints = new List<Point3d>();

            for (int i = 0; i < count; i++)
            {
                var A = lineAs[i];
                var B = lineBs[i];

                // Invalid or sub-1e-6 pairs are skipped, so output lists can be shorter than the
                // input and are aligned with each other, not with the inputs.
                if (!A.IsValid || !B.IsValid || A.Length < 1e-6 || B.Length < 1e-6)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cặp {i}: Line quá ngắn hoặc không hợp lệ. Bỏ qua cặp này.");
                    continue;
                }

                if (g1Continuity)
                {
                    // Biarc thật: hai cung tiếp tuyến nhau tại C — trơn G1 suốt
                    // từ Start(A) tới End(B).
                    if (TryBiarc(A.From, A.Direction, B.To, B.Direction,
                                 out Arc startArc, out Arc endArc, out Point3d joint))
                    {
                        outArcs1.Add(startArc);
                        outArcs2.Add(endArc);
                        midPoints.Add(joint);
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Cặp {i}: không dựng được biarc (hai đầu thẳng hàng với tiếp tuyến). Bỏ qua cặp này.");
                    }
                    continue;
                }

                // Chế độ mặc định: C = trung điểm hai trung điểm line.
                Point3d midA = A.PointAt(0.5);
                Point3d midB = B.PointAt(0.5);
                Point3d C = 0.5 * (midA + midB);

                // Cung 1: đi qua Start(Line A), tiếp tuyến hướng theo A → C
                Point3d p0 = A.From;
                Vector3d t0 = A.Direction;
                if (!TryCreateTangentArc(p0, t0, C, out Arc arc1))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cặp {i}: Không dựng được cung 1 (Start line A → C). Bỏ qua cặp này.");
                    continue;
                }

                // Cung 2: đi qua End(Line B), tiếp tuyến đảo hướng (hướng về B) → C
                Point3d p1 = B.To;
                // The arc is built from End(B) back toward C, so B's direction is reversed to
                // point into the curve.
                Vector3d t1 = -B.Direction;
                if (!TryCreateTangentArc(p1, t1, C, out Arc arc2))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cặp {i}: Không dựng được cung 2 (End line B → C). Bỏ qua cặp này.");
                    continue;
                }

                outArcs1.Add(arc1);
                outArcs2.Add(arc2);
                midPoints.Add(C);
            }

            DA.SetDataList(0, outArcs1);
            DA.SetDataList(1, outArcs2);
            DA.SetDataList(2, midPoints);
        }

        /// <summary>
        /// Biarc G1: dựng hai cung tròn tiếp tuyến nhau tại điểm nối và với hai tiếp tuyến cho trước.
        /// Dùng cùng một khoảng alpha cho cả hai đầu (biarc đối xứng).
        /// </summary>
        private static bool TryBiarc(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1,
                                     out Arc arc1, out Arc arc2, out Point3d joint)
        {
            arc1 = arc2 = Arc.Unset;
            joint = Point3d.Unset;

            if (!t0.Unitize() || !t1.Unitize()) return false;
            Vector3d d = p1 - p0;
            if (d.IsTiny()) return false;

            Vector3d v = t0 + t1;
            // Điều kiện |(p0 + alpha·t0) − (p1 − alpha·t1)| = 2·alpha ⇒ c·alpha² + 2·e·alpha − f = 0
            double c = 4.0 - v * v;
            double e = d * v;
            double f = d * d;

            double alpha;
            if (Math.Abs(c) < 1e-12)
                alpha = Math.Abs(e) < 1e-12 ? double.NaN : f / (2.0 * e);   // t0 ≈ t1: phương trình suy biến thành bậc nhất
            else
                alpha = (-e + Math.Sqrt(e * e + c * f)) / c;                 // nghiệm nhánh dương
            if (!double.IsFinite(alpha) || alpha <= 0.0) return false;

            Point3d p2 = p0 + alpha * t0;       // điểm điều khiển từ Start(A) theo hướng T0
            Point3d p3 = p1 - alpha * t1;       // điểm điều khiển từ End(B) theo hướng ngược T1
            // Joint at the middle of the control points: both distances from p2 and p3 equal α,
            // which makes the two arcs tangent there.
            joint = 0.5 * (p2 + p3);            // điểm nối nằm giữa hai điểm điều khiển

            // Cung 1: qua p0, tiếp tuyến t0 tại p0, nối joint
            arc1 = new Arc(p0, t0, joint);
            // Cung 2: qua p1, tiếp tuyến -t1 tại p1, nối joint
            arc2 = new Arc(p1, -t1, joint);

            return arc1.IsValid && arc2.IsValid;
        }

        /// <summary>
        /// Dựng Arc qua p0 sao cho tiếp tuyến tại p0 là tangent và đi qua pointThrough.
        /// </summary>
        private bool TryCreateTangentArc(Point3d p0, Vector3d tangent, Point3d pointThrough, out Arc arc)
        {
            arc = Arc.Unset;

            Vector3d t = tangent;
            if (!t.Unitize() || t.IsTiny()) return false;

            Vector3d to = pointThrough - p0;
            if (to.IsTiny()) return false;

            // Mặt phẳng chứa t và to ⇒ pháp tuyến n
            Vector3d n = Vector3d.CrossProduct(t, to);
            if (n.IsTiny()) return false; // hai đầu thẳng hàng ⇒ đường thẳng, không có cung
            n.Unitize();

            // Trong mặt phẳng (x, y): đường tròn tâm C = p0 + a·x, tiếp tuyến tại p0 = y ∥ tangent.
            // Điểm qua P: (P·x − a)² + (P·y)² = a² ⇔ (P·x)² + (P·y)² = 2·a·(P·x)
            Vector3d yVec = t;
            Vector3d xVec = Vector3d.CrossProduct(n, yVec);
            if (!xVec.Unitize() || xVec.IsTiny()) return false;

            double px = to * xVec;
            double py = to * yVec;
            // px ≈ 0 means the target lies along the tangent, where the radius would be unbounded.
            if (Math.Abs(px) < 1e-9) return false; // to gần song song tiếp tuyến ⇒ bán kính vô hạn

            // Circle centre at a·x passes through p0 and P: e.g. px=1, py=1 gives a=1, radius 1.
            double a = (px * px + py * py) / (2.0 * px);
            Point3d c = p0 + xVec * a;
            double radius = Math.Abs(a);
            if (radius < 1e-9) return false;

            // Plane axes are (y, x), so Atan2(·x, ·y) gives angles measured in this plane's own
            // frame.
            var plane = new Plane(c, yVec, xVec);
            var circle = new Circle(plane, radius);

            // Tham số góc của p0 và pointThrough trong plane (theo yVec, xVec)
            Vector3d start = p0 - c;
            Vector3d end = pointThrough - c;
            double a0 = Math.Atan2(start * xVec, start * yVec);
            double a1 = Math.Atan2(end * xVec, end * yVec);

            // Lấy cung ngắn hơn (|góc| ≤ π)
            double angle = a1 - a0;
            // Wrapping to [−π, π] picks the shorter arc from p0 to the target point.
            if (angle > Math.PI) angle -= 2.0 * Math.PI;
            if (angle < -Math.PI) angle += 2.0 * Math.PI;

            var domain = new Interval(a0, a0 + angle);
            arc = new Arc(circle, domain);

            return arc.IsValid;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Helps.Helpers.BitmapFromResource("Icons/BiArcBetweenLines");
            }
        }

        public override Guid ComponentGuid => new Guid("C7247B33-48FC-4B52-BCA3-5DBBF5BB5851");
    }
}
