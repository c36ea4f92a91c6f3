using System;

namespace ToolCore.Blank;

/// <summary>
/// "Which input surface is on the punch/die": shifts a punch- or die-side skin of a stamping shell by half
/// the sheet thickness onto the middle layer of the sheet.
/// </summary>
public static class ReferenceSurface
{
    /// <summary>
    /// Share of the smaller bend group in the total bend below which the outward direction is flagged as
    /// suspect when the larger group points the other way.
    /// </summary>
    public const double SuspectMixedFraction = 0.10;

    /// <summary>
    /// Minimum share of the shell that must face the forming direction before a punch/die offset can be
    /// trusted. Below this share the side of the punch cannot be decided and the build is refused.
    /// </summary>
    public const double MinimumProjectedFraction = 0.05;

    /// <summary>
    /// Lower bound on how much of each face's own skin area the shifted face must keep; a face below it,
    /// or one that flipped over itself, counts as inverted.
    /// </summary>
    public const double MinimumAreaRatio = 0.25;

    /// <summary>
    /// <paramref name="formingDirection"/> is REQUIRED for an offset face: it decides which side is the
    /// punch side, not the surface mean normal.
    /// </summary>
    public static TriMesh Build(
        TriMesh mesh,
        V3[] cornerNormals,
        StampingFace face,
        double thicknessMm,
        V3? formingDirection,
        out ReferenceSurfaceReport report,
        out string failure)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        report = new ReferenceSurfaceReport { Face = face, ThicknessMm = thicknessMm };
        failure = "";

        // A middle-layer input is returned as the same instance, not a copy.
        if (face == StampingFace.Middle) return mesh;       // already the neutral layer
        if (face != StampingFace.Punch && face != StampingFace.Die) { failure = "Mặt đưa vào không hợp lệ."; return null; }
        if (!(thicknessMm > 0) || double.IsInfinity(thicknessMm)) { failure = "Bề dày phôi phải dương."; return null; }

        // The outward key is the forming direction, not the mean normal.
        if (formingDirection is not { } direction || direction.Length <= 0 || !Finite(direction))
        {
            failure =
                "Mặt đưa vào là mặt phía chày/cối nên CẦN hướng dập (chiều chày đi) — không đoán được phía" +
                " chày từ pháp tuyến trung bình.";
            return null;
        }

        int n = mesh.TriangleCount;
        // Corner normals come three per triangle, in triangle order.
        if (cornerNormals != null && cornerNormals.Length != 3 * n)
        { failure = "Số pháp tuyến góc không bằng 3 × số tam giác."; return null; }

        V3 d = direction.Unit();
        V3[] triangleNormals = cornerNormals != null
            ? CurvedGeometry.OrientLike(mesh, cornerNormals)
            : CurvedGeometry.EstimateCornerNormals(mesh, 30);

        V3[] trianglePlanar = NeutralLayer.FaceNormals(mesh);

        // How much of the skin the forming direction actually sees. If too little faces the tool, refuse
        // rather than guess a direction.
        double facing = 0, total = 0;
        // Summed signed projected area; a closed or symmetric shell can cancel to near zero even
        // with a large skin.
        for (int i = 0; i < n; i++) { facing += 0.5 * trianglePlanar[i].Dot(d); total += 0.5 * trianglePlanar[i].Length; }
        report.SkinAreaMm2 = total;
        report.ProjectedFraction = total > 0 ? Math.Abs(facing) / total : 0;
        if (!(report.ProjectedFraction >= MinimumProjectedFraction))
        {
            failure =
                $"chỉ {100.0 * report.ProjectedFraction:0.#}% diện tích chi tiết nhìn thấy theo hướng dập — "
                + "chi tiết gần như song song hướng dập nên không xác định được phía chày. Kiểm tra Direction, "
                + "hoặc đưa vào MẶT GIỮA tấm.";
            return null;
        }

        // Sign of the net facing area picks which way along the normals the half thickness goes.
        double small = facing > 0 ? 1.0 : -1.0;
        // Punch and die sides lie on opposite sides of the middle layer, so they shift in opposite
        // directions.
        double half = face == StampingFace.Punch ? 0.5 * thicknessMm : -0.5 * thicknessMm;
        report.OffsetMm = half;

