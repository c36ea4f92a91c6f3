/*
 * Holds a light face-and-edge description of a body for recognition and turns it to and from
 * line-based text. Faces own loops of straight or arc segments, and edges refer to faces by their
 * index in Faces. Write emits one F line per face, then that face's L and S lines, and all E lines
 * last. Read walks the lines in that same order, keeping a current face and a pending loop that
 * Flush attaches whenever a new F, L or E line arrives, and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JaldaTec.Kernel.Geometry;

namespace JaldaTec.SheetMetal.Recognition;

/// <summary>R-segment — a loop segment; an arc when <see cref="Mid"/> is present.</summary>
public sealed class RSegment
{
    /// <summary>
    /// Mid marks an arc by a third point. Edge defaults to -1; Write does not emit it, so after a
    /// round trip every segment has -1.
    /// </summary>
    public RSegment(Vec3 start, Vec3 end, Vec3? mid = default, int edge = -1)
    {
        Start = start;
        End = end;
        Mid = mid;
        Edge = edge;
    }

    public Vec3 Start { get; }
    public Vec3 End { get; }
    public Vec3? Mid { get; }
    public int Edge { get; }
    public bool IsArc => Mid.HasValue;
}

/// <summary>R-loop — an outer or inner face boundary.</summary>
public sealed class RLoop
{
    public RLoop(bool outer, IEnumerable<RSegment> segments)
    {
        Outer = outer;
        // The segments are copied into a new list, so the loop does not depend on the caller's
        // sequence afterwards.
        Segments = new List<RSegment>(segments);
    }

    public bool Outer { get; }
    public List<RSegment> Segments { get; }
}

/// <summary>R-face — a planar or cylindrical face with its loops.</summary>
public sealed class RFace
{
    /// <summary>
    /// Read sets Index to the face's position in Faces, which is the number that E lines refer to.
    /// </summary>
    public int Index { get; set; }
    public RFaceKind Kind { get; set; }
    public Vec3 PlaneOrigin { get; set; }
    public Vec3 Normal { get; set; }
    public Vec3 AxisPoint { get; set; }
    public Vec3 AxisDirection { get; set; }
    public double Radius { get; set; }
    /// <summary>
    /// Convex is written and read only for cylindrical faces.
    /// </summary>
    public bool Convex { get; set; }
    public double Area { get; set; }
    public List<RLoop> Loops { get; } = new List<RLoop>();
}

/// <summary>R-edge — plain face boundary between two faces.</summary>
public sealed class REdge
{
    public REdge(int faceA, int faceB, bool smooth, Vec3 start, Vec3 end)
    {
        FaceA = faceA;
        FaceB = faceB;
        Smooth = smooth;
        Start = start;
        End = end;
    }

    public int FaceA { get; }
    public int FaceB { get; }
    public bool Smooth { get; }
    public Vec3 Start { get; }
    public Vec3 End { get; }

    /// <summary>
    /// Returns FaceB when given FaceA and FaceA otherwise, so any face index other than FaceA
    /// yields FaceA.
    /// </summary>
    public int Other(int face) => face == FaceA ? FaceB : FaceA;
}

public sealed class RBody
{
    public List<RFace> Faces { get; } = new List<RFace>();
    public List<REdge> Edges { get; } = new List<REdge>();
}

/// <summary>Line-based text form of an <see cref="RBody"/>.</summary>
public static class RBodyText
{
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    public static string Write(RBody body)
    {
        var sb = new System.Text.StringBuilder();
        foreach (RFace f in body.Faces)
        {
            // The layout is kind name and area, then origin and normal (six numbers) for planar
            // faces, or axis point, axis direction, radius and a 1/0 convex flag for cylindrical
            // ones. Read parses these back from tokens 3 onward.
            sb.Append("F ").Append(f.Kind).Append(' ').Append(N(f.Area));
            if (f.Kind == RFaceKind.Planar)
            {
                sb.Append(' ').Append(V(f.PlaneOrigin)).Append(' ').Append(V(f.Normal));
            }
            else if (f.Kind == RFaceKind.Cylindrical)
            {
                sb.Append(' ').Append(V(f.AxisPoint)).Append(' ').Append(V(f.AxisDirection))
                  .Append(' ').Append(N(f.Radius)).Append(' ').Append(f.Convex ? 1 : 0);
            }
            sb.Append('\n');
            foreach (RLoop l in f.Loops)
            {
                sb.Append("L ").Append(l.Outer ? 1 : 0).Append('\n');
                foreach (RSegment s in l.Segments)
                {
                    sb.Append("S ").Append(V(s.Start)).Append(' ').Append(V(s.End));
                    // An arc adds a third point, so its S line has ten tokens instead of seven.
                    if (s.Mid.HasValue)
                    {
                        sb.Append(' ').Append(V(s.Mid.Value));
                    }

                    sb.Append('\n');
                }
            }
        }

        foreach (REdge e in body.Edges)
        {
            // The fields are face A, face B, a 1/0 smooth flag, then the start and end points.
            sb.Append("E ").Append(e.FaceA).Append(' ').Append(e.FaceB).Append(' ')
              .Append(e.Smooth ? 1 : 0).Append(' ').Append(V(e.Start)).Append(' ').Append(V(e.End)).Append('\n');
        }
        return sb.ToString();
    }

    public static RBody Read(string text)
    {
        var body = new RBody();
        RFace face = null;
        List<RSegment> segs = null;
        bool outer = false;
        // Flush adds the pending loop only when both a face and a loop exist, then clears the
        // loop. A second call therefore adds nothing.
        void Flush()
        {
            if (face != null && segs != null)
            {
                face.Loops.Add(new RLoop(outer, segs));
            }

            segs = null;
        }
        // Null text reads as an empty body. Lines are trimmed, and blank lines and lines starting
        // with # are skipped.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // Tokens must be separated by single spaces, as Write produces; a doubled space gives
            // an empty token that fails to parse.
            string[] t = line.Split(' ');
            double D(int i) => double.Parse(t[i], NumberStyles.Float, Ci);
            Vec3 P(int i) => new Vec3(D(i), D(i + 1), D(i + 2));
            switch (t[0])
            {
                case "F":
                    Flush();
                    // The kind is parsed by enum name, matching how Write appends it. Index comes
                    // from the current count.
                    face = new RFace { Index = body.Faces.Count, Kind = (RFaceKind)Enum.Parse(typeof(RFaceKind), t[1]), Area = D(2) };
                    if (face.Kind == RFaceKind.Planar)
                    {
                        face.PlaneOrigin = P(3);
                        face.Normal = P(6);
                    }
                    else if (face.Kind == RFaceKind.Cylindrical)
                    {
                        face.AxisPoint = P(3);
                        face.AxisDirection = P(6);
                        face.Radius = D(9);
                        face.Convex = t[10] == "1";
                    }
                    body.Faces.Add(face);
                    break;
                case "L":
                    Flush();
                    outer = t[1] == "1";
                    segs = new List<RSegment>();
                    break;
                case "S":
                    // An S line that comes before any L line of the current face is dropped.
                    if (segs == null)
                    {
                        break;
                    }

                    Vec3 from = P(1), to = P(4);
                    // Arcs are recognized by token count: 10 or more tokens means there is a mid
                    // point at tokens 7 to 9.
                    Vec3? mid = t.Length >= 10 ? P(7) : default(Vec3?);
                    segs.Add(new RSegment(from, to, mid));
                    break;
                case "E":
                    // Flushing here attaches the last face's final loop before the edges start.
                    Flush();
                    body.Edges.Add(new REdge(int.Parse(t[1], Ci), int.Parse(t[2], Ci), t[3] == "1", P(4), P(7)));
                    break;
                default:
                    // Any other leading token stops reading with a FormatException that carries
                    // the offending line.
                    throw new FormatException("Dòng lạ: " + line);
            }
        }
        // This catches the final loop when the text ends without any E line.
        Flush();
        return body;
    }

    /// <summary>
    /// The "R" format with invariant culture lets Read parse back exactly the same double.
    /// </summary>
    private static string N(double v) => v.ToString("R", Ci);

    private static string V(Vec3 v) => N(v.X) + " " + N(v.Y) + " " + N(v.Z);
}
