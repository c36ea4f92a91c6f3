using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ToolCore.Blank;

namespace ObnoRix.Utils;

/// <summary>Đầu vào trải phẳng tôn bề mặt tự do.</summary>
public sealed class SurfaceFlattenRequest
{
    /// <summary>Rhino.Geometry.Surface, Brep hoặc Mesh.</summary>
    public GeometryBase Shape;

    public double ElementSize;
    public double Accuracy;

    /// <summary>Độ dày tôn.</summary>
    public double Thickness;

    public SheetFace Face;
    public int RollLines;
    public int AutoCuts;

    /// <summary>Cắt tại các đường nối; mặc định bật.</summary>
    public bool CutSeams = true;

    public bool PreserveCorners;

    public FlattenMaterial Material;

    /// <summary>Các đường cắt thêm trước khi trải phẳng.</summary>
    public List<Curve> CutCurves = new List<Curve>();

    /// <summary>Điểm gốc; Point3d.Unset = tự suy ra.</summary>
    public Point3d Origin = Point3d.Unset;

    /// <summary>Hướng gốc; Vector3d.Unset = tự suy ra.</summary>
    public Vector3d Direction = Vector3d.Unset;

    /// <summary>Mặt phẳng đích; mặc định WorldXY.</summary>
    public Plane Target = Plane.WorldXY;

    /// <summary>Các đường cong cần ánh xạ sang hình trải phẳng.</summary>
    public List<Curve> MapCurves = new List<Curve>();

    /// <summary>Ngưỡng biến dạng (%); mặc định 1%.</summary>
    public double StrainLimitPercent = 1.0;

    /// <summary>Giữ chiều dài biên; mặc định bật.</summary>
    public bool PreserveBoundaryLengths = true;

    /// <summary>Hệ số K; mặc định 0.5.</summary>
    public double KFactor = 0.5;

    /// <summary>Quy đổi 1 đơn vị mô hình sang mm.</summary>
    public double UnitToMm = 1.0;

    /// <summary>Dung sai mô hình.</summary>
    public double ModelTolerance = 1e-3;

    /// <summary>Tên đơn vị; mặc định "mm".</summary>
    public string UnitName = "mm";

    /// <summary>Giới hạn thời gian (giây); mặc định 120 giây.</summary>
    public double TimeBudgetSeconds = 120.0;
}

/// <summary>Một mảnh sau khi trải phẳng.</summary>
public sealed class SurfaceFlattenPiece
{
    public int Index;

    /// <summary>null nếu lỗi trước khi có kết quả.</summary>
    public SurfaceFlattenResult Core;

    /// <summary>Lưới đã chuẩn bị.</summary>
    public MeshPipelineResult Prepared;

    /// <summary>Lớp trung tính; <c>null</c> nếu lỗi.</summary>
    public NeutralLayerResult Layer;
    /// <summary>
    /// A piece counts as usable only when a core result exists and reports itself trustworthy; a
    /// missing Core means the piece failed before producing output.
    /// </summary>
    public bool Ok => Core != null && Core.Trustworthy;
    public Brep Surface;
    public Mesh StrainMap;
    public List<Curve> Outline = new List<Curve>();
    public List<double> FaceStrainPercent = new List<double>();
    public List<Curve> RollLines = new List<Curve>();
    public List<double> RollAnglesDeg = new List<double>();
    public string RollNote = "";
    public List<Curve> AutoCuts = new List<Curve>();
    public CutSuggestionResult Suggestion;
    public V3[] CornerNormals;
    public FlatMap Map;
    /// <summary>
    /// Identity means the flat result is already in model coordinates until a mapping sets this
    /// transform.
    /// </summary>
    public Transform ToModel = Transform.Identity;

    /// <summary>Lý do thất bại.</summary>
    public string Failure = "";
}

public sealed class SurfaceFlattenOutcome
{
    public List<SurfaceFlattenPiece> Pieces = new List<SurfaceFlattenPiece>();
    /// <summary>
    /// Messages keep their order of arrival, level first, so the report can list them as they were
    /// raised.
    /// </summary>
    public List<(FlattenMessageLevel level, string text)> Messages = new List<(FlattenMessageLevel, string)>();

    /// <summary>Các đường cong đã ánh xạ.</summary>
    public List<List<Curve>> MappedCurves = new List<List<Curve>>();
    public string Report = "";
    public double MaxAbsStrainPercent;
    public int SeamCount;
    public int CutCount;
    public double ElementSizeMm;
    public double AccuracyMm;
    /// <summary>
    /// Only Error-level messages count; warnings never make HasError true.
    /// </summary>
    public bool HasError => Messages.Any(m => m.level == FlattenMessageLevel.Error);
    /// <summary>
    /// Success needs at least one piece, so an empty outcome is a failure even with no error
    /// messages.
    /// </summary>
    public bool Success => Pieces.Count > 0 && Pieces.All(p => p.Ok) && !HasError;
}