        NeutralLayer.BendMeasure(mesh, cornerNormals != null ? triangleNormals : null, trianglePlanar,
            out double stretching, out double compression);
        double allBend = stretching + compression;
        if (allBend > 0)
        {
            report.MixedFraction = Math.Min(stretching, compression) / allBend;
            double lowGroup = small > 0 ? stretching : compression;
            // Flagged when nearly all bend falls in one group and that group is the one the chosen
            // side predicts to be small.
            report.DirectionSuspect = report.MixedFraction < SuspectMixedFraction && lowGroup > 0.5 * allBend;
        }

        V3[] middle = NeutralLayer.Shift(mesh, triangleNormals, trianglePlanar, small * half, out int creases, out double maximumShift);
        report.CreaseNodes = creases;
        report.MaxShiftMm = maximumShift;

        // No face folding over itself, and none shrunk below the fraction of its own skin.
        int inverted = 0;
        double middleArea = 0;
        for (int i = 0; i < n; i++)
        {
            Tri triangle = mesh.Triangles[i];
            if (!Finite(middle[triangle.A]) || !Finite(middle[triangle.B]) || !Finite(middle[triangle.C]))
            { failure = "Dời về lớp giữa ra toạ độ không hữu hạn."; return null; }
            V3 normal = (middle[triangle.B] - middle[triangle.A]).Cross(middle[triangle.C] - middle[triangle.A]);
            middleArea += 0.5 * normal.Length;
            // A reversed normal means the face flipped; a face under a quarter of its skin area
            // means it was crushed by the offset.
            if (normal.Dot(trianglePlanar[i]) <= 0 || normal.Length < MinimumAreaRatio * trianglePlanar[i].Length)
                inverted++;
        }
        report.MiddleAreaMm2 = middleArea;
        // Any single inverted triangle refuses the whole build.
        if (inverted > 0)
        {
            failure =
                $"nửa bề dày ({0.5 * thicknessMm:0.###} mm) quá lớn so với bán kính cong phía lõm — "
                + $"{inverted} tam giác của lớp giữa bị lật/bẹp (mặt offset tự cắt). Chi tiết này không dập "
                + $"được với bề dày ấy, hoặc mặt đưa vào không phải mặt {(face == StampingFace.Punch ? "phía chày" : "phía cối")}.";
            return null;
        }

        return new TriMesh(middle, mesh.Triangles);
    }

    public static bool TryParse(string text, out StampingFace face)
    {
        face = StampingFace.Middle;
        string t = (text ?? "").Trim();
        // Null, blank or "Middle" all parse as the middle layer.
        if (t.Length == 0 || t.Equals("Middle", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("Punch", StringComparison.OrdinalIgnoreCase)) { face = StampingFace.Punch; return true; }
        if (t.Equals("Die", StringComparison.OrdinalIgnoreCase)) { face = StampingFace.Die; return true; }
        return false;
    }

    private static bool Finite(V3 p) =>
        !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z) &&
        !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z);
}

public sealed class ReferenceSurfaceReport
{
    public StampingFace Face = StampingFace.Middle;
    public double ThicknessMm;
    public double OffsetMm;
    public double ProjectedFraction;
    public int    CreaseNodes;
    public double MaxShiftMm;
    public double SkinAreaMm2;
    public double MiddleAreaMm2;
    public bool DirectionSuspect;

    /// <summary>Share of the smaller bend group in the total bend.</summary>
    public double MixedFraction;

    /// <summary>
    /// Positive when the middle layer is larger than the input skin.
    /// </summary>
    public double AreaChangePercent => SkinAreaMm2 <= 0 ? 0 : 100.0 * (MiddleAreaMm2 / SkinAreaMm2 - 1);

    public string Summary()
    {
        if (Face == StampingFace.Middle) return "mặt đưa vào: mặt giữa tấm (không dời)";
        return $"mặt đưa vào: phía {(Face == StampingFace.Punch ? "CHÀY" : "CỐI")} → "
             + $"dời {Math.Abs(OffsetMm):0.###} mm về lớp giữa (t = {ThicknessMm:0.###}), "
             + $"diện tích lưới {AreaChangePercent:+0.000;-0.000}% ({CreaseNodes} nút nếp gấp vát góc)";
    }
}
