/*
 * Turns a list of Rhino Breps of rectangular box bars into a sheet of fabrication drawings. Run
 * analyses each distinct Brep object once, in parallel and through an optional cache, into a Bar
 * measured in a local frame: X along the length, Y across the width, Z through the height, the
 * largest face on top. Bars that match under one of eight axis turns share a Cell. Draw fills each
 * cell with a hidden-line plan view, an optional side view, dimensions and text. Arrange then
 * sizes a uniform grid, moves every cell's content onto the sheet plane, and records per-bar
 * transforms. Summarise writes the report, so Draw must run before Arrange and Arrange before
 * Summarise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    // Bản vẽ gia công thanh hộp: mỗi nhóm thanh giống nhau → một ô gồm hình chiếu bằng,
    // mặt cạnh (khi cần), kích thước, góc cắt và dòng mô tả; các ô được xếp thành lưới trên tờ.
    public static class BoxBarDrawingEngine
    {
        /// <summary>
        /// Kind of a DimSpec: HDim records Horizontal, VDim records Vertical, and AngleAtEnd
        /// records Angle.
        /// </summary>
        public enum DimKind { Horizontal, Vertical, Angle }

        /// <summary>
        /// How TextBox places text around the label plane's origin. BottomCenter centres the text
        /// horizontally with its baseline on the origin, MiddleCenter centres it both ways, and
        /// BottomLeft starts it at the origin.
        /// </summary>
        public enum TextAlign { BottomCenter, MiddleCenter, BottomLeft }

        /// <summary>
        /// Analyze turns this into sinTol and cosTol. At 0.2° these are about 0.0035 and 0.999994.
        /// A patch or face counts as a side when its normal is within this angle of perpendicular
        /// to the long axis, and triangles or cut faces merge only when their normals agree within
        /// it.
        /// </summary>
        public const double AngleToleranceDeg = 0.2;

        // Loại đường bao của HiddenLineDrawing bị bỏ qua khi chiếu.
        private const int ExcludedSilhouetteType = 4096;

        /// <summary>
        /// Run reads these fields once. Non-positive TextHeight and Tolerance fall back to 5 and
        /// 0.01, and a non-positive Margin falls back to twice the text height.
        /// </summary>
        public sealed class Options
        {
            // 0 → tự chọn số cột. >0 → số cột cố định.
            public int Columns;
            // 0 → vẽ mặt cạnh khi có vát nghiêng hoặc mặt cắt không phẳng / nhiều mặt;
            // 1 → luôn vẽ; 2 → không.
            public int SideView;
            public double Margin = 20d;       // khoảng chiếm từ mỗi cạnh ô, mm
            public double TextHeight = 5d;
            // dung sai gộp các thanh có cùng hình dạng vào một ô; 0 → không gộp.
            public double MergeTolerance = 0.1;
            /// <summary>
            /// Geometric tolerance for plane tests, patch grouping, hidden-line projection and
            /// curve length filtering. It is also part of the cache key, so changing it forces
            /// every Brep to be analysed again.
            /// </summary>
            public double Tolerance = 0.01;
            /// <summary>
            /// Arrange lays out the grid in world XY, then maps the whole layout onto this plane
            /// with PlaneToPlane.
            /// </summary>
            public Plane Sheet = Plane.WorldXY;
        }

        /// <summary>
        /// A piece of text placed in its own plane. Plane is settable so Arrange can move the label
        /// with its cell. IsDimension is true for dimension values and angle text from Sketch, and
        /// false for tags and notes.
        /// </summary>
        public sealed class Label
        {
            public Label(string text, Plane plane, double height, TextAlign align, bool isDimension)
            {
                Text = text;
                Plane = plane;
                Height = height;
                Align = align;
                IsDimension = isDimension;
            }

            public string Text { get; }
            public Plane Plane { get; set; }
            public double Height { get; }
            public TextAlign Align { get; }
            public bool IsDimension { get; }
        }

        /// <summary>
        /// A dimension recorded in drawing coordinates next to the curves that draw it. A and B are
        /// the measured points. Line is a point on the dimension line, or the arc midpoint for
        /// angles. Vertex is set only for angles. Value holds the span or the degrees. Sketch
        /// leaves Plane at world XY.
        /// </summary>
        public sealed class DimSpec
        {
            public DimKind Kind;
            public Point3d A;
            public Point3d B;
            public Point3d Line;
            public Point3d Vertex;
            public double Value;
            public Plane Plane = Plane.WorldXY;

            /// <summary>
            /// Arrange calls this with the cell's placement, so the recorded points and plane stay
            /// aligned with the transformed curves.
            /// </summary>
            public void Transform(Transform xform)
            {
                A.Transform(xform);
                B.Transform(xform);
                Line.Transform(xform);
                Vertex.Transform(xform);
                Plane plane = Plane;
                plane.Transform(xform);
                Plane = plane;
            }
        }

        // mặt cắt tại một đầu thanh
        public sealed class EndCut
        {
            /// <summary>
            /// Found means the end had at least one end face. Planar means one usable cut plane was
            /// read, so Normal, Point and all the angles and offsets are set; otherwise they keep
            /// their Unset, NaN or zero defaults.
            /// </summary>
            public bool Found;
            public bool Planar;
            public bool Complex;            // nhiều mặt cắt khác hướng (mối nối phức tạp)
            /// <summary>
            /// Run length of the cut across the bar: PlanOffset is Width·|ny|/|nx| in plan view,
            /// and SideOffset is Height·|nz|/|nx| in side view. A 45° miter (ny = nx) gives
            /// PlanOffset = Width.
            /// </summary>
            public double PlanOffset;
            public double SideOffset;
            /// <summary>
            /// Normal points out of the bar, toward −X at end A and +X at end B. Point is the
            /// centroid of the largest face of the main cut group, in local coordinates.
            /// </summary>
            public Vector3d Normal = Vector3d.Unset;
            public Point3d Point = Point3d.Unset;
            /// <summary>
            /// MiterDeg is atan2(|ny|, |nx|) and BevelDeg is asin(|nz|). For the normal (−0.866,
            /// 0.5, 0) at A this gives a miter of 30°, a bevel of 0°, a plan angle of 60° and a
            /// side angle of 90°.
            /// </summary>
            public double MiterDeg = double.NaN;
            public double BevelDeg = double.NaN;
            // góc renvabex trên bản vẽ (cạnh ↔ vết cắt)
            public double PlanAngleDeg = double.NaN;
            public double SideAngleDeg = double.NaN;
        }

        /// <summary>
        /// Result of Analyze for one Brep. All sizes are measured in the local frame, where Local's
        /// tight bounding box starts at the origin and X runs along the length.
        /// </summary>
        public sealed class Bar
        {
            public int Index;
            public string Name = "";
            public string? Error;
            /// <summary>
            /// The input Brep moved by ToLocal; Draw projects this copy.
            /// </summary>
            public Brep? Local;
            public double Length;
            public double Width;              // W — trục Y
            public double Height;             // H — trục Z
            public double WallY;
            public double WallZ;
            public bool Hollow;
            public readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// Equals shift * rotate, so the rotation is applied first and the translation that
            /// puts the box minimum at the origin second.
            /// </summary>
            public Transform ToLocal = Transform.Identity;
            public EndCut A = new EndCut();
            public EndCut B = new EndCut();
            // x của bốn góc tiết diện, thứ tự (y, z) = (W,H), (0,H), (0,0), (W,0)
            public readonly double[] XA = new double[4];
            /// <summary>
            /// Same four corners at end B. A square-cut bar has all XA at 0 and all XB at Length.
            /// </summary>
            public readonly double[] XB = new double[4];
            /// <summary>
            /// Vertices of Local relative to its box centre. Congruent compares these, so turns
            /// about the origin become turns about the bar's centre.
            /// </summary>
            public Point3d[] Vertices = Array.Empty<Point3d>();

            /// <summary>
            /// Length of the longitudinal edge at corner c between the two cut planes. Analyze
            /// rejects the bar if any of these is not positive.
            /// </summary>
            public double EdgeLength(int corner) => XB[corner] - XA[corner];

            public bool Ok => Error == null && Local != null;

            /// <summary>
            /// Used when the same Brep object appears more than once, or comes from the cache.
            /// Local, A, B and Vertices are shared by reference between clones, while Warnings, XA
            /// and XB are copied.
            /// </summary>
            internal Bar CloneAs(int index, string name)
            {
                var b = new Bar
                {
                    Index = index, Name = name, Error = Error, Local = Local, ToLocal = ToLocal,
                    Length = Length, Width = Width, Height = Height, WallY = WallY, WallZ = WallZ,
                    Hollow = Hollow, A = A, B = B, Vertices = Vertices,
                };
                b.Warnings.AddRange(Warnings);
                Array.Copy(XA, b.XA, XA.Length);
                Array.Copy(XB, b.XB, XB.Length);
                return b;
            }
        }

        /// <summary>
        /// Keyed by Brep object identity, not geometry. Run replaces Entries on every call with
        /// only the Breps of that call, so entries for Breps not passed again are dropped.
        /// </summary>
        public sealed class AnalysisCache
        {
            internal Dictionary<Brep, Entry> Entries = new Dictionary<Brep, Entry>(ReferenceEqualityComparer.Instance);

            public void Clear() => Entries.Clear();

            /// <summary>
            /// An entry is reused only if its tolerance and both bounding box corners match
            /// exactly.
            /// </summary>
            internal sealed class Entry
            {
                public BoundingBox Box;
                public double Tolerance;
                public Bar? Template;
            }
        }

        /// <summary>
        /// One drawing cell per group of matching bars. Draw builds the content in cell
        /// coordinates, with the plan view at x 0..Length and y 0..Width. Arrange then moves the
        /// curves, labels and specs in place. Box is computed before that move and is not updated
        /// by it.
        /// </summary>
        public sealed class Cell
        {
            public Bar Rep = null!;  // hình dạng chuẩn của cả ô
            public Rectangle3d Frame;
            public bool SideView;
            public readonly List<int> Members = new List<int>();  // Bars[i].Index
            /// <summary>
            /// Transform that Arrange applied to this cell's content, from cell coordinates to the
            /// sheet.
            /// </summary>
            public Transform Place = Transform.Identity;
            public readonly List<Curve> Visible = new List<Curve>();
            public readonly List<Curve> Hidden = new List<Curve>();
            public readonly List<Curve> Dimensions = new List<Curve>();
            public readonly List<Label> Labels = new List<Label>();
            public readonly List<DimSpec> DimensionSpecs = new List<DimSpec>();
            public BoundingBox Box = BoundingBox.Empty;
            /// <summary>
            /// Single-line text for this cell, built by CutLine and appended to the report.
            /// </summary>
            public string CutLine = "";
        }

        /// <summary>
        /// Bars follows input order and index. CellOf[i] holds the cell index of bar i, or −1 when
        /// the bar failed. ToDrawing[i] holds Transform.Unset in that case.
        /// </summary>
        public sealed class Result
        {
            public int Columns;
            public double CellWidth;
            public double CellHeight;
            public readonly List<Bar> Bars = new List<Bar>();
            public readonly List<Cell> Cells = new List<Cell>();
            public readonly List<Curve> Grid = new List<Curve>();   // đường viền ô khi vẽ bảng
            public readonly List<string> Report = new List<string>();
            public int[] CellOf = Array.Empty<int>();
            public Transform[] ToDrawing = Array.Empty<Transform>();
        }

        /// <summary>
        /// Per-BrepFace data from Describe. Normal is set only for planar faces, and Samples is
        /// filled only for non-planar faces.
        /// </summary>
        private sealed class FaceInfo
        {
            public double Area;
            public Point3d Centroid;
            public bool Planar;
            public bool Holes;
            public Vector3d Normal = Vector3d.Unset;
            public readonly List<Vector3d> Samples = new List<Vector3d>();
        }

        /// <summary>
        /// A set of mesh triangles sharing one plane, up to sign. Moment is the area-weighted sum
        /// of the triangle centroids, so Centroid is the area-weighted mean. Area is positive once
        /// any triangle has been added.
        /// </summary>
        private sealed class Patch
        {
            public Vector3d Normal;
            public double Offset;
            public double Area;
            public Vector3d Moment;

            public Point3d Centroid => new Point3d(Moment.X / Area, Moment.Y / Area, Moment.Z / Area);
        }

        public static Result Run(IList<Brep> breps, IList<string> names, Options options)
            => Run(breps, names, options, null);

        /// <summary>
        /// Four phases: remove repeated Brep references and pick up cached templates, analyse the
        /// rest in parallel, rebuild the cache, then clone each template under its own index and
        /// name. Grouping, drawing, layout and the report follow.
        /// </summary>
        public static Result Run(IList<Brep> breps, IList<string> names, Options options, AnalysisCache? cache)
        {
            var result = new Result();
            // The same fallback tolerance is used for analysis, the cache key and drawing.
            double tol = options.Tolerance > 0d ? options.Tolerance : 0.01;
            var templates = new Bar?[breps.Count];
            var source = new int[breps.Count];
            var firstIndex = new Dictionary<Brep, int>(ReferenceEqualityComparer.Instance);
            var boxes = new BoundingBox[breps.Count];
            var todo = new List<int>();

            for (int i = 0; i < breps.Count; i++)
            {
                source[i] = i;
                Brep brep = breps[i];
                // A null Brep keeps a null template; the Bars loop below then runs Analyze on it
                // directly, which produces an error bar.
                if (brep == null)
                    continue;
                // The same Brep object seen again: source points it at the first index, so it is
                // analysed once and cloned later.
                if (firstIndex.TryGetValue(brep, out int first))
                {
                    source[i] = first;
                    continue;
                }
                firstIndex[brep] = i;
                boxes[i] = brep.GetBoundingBox(false);
                // Exact equality on the tolerance and the box corners. A moved or edited Brep
                // gives a different box and is analysed again.
                if (cache != null
                    && cache.Entries.TryGetValue(brep, out AnalysisCache.Entry? entry)
                    && entry.Tolerance.Equals(tol)
                    && entry.Box.Min.Equals(boxes[i].Min)
                    && entry.Box.Max.Equals(boxes[i].Max))
                {
                    templates[i] = entry.Template;
                    continue;
                }
                todo.Add(i);
            }

            ExceptionDispatchInfo? failure = null;
            // Each iteration writes only its own templates slot, so the slots need no locking.
            // Analyze runs with an empty name because names are applied by CloneAs.
            Parallel.For(0, todo.Count, k =>
            {
                int at = todo[k];
                try
                {
                    templates[at] = Analyze(breps[at], at, "", tol);
                }
                catch (Exception ex)
                {
                    // Only the first captured exception is kept. Throw after the loop rethrows it
                    // with its original stack trace, and no bars are produced.
                    Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(ex), null);
                }
            });
            failure?.Throw();

            if (cache != null)
            {
                var entries = new Dictionary<Brep, AnalysisCache.Entry>(ReferenceEqualityComparer.Instance);
                foreach (KeyValuePair<Brep, int> pair in firstIndex)
                {
                    Bar? template = templates[pair.Value];
                    if (template != null)
                        entries[pair.Key] = new AnalysisCache.Entry { Box = boxes[pair.Value], Tolerance = tol, Template = template };
                }
                // Only non-null templates are stored, keyed by the first occurrence of each Brep.
                cache.Entries = entries;
            }

            for (int i = 0; i < breps.Count; i++)
            {
                // A blank or missing name becomes "T" plus the one-based index: input 2 with no
                // name becomes "T3".
                string name = i < names.Count && !string.IsNullOrWhiteSpace(names[i])
                    ? names[i].Trim()
                    : "T" + (i + 1).ToString();
                Bar? template = templates[source[i]];
                result.Bars.Add(template == null ? Analyze(breps[i], i, name, tol) : template.CloneAs(i, name));
            }

            // Greedy grouping: each bar is tested only against the first bar of each existing
            // group and joins the first that matches. Bars with errors form no group and get no
            // cell. A MergeTolerance of 0 puts every good bar in its own cell.
            var groups = new List<List<int>>();
            foreach (Bar bar in result.Bars)
            {
                if (!bar.Ok)
                    continue;
                List<int>? group = null;
                if (options.MergeTolerance > 0d)
                    group = groups.FirstOrDefault(g => Congruent(result.Bars[g[0]], bar, options.MergeTolerance));
                if (group == null)
                    groups.Add(new List<int> { bar.Index });
                else
                    group.Add(bar.Index);
            }

            double textHeight = options.TextHeight > 0d ? options.TextHeight : 5d;
            foreach (List<int> group in groups)
            {
                // The group's first bar is drawn for all members.
                Bar rep = result.Bars[group[0]];
                bool bevel = BevelNeeded(rep, tol);
                // SideView 1 forces the side view, 0 uses it only when BevelNeeded says so, and
                // any other value leaves it out.
                bool sideView = options.SideView == 1 || options.SideView == 0 && bevel;
                var cell = new Cell { Rep = rep, SideView = sideView };
                cell.Members.AddRange(group);
                List<string> memberNames = group.Select(m => result.Bars[m].Name).ToList();
                Draw(cell, memberNames, textHeight, tol);
                cell.CutLine = CutLine(cell, memberNames);
                result.Cells.Add(cell);
            }

            // Arrange sets Columns and the cell size that Summarise prints, so this order matters.
            Arrange(result, options, textHeight);
            Summarise(result);
            return result;
        }

        /// <summary>
        /// Meshes the Brep and clusters its triangles into planar patches by normal direction
        /// (either sign, within cosTol) and plane offset (within gap). Returns the patches sorted
        /// by area, largest first, or an empty list when meshing yields nothing.
        /// </summary>
        private static List<Patch> Patches(Brep brep, double gap, double cosTol)
        {
            var patches = new List<Patch>();
            var meshing = new MeshingParameters { SimplePlanes = true, JaggedSeams = true, RefineGrid = true };
            Mesh[] meshes = Mesh.CreateFromBrep(brep, meshing);
            if (meshes == null)
                return patches;

            // A positive, finite gap allows bucketing by offset; otherwise each triangle is
            // matched by a linear search.
            bool bucketed = gap > 0d && double.IsFinite(gap);
            var buckets = new Dictionary<long, List<int>>();

            // Bucket index floor(offset / gap), clamped so the cast to long stays in range. With
            // gap 0.1 an offset of 2.35 lands in bucket 23. Because a match needs an offset
            // difference below gap, it can only lie in the same or a neighbouring bucket.
            long BucketOf(double offset) => (long)Math.Clamp(Math.Floor(offset / gap), -1e15, 1e15);

            void AddTriangle(Point3d a, Point3d b, Point3d c)
            {
                Vector3d n = Vector3d.CrossProduct(b - a, c - a);
                double area = n.Length / 2d;
                // Degenerate triangles, with near-zero area or a normal that cannot be unitized,
                // are skipped.
                if (!(area > 1e-12) || !n.Unitize())
                    return;
                // Canonical sign: the component with the largest magnitude is made positive, so
                // (0, −1, 0) becomes (0, 1, 0). Both sides of a sheet and opposite walls then
                // share a direction, and offset carries the side.
                if (MaxComponent(n) < 0d)
                    n.Reverse();
                var centroid = new Point3d((a.X + b.X + c.X) / 3d, (a.Y + b.Y + c.Y) / 3d, (a.Z + b.Z + c.Z) / 3d);
                // Signed distance of the triangle's plane from the origin along n. The Brep is
                // centred first, so these values stay small.
                double offset = n * new Vector3d(centroid);

                Patch? hit = null;
                long bucket = 0L;
                if (bucketed)
                {
                    bucket = BucketOf(offset);
                    // Keeps the lowest matching id across the three buckets, giving the same pick
                    // as the linear search below. Ids in each list are ascending, which
                    // allows the early break.
                    int found = int.MaxValue;
                    for (long k = -1L; k <= 1L; k++)
                    {
                        if (!buckets.TryGetValue(bucket + k, out List<int>? ids))
                            continue;
                        foreach (int id in ids)
                        {
                            if (id >= found)
                                break;
                            Patch candidate = patches[id];
                            if (candidate.Normal * n > cosTol && Math.Abs(candidate.Offset - offset) < gap)
                            {
                                found = id;
                                break;
                            }
                        }
                    }
                    if (found != int.MaxValue)
                        hit = patches[found];
                }
                else
                {
                    // Without buckets, the earliest created patch that matches wins, which is the
                    // same pick the bucketed search makes.
                    hit = patches.FirstOrDefault(p => p.Normal * n > cosTol && Math.Abs(p.Offset - offset) < gap);
                }

                if (hit == null)
                {
                    // A new patch keeps the first triangle's normal and offset as its reference;
                    // later triangles are compared to these values, not to an average.
                    hit = new Patch { Normal = n, Offset = offset };
                    patches.Add(hit);
                    if (bucketed)
                    {
                        if (!buckets.TryGetValue(bucket, out List<int>? list))
                        {
                            list = new List<int>();
                            buckets[bucket] = list;
                        }
                        list.Add(patches.Count - 1);
                    }
                }
                hit.Area += area;
                hit.Moment += area * new Vector3d(centroid);
            }

            foreach (Mesh mesh in meshes)
            {
                if (mesh == null)
                    continue;
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    MeshFace face = mesh.Faces[i];
                    Point3d a = mesh.Vertices[face.A];
                    Point3d b = mesh.Vertices[face.B];
                    Point3d c = mesh.Vertices[face.C];
                    AddTriangle(a, b, c);
                    // A quad is split into the triangles (a, b, c) and (a, c, d).
                    if (face.IsQuad)
                        AddTriangle(a, c, mesh.Vertices[face.D]);
                }
            }

            // Analyze relies on this order: Take(16) gets the largest patches, and sides[0] is the
            // largest side patch.
            patches.Sort((p, q) => q.Area.CompareTo(p.Area));
            return patches;
        }

        /// <summary>
        /// Finds the long axis from pairs of large planar patches, builds a local frame with the
        /// largest side face on top, then measures section, walls, end cuts and corner positions.
        /// Every failure is returned as bar.Error rather than thrown.
        /// </summary>
        public static Bar Analyze(Brep? input, int index, string name, double tol)
        {
            var bar = new Bar { Index = index, Name = name };
            if (input == null || !input.IsValid)
            {
                bar.Error = "Brep rỗng hoặc không hợp lệ.";
                return bar;
            }

            double sinTol = Math.Sin(AngleToleranceDeg * Math.PI / 180d);
            double cosTol = Math.Cos(AngleToleranceDeg * Math.PI / 180d);

            var faces = new List<FaceInfo>();
            foreach (BrepFace face in input.Faces)
            {
                FaceInfo? info = Describe(face, tol);
                if (info != null)
                    faces.Add(info);
            }
            if (faces.Count == 0)
            {
                bar.Error = "Không đọc được mặt nào của Brep.";
                return bar;
            }

            // The Brep is centred at the origin for patching, so plane offsets and buckets do not
            // depend on where the bar sits in the model. reach is at least 1 and also limits the
            // closest-point searches.
            BoundingBox box = input.GetBoundingBox(true);
            Point3d centre = box.Center;
            double reach = Math.Max(box.Diagonal.Length, 1d);
            Brep centred = input.DuplicateBrep();
            centred.Translate(Point3d.Origin - centre);

            // Offset gap is max(10·tol, diagonal·1e-6): tol 0.01 and a 3000 mm diagonal give
            // max(0.1, 0.003) = 0.1.
            List<Patch> patches = Patches(centred, Math.Max(tol * 10d, reach * 1e-06), cosTol);
            List<Patch> largest = patches.Take(16).ToList();

            Vector3d axis = Vector3d.Unset;
            double bestArea = 0d;
            // Every pair of the 16 largest non-parallel patches proposes their normals' cross
            // product as the axis. Its score is the total area of all patches perpendicular to it.
            // For a 1000×40×20 tube the four walls cross to X and outweigh the end faces. A
            // candidate must beat the best score by a relative 1e-9, so near-ties keep the earlier
            // pair.
            for (int i = 0; i < largest.Count; i++)
            {
                for (int j = i + 1; j < largest.Count; j++)
                {
                    Vector3d dir = Vector3d.CrossProduct(largest[i].Normal, largest[j].Normal);
                    // A cross product shorter than 0.05 means the normals are within about 2.9° of
                    // parallel, which gives no usable direction.
                    if (dir.Length < 0.05)
                        continue;
                    dir.Unitize();
                    Vector3d candidate = dir;
                    double area = patches.Where(p => Math.Abs(p.Normal * candidate) < sinTol).Sum(p => p.Area);
                    if (area > bestArea * 1.000000001)
                    {
                        bestArea = area;
                        axis = dir;
                    }
                }
            }
            if (!axis.IsValid)
            {
                bar.Error = "Không tìm thấy hai mặt bên phẳng khác hướng — không phải thanh hộp.";
                return bar;
            }

            Vector3d longAxis = axis;
            // The two patches that produced the axis are exactly perpendicular to it, so sides has
            // at least two entries here; sides[0] is the largest.
            List<Patch> sides = patches.Where(p => Math.Abs(p.Normal * longAxis) < sinTol).ToList();
            Patch biggest = sides[0];
            double sideArea = sides.Sum(p => p.Area);
            // second is the largest side patch at least 60° away from biggest (|cos| < 0.5). Many
            // narrow facets, as on a round tube, fail either the 10% share test or this search.
            Patch? second = sides.FirstOrDefault(p => Math.Abs(p.Normal * biggest.Normal) < 0.5);
            if (biggest.Area < 0.1 * sideArea || second == null)
            {
                bar.Error = "Mặt bên không có hai mảng phẳng lớn gần vuông góc — không phải thanh hộp (ống tròn?).";
                return bar;
            }

            // Replaces the mesh normal with the Brep's true normal at the closest point to the
            // patch centroid, moved back from centred coordinates. It is used only when within 1°
            // of the patch normal, with its sign matched to it; otherwise the mesh normal stays.
            Vector3d SurfaceNormal(Patch p)
            {
                Point3d probe = centre + (p.Centroid - Point3d.Origin);
                if (input.ClosestPoint(probe, out _, out _, out _, out _, reach, out Vector3d normal)
                    && normal.Unitize()
                    && Math.Abs(normal * p.Normal) > Math.Cos(Math.PI / 180d))
                    return normal * p.Normal < 0d ? -normal : normal;
                return p.Normal;
            }

            // Closest point on the Brep to the patch centroid, or the probe itself if nothing lies
            // within reach.
            Point3d SurfacePoint(Patch p)
            {
                Point3d probe = centre + (p.Centroid - Point3d.Origin);
                if (!input.ClosestPoint(probe, out Point3d closest, out _, out _, out _, reach, out _))
                    return probe;
                return closest;
            }

            // biggest's centroid is measured from the box centre, so this turns faceNormal away
            // from the centre, out of the largest face.
            Vector3d faceNormal = SurfaceNormal(biggest);
            if ((biggest.Centroid - Point3d.Origin) * faceNormal < 0d)
                faceNormal.Reverse();
            Vector3d secondNormal = SurfaceNormal(second);
            // The second face must be within 1° of perpendicular to the first; otherwise the
            // section is skewed and W and H come from the bounding box.
            if (Math.Abs(secondNormal * faceNormal) > Math.Sin(Math.PI / 180d))
                bar.Warnings.Add("tiết diện không vuông góc (hình bình hành) — W, H đo theo hộp bao.");

            // The axis is recomputed from the refined normals and keeps the sign of the mesh-based
            // axis. If the cross product cannot be unitized, the mesh axis stays.
            Vector3d cross = Vector3d.CrossProduct(faceNormal, secondNormal);
            if (cross.Unitize())
                axis = cross * axis < 0d ? -cross : cross;

            // The axis is projected onto the plane of faceNormal so the frame is orthogonal. Its
            // largest component is then made positive: (0, −1, 0.001) becomes (0, 1, −0.001).
            Vector3d xDir = axis - axis * faceNormal * faceNormal;
            xDir.Unitize();
            if (MaxComponent(xDir) < 0d)
                xDir.Reverse();
            // With yDir = faceNormal × xDir, the plane's normal xDir × yDir equals faceNormal.
            // PlaneToPlane therefore maps the largest face's outward normal to +Z, and the plan
            // view shows that face.
            Vector3d yDir = Vector3d.CrossProduct(faceNormal, xDir);
            yDir.Unitize();

            Transform rotate = Transform.PlaneToPlane(new Plane(Point3d.Origin, xDir, yDir), Plane.WorldXY);
            Brep local = input.DuplicateBrep();
            local.Transform(rotate);
            BoundingBox localBox = local.GetBoundingBox(true);
            Transform shift = Transform.Translation(-localBox.Min.X, -localBox.Min.Y, -localBox.Min.Z);
            local.Transform(shift);
            bar.Local = local;
            bar.ToLocal = shift * rotate;
            // Tight box of the rotated Brep, so Length includes the furthest tip of any angled
            // cut.
            bar.Length = localBox.Max.X - localBox.Min.X;
            bar.Width = localBox.Max.Y - localBox.Min.Y;
            bar.Height = localBox.Max.Z - localBox.Min.Z;
            double length = bar.Length;
            double width = bar.Width;
            double height = bar.Height;

            if (!input.IsSolid)
                bar.Warnings.Add("Brep hở — vẫn vẽ, nhưng nên kiểm lại mô hình.");

            // FaceInfo values were taken in input coordinates: centroids get the full ToLocal,
            // while normals and samples only get the rotation, since they are directions.
            foreach (FaceInfo face in faces)
            {
                face.Centroid.Transform(bar.ToLocal);
                if (face.Normal.IsValid)
                    face.Normal.Transform(rotate);
                for (int k = 0; k < face.Samples.Count; k++)
                {
                    Vector3d sample = face.Samples[k];
                    sample.Transform(rotate);
                    face.Samples[k] = sample;
                }
            }

            // Wall thickness from inner side faces. Patches within inset of the outer faces are
            // left out. Each remaining Z- or Y-facing patch measures its distance to the nearer
            // outer face, and the smallest distance wins. A 40×20 tube with 2 mm walls has inner
            // faces at z = 18 and z = 2, so WallZ = 2.
            double inset = Math.Max(tol * 2d, 1e-06);
            double top = double.PositiveInfinity;
            double bottom = double.PositiveInfinity;
            double far = double.PositiveInfinity;
            double near = double.PositiveInfinity;
            foreach (Patch patch in sides)
            {
                Vector3d normal = patch.Normal;
                normal.Transform(rotate);
                // Patches that face neither Y nor Z within the tolerance, such as chamfers or
                // corner radii, do not count as walls.
                if (Math.Abs(normal.Z) <= cosTol && Math.Abs(normal.Y) <= cosTol)
                    continue;
                Point3d at = SurfacePoint(patch);
                at.Transform(bar.ToLocal);
                if (Math.Abs(normal.Z) > cosTol && at.Z > inset && at.Z < height - inset)
                {
                    if (at.Z > height / 2d)
                        top = Math.Min(top, height - at.Z);
                    else
                        bottom = Math.Min(bottom, at.Z);
                }
                else if (Math.Abs(normal.Y) > cosTol && at.Y > inset && at.Y < width - inset)
                {
                    if (at.Y > width / 2d)
                        far = Math.Min(far, width - at.Y);
                    else
                        near = Math.Min(near, at.Y);
                }
            }
            // With no inner face the minimum stays infinite and Finite turns it into 0, meaning
            // solid or not measured.
            bar.WallZ = Finite(Math.Min(top, bottom));
            bar.WallY = Finite(Math.Min(far, near));

            var endFaces = new List<FaceInfo>();
            foreach (FaceInfo face in faces)
            {
                // Any face not parallel to X counts as an end face. Planar faces are tested by
                // their normal; curved ones need every sampled normal to be perpendicular to X, so
                // a curved face with no samples also counts as an end face.
                bool isSide = face.Planar
                    ? Math.Abs(face.Normal.X) < sinTol
                    : face.Samples.Count > 0 && face.Samples.All(v => Math.Abs(v.X) < sinTol);
                if (!isSide)
                    endFaces.Add(face);
            }

            // An end face with an inner loop is a tube's end ring, so the bar is hollow even when
            // no flat inner wall was found.
            bar.Hollow = bar.WallY > 0d || bar.WallZ > 0d || endFaces.Any(f => f.Holes);
            if (bar.Hollow && bar.WallY <= 0d && bar.WallZ <= 0d)
                bar.Warnings.Add("ống rỗng nhưng không đo được bề dày thành (thành trong không có mảng phẳng).");

            // End faces are split at mid-length: A takes those near X = 0, and B takes those at or
            // past half the length.
            bar.A = ReadEnd(endFaces.Where(f => f.Centroid.X < length / 2d).ToList(), true, bar, tol, cosTol, "A");
            bar.B = ReadEnd(endFaces.Where(f => f.Centroid.X >= length / 2d).ToList(), false, bar, tol, cosTol, "B");

            // Each corner's edge is the line at its fixed (y, z). CornerX intersects it with the
            // end's cut plane, or uses 0 or Length when the cut is not planar.
            var corners = new (double Y, double Z)[] { (width, height), (0d, height), (0d, 0d), (width, 0d) };
            for (int c = 0; c < 4; c++)
            {
                bar.XA[c] = CornerX(bar.A, corners[c].Y, corners[c].Z, 0d);
                bar.XB[c] = CornerX(bar.B, corners[c].Y, corners[c].Z, length);
            }
            for (int c = 0; c < 4; c++)
            {
                // Written as !(x > 0) so a NaN edge length fails too, for example from cut planes
                // that cross inside the bar.
                if (!(bar.EdgeLength(c) > 0d))
                {
                    bar.Error = "Hai mặt cắt giao nhau trong thân thanh — không đo được chiều dài cạnh.";
                    return bar;
                }
            }

            var centreLocal = new Vector3d(length / 2d, width / 2d, height / 2d);
            bar.Vertices = local.Vertices.Select(v => v.Location - centreLocal).ToArray();
            return bar;
        }

        /// <summary>
        /// Returns area, centroid and hole flag for one face, plus a normal if it is planar, or a
        /// 5×5 grid of normals at 10%..90% of each domain if it is not. Grid points outside the
        /// trimmed face are skipped. Returns null when the face cannot be duplicated or has no
        /// positive area.
        /// </summary>
        private static FaceInfo? Describe(BrepFace face, double tol)
        {
            using (Brep single = face.DuplicateFace(false))
            {
                if (single == null)
                    return null;
                using (AreaMassProperties props = AreaMassProperties.Compute(single, true, true, false, false))
                {
                    if (props == null || !(props.Area > 0d))
                        return null;

                    var info = new FaceInfo { Area = props.Area, Centroid = props.Centroid, Holes = face.Loops.Count > 1 };
                    if (face.TryGetPlane(out Plane plane, tol))
                    {
                        info.Planar = true;
                        info.Normal = plane.Normal;
                        info.Normal.Unitize();
                        return info;
                    }

                    Interval u = face.Domain(0);
                    Interval v = face.Domain(1);
                    for (int i = 0; i <= 4; i++)
                    {
                        for (int j = 0; j <= 4; j++)
                        {
                            double s = u.ParameterAt(0.1 + 0.2 * i);
                            double t = v.ParameterAt(0.1 + 0.2 * j);
                            if (face.IsPointOnFace(s, t) == PointFaceRelation.Exterior)
                                continue;
                            Vector3d normal = face.NormalAt(s, t);
                            if (normal.Unitize())
                                info.Samples.Add(normal);
                        }
                    }
                    return info;
                }
            }
        }

        /// <summary>
        /// Reads one end's cut from its end faces in local coordinates. The faces are grouped into
        /// parallel coplanar sets, the set with the largest total area is used, its normal is
        /// turned outward, and the angles and offsets are derived from it.
        /// </summary>
        private static EndCut ReadEnd(List<FaceInfo> faces, bool isA, Bar bar, double tol, double cosTol, string tag)
        {
            var end = new EndCut();
            // No end face: Found stays false, so CornerX falls back to the box end and EndText
            // reports the end as open.
            if (faces.Count == 0)
            {
                bar.Warnings.Add("đầu " + tag + ": không có mặt cắt (Brep hở ở đầu này?) — lấy mặt vuông tại hộp bao.");
                return end;
            }
            end.Found = true;
            // A curved end face makes the whole end unmeasured: Found is true and Planar false,
            // which makes BevelNeeded ask for the side view.
            if (faces.Any(f => !f.Planar))
            {
                bar.Warnings.Add("đầu " + tag + ": mặt cắt không phẳng — không renvabex góc, chiều dài lấy theo hộp bao.");
                return end;
            }

            var groups = new List<List<FaceInfo>>();
            // Largest faces first. A face joins the first group whose leader is parallel to it
            // (either sign) and whose plane passes within max(10·tol, 1e-4) of the face's
            // centroid. This joins the pieces of a tube end ring that the walls split apart.
            foreach (FaceInfo face in faces.OrderByDescending(x => x.Area))
            {
                List<FaceInfo>? group = groups.FirstOrDefault(g =>
                    Math.Abs(g[0].Normal * face.Normal) > cosTol
                    && Math.Abs((face.Centroid - g[0].Centroid) * g[0].Normal) < Math.Max(tol * 10d, 0.0001));
                if (group == null)
                    groups.Add(new List<FaceInfo> { face });
                else
                    group.Add(face);
            }

            // The group with the largest total area wins, but only its first and largest face
            // supplies the normal and the point.
            List<FaceInfo> main = groups.OrderByDescending(g => g.Sum(x => x.Area)).First();
            end.Complex = groups.Count > 1;
            if (end.Complex)
                bar.Warnings.Add("đầu " + tag + ": " + groups.Count.ToString() + " mặt cắt khác hướng — số đo theo mặt lớn nhất.");

            Vector3d normal = main[0].Normal;
            if (isA ? normal.X > 0d : normal.X < 0d)
                normal.Reverse();
            double nx = Math.Abs(normal.X);
            double ny = Math.Abs(normal.Y);
            double nz = Math.Abs(normal.Z);
            // |nx| below 0.02 means the cut is within about 1.15° of the bar axis. The angles
            // would blow up, so Planar stays false.
            if (nx < 0.02)
            {
                bar.Warnings.Add("đầu " + tag + ": mặt cắt gần song song trục — không renvabex góc.");
                return end;
            }

            end.Planar = true;
            end.Normal = normal;
            end.Point = main[0].Centroid;
            end.MiterDeg = Deg(Math.Atan2(ny, nx));
            end.BevelDeg = Deg(Math.Asin(Math.Min(1d, nz)));
            end.PlanAngleDeg = 90d - Deg(Math.Atan2(ny, nx));
            end.SideAngleDeg = 90d - Deg(Math.Atan2(nz, nx));
            // Example: normal (−0.866, 0.5, 0) and Width 40 give PlanOffset = 40·0.5/0.866 ≈ 23.1.
            end.PlanOffset = bar.Width * ny / nx;
            end.SideOffset = bar.Height * nz / nx;
            return end;
        }

        /// <summary>
        /// Solves n·(q − p) = 0 for the x of q = (x, y, z). For p = (20, 20, 10) and n = (−0.707,
        /// 0.707, 0), the corner at y = 40 gets x = 40 and the corner at y = 0 gets x = 0.
        /// </summary>
        private static double CornerX(EndCut cut, double y, double z, double fallback)
        {
            if (!cut.Planar)
                return fallback;
            Point3d p = cut.Point;
            Vector3d n = cut.Normal;
            return p.X - ((y - p.Y) * n.Y + (z - p.Z) * n.Z) / n.X;
        }

        /// <summary>
        /// A side view is needed when either end tilts measurably through the height, or has a
        /// curved or multi-plane cut. Plan-only miters do not need one.
        /// </summary>
        private static bool BevelNeeded(Bar bar, double tol)
        {
            double eps = DimEps(tol);
            if (bar.A.SideOffset > eps || bar.B.SideOffset > eps)
                return true;
            if (bar.A.Found && !bar.A.Planar)
                return true;
            if (bar.B.Found && !bar.B.Planar)
                return true;
            return bar.A.Complex || bar.B.Complex;
        }

        /// <summary>
        /// Public form that drops the matching turn.
        /// </summary>
        public static bool Congruent(Bar a, Bar b, double tol) => Congruent(a, b, tol, out _);

        /// <summary>As above; turn is the map that lays a's vertices onto b's.</summary>
        private static bool Congruent(Bar a, Bar b, double tol, out Func<Point3d, Point3d> turn)
        {
            turn = null;
            // Cheap rejections first: vertex count, length, then the section as is or swapped (W ↔
            // H).
            if (a.Vertices.Length != b.Vertices.Length || a.Vertices.Length == 0)
                return false;
            if (Math.Abs(a.Length - b.Length) > tol)
                return false;

            bool sameSection = Math.Abs(a.Width - b.Width) <= tol && Math.Abs(a.Height - b.Height) <= tol;
            bool turnedSection = Math.Abs(a.Width - b.Height) <= tol && Math.Abs(a.Height - b.Width) <= tol;
            if (!sameSection && !turnedSection)
                return false;

            // All eight maps are proper rotations: identity and half turns about Z, X and Y for
            // the same section, and quarter turns about X combined with half turns for the swapped
            // section. A bar and its mirror image match only if the geometry itself is symmetric.
            var maps = new List<Func<Point3d, Point3d>>();
            if (sameSection)
            {
                maps.Add(p => p);
                maps.Add(p => new Point3d(-p.X, -p.Y, p.Z));
                maps.Add(p => new Point3d(p.X, -p.Y, -p.Z));
                maps.Add(p => new Point3d(-p.X, p.Y, -p.Z));
            }
            if (turnedSection)
            {
                maps.Add(p => new Point3d(p.X, -p.Z, p.Y));
                maps.Add(p => new Point3d(p.X, p.Z, -p.Y));
                maps.Add(p => new Point3d(-p.X, p.Z, p.Y));
                maps.Add(p => new Point3d(-p.X, -p.Z, -p.Y));
            }

            // A map is accepted only when every vertex of a lands within tol of some vertex of b
            // and every vertex of b is hit the other way. Maps are tried in the order listed, so
            // the identity wins when it fits.
            foreach (Func<Point3d, Point3d> map in maps)
            {
                bool aInB = a.Vertices.All(p =>
                {
                    Point3d q = map(p);
                    return b.Vertices.Any(v => v.DistanceTo(q) <= tol);
                });
                if (aInB && b.Vertices.All(v => a.Vertices.Any(p => map(p).DistanceTo(v) <= tol)))
                {
                    turn = map;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the cell from its representative bar. The projected plan view spans x 0..Length
        /// and y 0..Width. Dimension rows stack above and below it in steps set by the text height,
        /// then come the optional side view and the text lines, and finally the cell box.
        /// </summary>
        private static void Draw(Cell cell, List<string> names, double th, double tol)
        {
            Bar bar = cell.Rep;
            double length = bar.Length;
            double width = bar.Width;
            double height = bar.Height;
            double eps = DimEps(tol);
            double rowGap = 2.5 * th;
            double rowStep = 2.2 * th;
            var sketch = new Sketch(cell, th);

            // If hidden-line projection fails, Project falls back to all flattened edges, and the
            // warning goes only to the representative bar.
            if (!Project(bar.Local!, tol, Transform.Identity, cell.Visible, cell.Hidden))
                sketch.Warn(bar, "không tính được nét khuất — vẽ toàn bộ cạnh như nét thấy.");

            // Corners 0 and 1 are the top face's long edges at y = W and y = 0, which are the far
            // and near edges in plan.
            double topEdge = bar.EdgeLength(0);
            double bottomEdge = bar.EdgeLength(1);
            sketch.HDim(bar.XA[0], width, bar.XB[0], width, width + rowGap);
            double topRow = width + rowGap;
            // An overall length row is added only when the cut tips lie beyond both top edges, as
            // with bevelled ends. TipY picks the y of the corner that reaches furthest at each
            // end.
            if (Math.Abs(length - topEdge) > eps && Math.Abs(length - bottomEdge) > eps)
            {
                topRow += rowStep;
                sketch.HDim(0d, TipY(bar.XA, true, width), length, TipY(bar.XB, false, width), topRow);
            }

            double bottomRow = 0d;
            // The near edge gets its own row only when its length differs from the far edge by
            // more than eps.
            if (Math.Abs(bottomEdge - topEdge) > eps)
            {
                bottomRow = -rowGap;
                sketch.HDim(bar.XA[1], 0d, bar.XB[1], 0d, bottomRow);
            }

            bool offsetDrawn = false;
            // Both ends' plan offsets share one row, one step below the lowest row used so far.
            double offsetRow = bottomRow == 0d ? -rowGap : bottomRow - rowStep;
            if (bar.A.PlanOffset > eps)
            {
                sketch.HDim(bar.XA[1], 0d, bar.XA[0], width, offsetRow);
                offsetDrawn = true;
            }
            if (bar.B.PlanOffset > eps)
            {
                sketch.HDim(bar.XB[1], 0d, bar.XB[0], width, offsetRow);
                offsetDrawn = true;
            }
            if (offsetDrawn)
                bottomRow = offsetRow;

            if (bar.A.PlanOffset > eps)
                sketch.AngleAtEnd(bar.XA[0], width, bar.XA[1], 0d, true, bar.A.PlanAngleDeg);
            if (bar.B.PlanOffset > eps)
                sketch.AngleAtEnd(bar.XB[0], width, bar.XB[1], 0d, false, bar.B.PlanAngleDeg);

            // The width dimension stands just past the B end, at x = Length + rowGap.
            double rightX = Math.Max(bar.XB[0], bar.XB[1]);
            sketch.VDim(rightX, 0d, rightX, width, length + rowGap);
            sketch.Tag("A", Math.Min(bar.XA[0], bar.XA[1]) - 1.5 * th, width / 2d);
            sketch.Tag("B", length + rowGap + 1.6 * th, width / 2d);
            bottomRow -= 1.2 * th;

            if (cell.SideView)
            {
                // toSide maps (x, y, z) to (x, z, −y). Height becomes drawing Y and the y = 0 face
                // comes to the top of the view, facing the camera. The view is then moved down so
                // its top edge sits 2.5 text heights below the last plan row.
                double baseY = bottomRow - 2.5 * th - height;
                var toSide = new Transform(0d) { M00 = 1d, M12 = 1d, M21 = -1d, M33 = 1d };
                Transform place = Transform.Translation(0d, baseY, 0d) * toSide;
                if (!Project(bar.Local!, tol, place, cell.Visible, cell.Hidden))
                    sketch.Warn(bar, "không tính được nét khuất mặt cạnh.");

                double sideRow = baseY;
                // Corner 1 is already dimensioned in plan, so the lower side edge, corner 2, gets
                // a row only when its length differs.
                double referenceEdge = bar.EdgeLength(1);
                if (Math.Abs(bar.EdgeLength(2) - referenceEdge) > eps)
                {
                    sideRow = baseY - rowGap;
                    sketch.HDim(bar.XA[2], baseY, bar.XB[2], baseY, sideRow);
                }

                double sideOffsetRow = sideRow == baseY ? baseY - rowGap : sideRow - rowStep;
                bool sideOffsetDrawn = false;
                if (bar.A.SideOffset > eps)
                {
                    sketch.HDim(bar.XA[2], baseY, bar.XA[1], baseY + height, sideOffsetRow);
                    sideOffsetDrawn = true;
                }
                if (bar.B.SideOffset > eps)
                {
                    sketch.HDim(bar.XB[2], baseY, bar.XB[1], baseY + height, sideOffsetRow);
                    sideOffsetDrawn = true;
                }
                if (sideOffsetDrawn)
                    sideRow = sideOffsetRow;

                if (bar.A.SideOffset > eps)
                    sketch.AngleAtEnd(bar.XA[1], baseY + height, bar.XA[2], baseY, true, bar.A.SideAngleDeg);
                if (bar.B.SideOffset > eps)
                    sketch.AngleAtEnd(bar.XB[1], baseY + height, bar.XB[2], baseY, false, bar.B.SideAngleDeg);

                double sideRightX = Math.Max(bar.XB[1], bar.XB[2]);
                sketch.VDim(sideRightX, baseY, sideRightX, baseY + height, length + rowGap);
                sketch.Tag("A", Math.Min(bar.XA[1], bar.XA[2]) - 1.5 * th, baseY + height / 2d);
                sketch.Tag("B", length + rowGap + 1.6 * th, baseY + height / 2d);
                sketch.Note("Mặt cạnh", 0d, baseY + height + 0.6 * th);
                bottomRow = sideRow - 1.2 * th;
            }

            double lineStep = 1.6 * th;
            // Text lines run downward from below the last row, starting at the leftmost point of
            // the plan view.
            double textY = bottomRow - 1.5 * th;
            foreach (string line in CellLines(bar, names))
            {
                textY -= lineStep;
                sketch.Note(line, Math.Min(0d, bar.XA.Min()), textY);
            }

            // The cell box covers curves and estimated text boxes only; Arrange sizes and centres
            // cells from it.
            foreach (Curve curve in cell.Visible.Concat(cell.Hidden).Concat(cell.Dimensions))
                cell.Box.Union(curve.GetBoundingBox(true));
            foreach (Label label in cell.Labels)
                cell.Box.Union(TextBox(label));
        }

        /// <summary>
        /// Finds the corner that reaches furthest out at the given end, the smallest x at A or the
        /// largest at B, with ties keeping the lower index. Corners 0 and 3 lie at y = W and
        /// corners 1 and 2 at y = 0.
        /// </summary>
        private static double TipY(double[] xs, bool isA, double width)
        {
            int tip = 0;
            for (int i = 1; i < 4; i++)
            {
                if (isA ? xs[i] < xs[tip] : xs[i] > xs[tip])
                    tip = i;
            }
            return tip == 0 || tip == 3 ? width : 0d;
        }

        /// <summary>
        /// Five text lines: names with the count, profile, overall length with distinct rounded
        /// edge lengths (equal edges show once, e.g. "1000 / 960"), and one line per end.
        /// </summary>
        private static IEnumerable<string> CellLines(Bar bar, List<string> names)
        {
            yield return NameList(names) + "   SL: " + names.Count.ToString(CultureInfo.InvariantCulture);
            yield return Profile(bar);
            yield return "L tổng = " + Num(bar.Length) + "   cạnh: "
                         + string.Join(" / ", Enumerable.Range(0, 4).Select(i => Num(bar.EdgeLength(i))).Distinct());
            yield return "A: " + EndText(bar.A);
            yield return "B: " + EndText(bar.B);
        }

        /// <summary>
        /// Same facts as CellLines on one line, separated by "|", for the report.
        /// </summary>
        private static string CutLine(Cell cell, List<string> names)
        {
            Bar bar = cell.Rep;
            return NameList(names) + " | SL " + names.Count.ToString(CultureInfo.InvariantCulture)
                   + " | " + Profile(bar) + " | L=" + Num(bar.Length)
                   + " | A: " + EndText(bar.A) + " | B: " + EndText(bar.B);
        }

        /// <summary>
        /// Shows at most six names, then an ellipsis.
        /// </summary>
        private static string NameList(List<string> names)
        {
            string list = string.Join(", ", names.Take(6));
            return names.Count <= 6 ? list : list + ", …";
        }

        /// <summary>
        /// Always lists the larger side first. A hollow bar with no measured wall shows "?". When
        /// only one wall was measured it stands for both, and walls within 0.01 of each other print
        /// as a single value.
        /// </summary>
        private static string Profile(Bar bar)
        {
            double big = Math.Max(bar.Width, bar.Height);
            double small = Math.Min(bar.Width, bar.Height);
            if (!bar.Hollow)
                return "Đặc " + Num(big) + "×" + Num(small);
            if (bar.WallY <= 0d && bar.WallZ <= 0d)
                return "Hộp " + Num(big) + "×" + Num(small) + "×?";
            double wallY = bar.WallY > 0d ? bar.WallY : bar.WallZ;
            double wallZ = bar.WallZ > 0d ? bar.WallZ : bar.WallY;
            string wall = Math.Abs(wallY - wallZ) < 0.01
                ? Num(wallY)
                : Num(Math.Min(wallY, wallZ)) + "/" + Num(Math.Max(wallY, wallZ));
            return "Hộp " + Num(big) + "×" + Num(small) + "×" + wall;
        }

        /// <summary>
        /// Open end, curved cut, square cut (both angles below 0.05°), or miter and bevel angles,
        /// with a suffix when the end has several cut planes.
        /// </summary>
        private static string EndText(EndCut cut)
        {
            if (!cut.Found)
                return "hở";
            if (!cut.Planar)
                return "không phẳng";
            string text = cut.MiterDeg < 0.05 && cut.BevelDeg < 0.05
                ? "vuông"
                : "xoay " + Ang(cut.MiterDeg) + " · nghiêng " + Ang(cut.BevelDeg);
            return cut.Complex ? text + " (nhiều mặt)" : text;
        }

        /// <summary>
        /// Projects a copy of the Brep, moved by xform, straight down −Z with a parallel camera,
        /// and flattens the visible and hidden segments to z = 0. The result is checked against the
        /// copy's box. On any failure all Brep edges are returned as visible and nothing as hidden.
        /// Curves are appended to the caller's lists, not replacing them.
        /// </summary>
        public static bool Project(Brep brep, double tol, Transform xform, List<Curve> visible, List<Curve> hidden)
        {
            Brep copy = brep.DuplicateBrep();
            copy.Transform(xform);
            BoundingBox box = copy.GetBoundingBox(true);
            Transform flatten = Transform.PlanarProjection(Plane.WorldXY);
            var shown = new List<Curve>();
            var behind = new List<Curve>();
            bool ok = false;

            try
            {
                var viewport = new ViewportInfo();
                viewport.ChangeToParallelProjection(true);
                // The camera sits 2·size above the box centre, and near and far at 0.5 and 4 times
                // size, so the whole box lies inside the view depth.
                double size = Math.Max(box.Diagonal.Length, 1d);
                viewport.SetCameraLocation(box.Center + new Vector3d(0d, 0d, 2d * size));
                viewport.SetCameraDirection(-Vector3d.ZAxis);
                viewport.SetCameraUp(Vector3d.YAxis);
                viewport.SetFrustum(-size, size, -size, size, 0.5 * size, 4d * size);

                var parameters = new HiddenLineDrawingParameters
                {
                    AbsoluteTolerance = tol,
                    Flatten = true,
                    IncludeHiddenCurves = true,
                    IncludeTangentEdges = false,
                    IncludeTangentSeams = false,
                };
                parameters.SetViewport(viewport);
                if (parameters.AddGeometry(copy, Transform.Identity, null))
                {
                    using (HiddenLineDrawing drawing = HiddenLineDrawing.Compute(parameters, true))
                    {
                        if (drawing != null)
                        {
                            drawing.RejoinCompatibleVisible();
                            // Segment curves are in hidden-line coordinates; the inverse maps them
                            // back to world before flattening.
                            Transform toWorld = drawing.WorldToHiddenLine.TryGetInverse(out Transform inverse)
                                ? inverse
                                : Transform.Identity;
                            Transform toSheet = flatten * toWorld;
                            foreach (HiddenLineDrawingSegment segment in drawing.Segments)
                            {
                                if (segment?.CurveGeometry == null || segment.ParentCurve == null
                                    || (int)segment.ParentCurve.SilhouetteType == ExcludedSilhouetteType)
                                    continue;

                                List<Curve>? target;
                                // Only visible and hidden segments are kept; any other visibility
                                // is dropped.
                                switch (segment.SegmentVisibility)
                                {
                                    case HiddenLineDrawingSegment.Visibility.Visible:
                                        target = shown;
                                        break;
                                    case HiddenLineDrawingSegment.Visibility.Hidden:
                                        target = behind;
                                        break;
                                    default:
                                        target = null;
                                        break;
                                }
                                if (target == null)
                                    continue;

                                Curve curve = segment.CurveGeometry.DuplicateCurve();
                                curve.Transform(toSheet);
                                if (curve.GetLength() > tol)
                                    target.Add(curve);
                            }
                            // Projection counts as successful only if at least one visible curve
                            // came out.
                            ok = shown.Count > 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ok = false;
            }

            if (ok)
            {
                // The visible extent must match the box's X and Y size within max(10·tol, 0.001).
                // If it does, the curves are shifted so the minima coincide: a drawn minimum of x
                // −0.3 against a box minimum of 0 moves everything +0.3.
                BoundingBox drawn = BoundingBox.Empty;
                foreach (Curve curve in shown)
                    drawn.Union(curve.GetBoundingBox(true));
                var offset = new Vector3d(box.Min.X - drawn.Min.X, box.Min.Y - drawn.Min.Y, 0d);
                double fit = Math.Max(tol * 10d, 0.001);
                bool sameSize = Math.Abs(drawn.Max.X - drawn.Min.X - (box.Max.X - box.Min.X)) < fit
                                && Math.Abs(drawn.Max.Y - drawn.Min.Y - (box.Max.Y - box.Min.Y)) < fit;
                if (!sameSize)
                {
                    ok = false;
                }
                else if (offset.Length > tol)
                {
                    Transform move = Transform.Translation(offset);
                    foreach (Curve curve in shown.Concat(behind))
                        curve.Transform(move);
                }
            }

            if (!ok)
            {
                shown.Clear();
                behind.Clear();
                foreach (BrepEdge edge in copy.Edges)
                {
                    Curve curve = edge.DuplicateCurve();
                    curve.Transform(flatten);
                    if (curve.GetLength() > tol)
                        shown.Add(curve);
                }
            }

            visible.AddRange(shown);
            hidden.AddRange(behind);
            return ok;
        }

        /// <summary>
        /// Gives every cell the same frame, the largest cell box plus a margin on each side, and
        /// fills the grid row by row from the top left. The sheet's row and column counts aim for a
        /// width-to-height ratio near √2.
        /// </summary>
        private static void Arrange(Result result, Options options, double th)
        {
            int count = result.Cells.Count;
            result.CellOf = Enumerable.Repeat(-1, result.Bars.Count).ToArray();
            result.ToDrawing = Enumerable.Repeat(Transform.Unset, result.Bars.Count).ToArray();
            if (count == 0)
                return;

            double margin = options.Margin > 0d ? options.Margin : 2d * th;
            double cellWidth = result.Cells.Max(c => c.Box.Max.X - c.Box.Min.X) + 2d * margin;
            double cellHeight = result.Cells.Max(c => c.Box.Max.Y - c.Box.Min.Y) + 2d * margin;

            // A fixed column count above the number of cells is reduced to it.
            int columns = options.Columns > 0 ? Math.Min(options.Columns, count) : 1;
            if (options.Columns <= 0)
            {
                double best = double.MaxValue;
                for (int cols = 1; cols <= count; cols++)
                {
                    int rows = (count + cols - 1) / cols;
                    // Score is |ln(aspect / √2)|. Five 300×200 cells score 0.35 with two columns
                    // (600×600), 0.46 with three (900×400) and 0.75 with four, so two columns win.
                    // Only a strict improvement replaces the best, so ties keep fewer columns.
                    double score = Math.Abs(Math.Log(cols * cellWidth / (rows * cellHeight) / Math.Sqrt(2d)));
                    if (score < best - 1e-12)
                    {
                        best = score;
                        columns = cols;
                    }
                }
            }

            result.Columns = columns;
            result.CellWidth = cellWidth;
            result.CellHeight = cellHeight;

            Transform toSheet = Transform.PlaneToPlane(Plane.WorldXY, options.Sheet);
            for (int i = 0; i < count; i++)
            {
                Cell cell = result.Cells[i];
                int row = i / columns;
                int column = i % columns;
                // Row r spans y from −(r + 1)·cellHeight to −r·cellHeight, so the grid grows
                // downward from the sheet origin.
                var corner = new Point3d(column * cellWidth, -(row + 1) * cellHeight, 0d);
                var frame = new Rectangle3d(Plane.WorldXY, corner, new Point3d(corner.X + cellWidth, corner.Y + cellHeight, 0d));
                Point3d centre = cell.Box.Center;
                // Centres the cell's box in its frame; the sheet mapping is applied after that.
                Transform move = Transform.Translation(corner.X + cellWidth / 2d - centre.X, corner.Y + cellHeight / 2d - centre.Y, 0d);
                Transform place = toSheet * move;

                foreach (Curve curve in cell.Visible.Concat(cell.Hidden).Concat(cell.Dimensions))
                    curve.Transform(place);
                foreach (DimSpec spec in cell.DimensionSpecs)
                    spec.Transform(place);
                foreach (Label label in cell.Labels)
                {
                    // Plane is a struct returned from a property, so it has to be copied,
                    // transformed and assigned back.
                    Plane plane = label.Plane;
                    plane.Transform(place);
                    label.Plane = plane;
                }

                // The frame is built directly in grid coordinates, so it needs only the sheet
                // mapping.
                frame.Transform(toSheet);
                cell.Frame = frame;
                cell.Place = place;
                result.Grid.Add(frame.ToNurbsCurve());

                Transform flatten = Transform.PlanarProjection(Plane.WorldXY);
                foreach (int member in cell.Members)
                {
                    result.CellOf[member] = i;
                    // Input geometry goes to the local frame of the cell's first bar, is flattened
                    // to XY, and is placed like the plan view of this cell.
                    result.ToDrawing[member] = place * flatten * MemberToRep(cell.Rep, result.Bars[member], options.MergeTolerance);
                }
            }
        }

        /// <summary>
        /// Maps a member's input geometry into the local frame of rep, through the turn that
        /// Congruent matched. Falls back to the member's own ToLocal.
        /// </summary>
        private static Transform MemberToRep(Bar rep, Bar member, double tol)
        {
            // Congruent(rep, member) finds the rotation that maps rep's centred vertices onto the
            // member's.
            if (!Congruent(rep, member, tol, out var turn))
                return member.ToLocal;
            // The turns are rotations, so the way back is the transpose: its rows are the images
            // of the axes.
            Point3d x = turn(new Point3d(1d, 0d, 0d)), y = turn(new Point3d(0d, 1d, 0d)), z = turn(new Point3d(0d, 0d, 1d));
            var back = new Transform(1d) { M00 = x.X, M01 = x.Y, M02 = x.Z, M10 = y.X, M11 = y.Y, M12 = y.Z, M20 = z.X, M21 = z.Y, M22 = z.Z };
            // Vertices are centred on the box centre, so the turn acts about that point: the
            // member's geometry is moved to its centre, turned back, then offset to rep's centre.
            var centreRep = new Vector3d(rep.Length / 2d, rep.Width / 2d, rep.Height / 2d);
            var centreMember = new Vector3d(member.Length / 2d, member.Width / 2d, member.Height / 2d);
            return Transform.Translation(centreRep) * back * Transform.Translation(-centreMember) * member.ToLocal;
        }

        /// <summary>
        /// Report order: a summary line, then errors and warnings per bar in input order, two fixed
        /// lines explaining the angles, then one cut line per cell.
        /// </summary>
        private static void Summarise(Result result)
        {
            int okCount = result.Bars.Count(b => b.Ok);
            result.Report.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} thanh → {1} chi tiết khác nhau · {2} cột · ô {3} × {4}",
                okCount, result.Cells.Count, result.Columns, Num(result.CellWidth), Num(result.CellHeight)));
            foreach (Bar bar in result.Bars)
            {
                if (bar.Error != null)
                    result.Report.Add("KHÔNG VẼ ĐƯỢC — " + bar.Name + ": " + bar.Error);
                foreach (string warning in bar.Warnings)
                    result.Report.Add("CẢNH BÁO — " + bar.Name + ": " + warning);
            }
            result.Report.Add("Góc xoay / nghiêng = chỉnh máy cưa, 0° là cắt vuông, thanh nằm trên MẶT NHÌN (mặt lớn nhất).");
            result.Report.Add("Góc trên bản vẽ = góc hình học giữa cạnh dài và vết cắt.");
            foreach (Cell cell in result.Cells)
                result.Report.Add(cell.CutLine);
        }

        /// <summary>
        /// Rough estimate of 0.62 × height per character: "1000" at height 5 is 12.4 wide.
        /// </summary>
        public static double TextWidth(string text, double height) => 0.62 * height * text.Length;

        /// <summary>
        /// Corners of the estimated text rectangle, offset by the alignment and mapped through the
        /// label plane, so rotated labels get a correct world box.
        /// </summary>
        public static BoundingBox TextBox(Label t)
        {
            double width = TextWidth(t.Text, t.Height);
            double height = t.Height;
            double x0 = t.Align == TextAlign.BottomLeft ? 0d : -width / 2d;
            double y0 = t.Align == TextAlign.MiddleCenter ? -height / 2d : 0d;
            BoundingBox box = BoundingBox.Empty;
            foreach ((double u, double v) in new[] { (x0, y0), (x0 + width, y0), (x0, y0 + height), (x0 + width, y0 + height) })
                box.Union(t.Plane.PointAt(u, v));
            return box;
        }

        /// <summary>
        /// Smallest difference that earns a dimension, angle arc or side view: at least 0.05 even
        /// with a finer tolerance.
        /// </summary>
        private static double DimEps(double tol) => Math.Max(0.05, tol);

        /// <summary>
        /// Signed component with the largest magnitude, ties preferring X, then Y. Used to give
        /// directions a canonical sign.
        /// </summary>
        private static double MaxComponent(Vector3d v)
        {
            double x = Math.Abs(v.X);
            double y = Math.Abs(v.Y);
            double z = Math.Abs(v.Z);
            if (x >= y && x >= z)
                return v.X;
            return y >= z ? v.Y : v.Z;
        }

        private static double Finite(double value) => double.IsFinite(value) ? value : 0d;

        private static double Deg(double radians) => radians * 180d / Math.PI;

        /// <summary>
        /// At most one decimal, invariant culture: 23.09 prints "23.1" and 40.0 prints "40".
        /// </summary>
        public static string Num(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        public static string Ang(double degrees) => degrees.ToString("0.#", CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// Draws into one cell's Dimensions and Labels lists and its DimensionSpecs, in cell
        /// coordinates. Every gap, arrow and offset scales with the text height.
        /// </summary>
        private sealed class Sketch
        {
            private readonly Cell _cell;
            private readonly double _th;

            public Sketch(Cell cell, double textHeight)
            {
                _cell = cell;
                _th = textHeight;
            }

            /// <summary>
            /// Arrow length: 3.5 at text height 5, which makes a dimension under 10.5 long too
            /// tight for inside arrows.
            /// </summary>
            private double Arrow => 0.7 * _th;

            /// <summary>
            /// Skips repeated messages, since both views can report the same failure.
            /// </summary>
            public void Warn(Bar bar, string message)
            {
                if (!bar.Warnings.Contains(message))
                    bar.Warnings.Add(message);
            }

            /// <summary>
            /// Orders the points so xa ≤ xb and skips spans of about zero. Extension lines run from
            /// both features to the row. A tight span gets outward arrows, a line reaching 2 arrows
            /// past each end, and its text beside the right end.
            /// </summary>
            public void HDim(double xa, double ya, double xb, double yb, double row)
            {
                if (xa > xb)
                {
                    (xa, xb) = (xb, xa);
                    (ya, yb) = (yb, ya);
                }
                double span = xb - xa;
                if (!(span > 1e-09))
                    return;

                Extension(new Point3d(xa, ya, 0d), new Point3d(xa, row, 0d));
                Extension(new Point3d(xb, yb, 0d), new Point3d(xb, row, 0d));
                bool inside = span >= 3d * Arrow;
                Line(xa - (inside ? 0d : 2d * Arrow), row, xb + (inside ? 0d : 2d * Arrow), row);
                ArrowHead(new Point3d(xa, row, 0d), inside ? Vector3d.XAxis : -Vector3d.XAxis);
                ArrowHead(new Point3d(xb, row, 0d), inside ? -Vector3d.XAxis : Vector3d.XAxis);
                _cell.DimensionSpecs.Add(new DimSpec
                {
                    Kind = DimKind.Horizontal,
                    A = new Point3d(xa, ya, 0d),
                    B = new Point3d(xb, yb, 0d),
                    Line = new Point3d((xa + xb) / 2d, row, 0d),
                    Value = span,
                });

                string text = Num(span);
                // Outside text starts 2.5 arrow lengths past xb and is centred on its estimated
                // width.
                double textX = inside ? (xa + xb) / 2d : xb + 2.5 * Arrow + TextWidth(text, _th) / 2d;
                _cell.Labels.Add(new Label(text,
                    new Plane(new Point3d(textX, row + 0.35 * _th, 0d), Vector3d.XAxis, Vector3d.YAxis),
                    _th, TextAlign.BottomCenter, true));
            }

            /// <summary>
            /// Vertical counterpart of HDim, with its line at x = column.
            /// </summary>
            public void VDim(double xa, double ya, double xb, double yb, double column)
            {
                if (ya > yb)
                {
                    (xa, xb) = (xb, xa);
                    (ya, yb) = (yb, ya);
                }
                double span = yb - ya;
                if (!(span > 1e-09))
                    return;

                Extension(new Point3d(xa, ya, 0d), new Point3d(column, ya, 0d));
                Extension(new Point3d(xb, yb, 0d), new Point3d(column, yb, 0d));
                bool inside = span >= 3d * Arrow;
                Line(column, ya - (inside ? 0d : 2d * Arrow), column, yb + (inside ? 0d : 2d * Arrow));
                ArrowHead(new Point3d(column, ya, 0d), inside ? Vector3d.YAxis : -Vector3d.YAxis);
                ArrowHead(new Point3d(column, yb, 0d), inside ? -Vector3d.YAxis : Vector3d.YAxis);
                _cell.DimensionSpecs.Add(new DimSpec
                {
                    Kind = DimKind.Vertical,
                    A = new Point3d(xa, ya, 0d),
                    B = new Point3d(xb, yb, 0d),
                    Line = new Point3d(column, (ya + yb) / 2d, 0d),
                    Value = span,
                });

                string text = Num(span);
                double textY = inside ? (ya + yb) / 2d : yb + 2.5 * Arrow + TextWidth(text, _th) / 2d;
                // The text plane's X axis points along +Y, so the value reads upward, just left of
                // the dimension line.
                _cell.Labels.Add(new Label(text,
                    new Plane(new Point3d(column - 0.35 * _th, textY, 0d), Vector3d.YAxis, -Vector3d.XAxis),
                    _th, TextAlign.BottomCenter, true));
            }

            /// <summary>
            /// Draws the angle arc at the corner that lies outermost at that end, between the
            /// direction into the bar and the cut trace toward the other corner. Radius is min(4 ×
            /// text height, 0.7 × span). It is skipped for a zero span, opposite directions (no
            /// bisector) or an invalid arc.
            /// </summary>
            public void AngleAtEnd(double x1, double y1, double x2, double y2, bool isA, double degrees)
            {
                bool firstIsApex = isA ? x1 <= x2 : x1 >= x2;
                Point3d apex = firstIsApex ? new Point3d(x1, y1, 0d) : new Point3d(x2, y2, 0d);
                Point3d other = firstIsApex ? new Point3d(x2, y2, 0d) : new Point3d(x1, y1, 0d);
                Vector3d along = isA ? Vector3d.XAxis : -Vector3d.XAxis;
                Vector3d toOther = other - apex;
                double span = toOther.Length;
                if (!(span > 1e-09))
                    return;
                toOther.Unitize();

                double radius = Math.Min(4d * _th, 0.7 * span);
                Vector3d bisector = along + toOther;
                if (!bisector.Unitize())
                    return;
                var arc = new Arc(apex + radius * along, apex + radius * bisector, apex + radius * toOther);
                if (!arc.IsValid)
                    return;

                _cell.Dimensions.Add(new ArcCurve(arc));
                _cell.DimensionSpecs.Add(new DimSpec
                {
                    Kind = DimKind.Angle,
                    Vertex = apex,
                    A = apex + radius * along,
                    B = apex + radius * toOther,
                    Line = apex + radius * bisector,
                    Value = degrees,
                });
                Point3d textAt = apex + (radius + 1.4 * _th) * bisector;
                _cell.Labels.Add(new Label(Ang(degrees),
                    new Plane(textAt, Vector3d.XAxis, Vector3d.YAxis),
                    _th, TextAlign.MiddleCenter, true));
            }

            /// <summary>
            /// End tag, 1.2 × text height and centred on the point; not a dimension.
            /// </summary>
            public void Tag(string text, double x, double y)
            {
                _cell.Labels.Add(new Label(text,
                    new Plane(new Point3d(x, y, 0d), Vector3d.XAxis, Vector3d.YAxis),
                    1.2 * _th, TextAlign.MiddleCenter, false));
            }

            public void Note(string text, double x, double y)
            {
                _cell.Labels.Add(new Label(text,
                    new Plane(new Point3d(x, y, 0d), Vector3d.XAxis, Vector3d.YAxis),
                    _th, TextAlign.BottomLeft, false));
            }

            /// <summary>
            /// Starts 0.3 × text height away from the feature and overshoots the row by 0.5 × text
            /// height. It is skipped when the feature is closer to the row than that gap.
            /// </summary>
            private void Extension(Point3d feature, Point3d onRow)
            {
                Vector3d dir = onRow - feature;
                if (dir.Length < 0.3 * _th)
                    return;
                dir.Unitize();
                _cell.Dimensions.Add(new LineCurve(feature + 0.3 * _th * dir, onRow + 0.5 * _th * dir));
            }

            private void Line(double x1, double y1, double x2, double y2)
            {
                _cell.Dimensions.Add(new LineCurve(new Point3d(x1, y1, 0d), new Point3d(x2, y2, 0d)));
            }

            /// <summary>
            /// Two strokes from the tip back along into, each tilted by 0.3 of the arrow length to
            /// either side.
            /// </summary>
            private void ArrowHead(Point3d tip, Vector3d into)
            {
                var side = new Vector3d(-into.Y, into.X, 0d);
                _cell.Dimensions.Add(new LineCurve(tip, tip + Arrow * (into + 0.3 * side)));
                _cell.Dimensions.Add(new LineCurve(tip, tip + Arrow * (into - 0.3 * side)));
            }
        }
    }
}
