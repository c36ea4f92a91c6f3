/*
 * Adds bent flanges to one or more straight edges of a closed sheet-metal solid, as a Grasshopper
 * component. It lists the candidate sheet edges, draws their numbers in the viewport through Show,
 * and resolves each Edge item to a point and an edge index. It then passes the points and the bend
 * settings to SmFlangeEngine.EdgeFlanges. The report is written first; the solid, bend axes and
 * labels are written only when the build succeeds. The component is hidden, marked obsolete, and
 * points to "Edge Flange" as its replacement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Display;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Cánh gập mọc ra từ MỘT hoặc NHIỀU cạnh của tấm. Bán kính và chiều dài cánh theo đơn vị tài liệu, góc theo độ.</summary>
public class SmEdgeFlangeComponent : SmPickComponent
{
    public SmEdgeFlangeComponent()
        : base("SM Edge Flange", "SMEdge",
            "Như Edge Flange của SolidWorks: thêm cánh gập vào MỘT hoặc NHIỀU cạnh thẳng của tấm tôn đặc. Góc gập, bán kính trong,\n"
            + "chiều dài cánh đo tới virtual sharp NGOÀI, vị trí Material Inside / Material Outside / Bend Outside, lùi hai đầu.\n"
            + "Nhiều cạnh chung góc → cánh vát góc có khe Gap (như SolidWorks). Edge: số thứ tự cạnh (hiện trên viewport khi chọn\n"
            + "component — kéo slider là đổi), hướng (\"-Y\" hoặc vectơ), điểm hoặc curve.",
            "ObnoRix", "Legacy")
    { }

    /// <summary>
    /// SolveLicensedInstance reads inputs by position 0–12, and the Optional and Named calls below
    /// use indices 4, 5, 9 and ParamCount-2. Inserting or reordering a parameter shifts all of
    /// these.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín (từ SM Base Flange hoặc Edge Flange trước).", GH_ParamAccess.item);
        pManager.AddGenericParameter("Edge", "E", "Cạnh cần gập (một hoặc nhiều): số thứ tự (0, 1…; số hiện trên viewport), hướng mặt cạnh (\"-Y\", vectơ), điểm gần cạnh, hoặc curve. Cạnh của MẶT TẤM, không phải mặt bề dày.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Length", "L", "Chiều dài cánh đo tới virtual sharp NGOÀI (đơn vị tài liệu).", GH_ParamAccess.item, 30);
        pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ), 0 < α < 180 — 90 = gập vuông.", GH_ParamAccess.item, 90);
        // Radius has no default value. The text "2." appended to SheetTip names the same fallback
        // radius that FromSheet receives in SolveLicensedInstance.
        pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG (đơn vị tài liệu)." + SmGh.SheetTip + "2.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Position", "Pos", "0 = Material Inside (mặt ngoài cánh trùng cạnh cũ) · 1 = Material Outside (mặt trong cánh trùng cạnh cũ) · 2 = Bend Outside (gập ngay tại cạnh).", GH_ParamAccess.item, 0);
        pManager.AddBooleanParameter("Flip", "F", "Gập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Offset start", "O0", "Lùi cánh khỏi đầu cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter("Offset end", "O1", "Lùi cánh khỏi cuối cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 0);
        pManager.AddPointParameter("Up to point", "UP", "(SolidWorks 2026) Chiều dài cánh tính tới điểm này (hình chiếu lên phương cánh, từ virtual sharp ngoài). Bỏ trống = dùng Length.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Gap", "G", "Nhiều cạnh chung góc: khe ở góc vát giữa hai cánh (> 0).", GH_ParamAccess.item, 0.5);
        pManager.AddIntegerParameter("Relief", "Rel", "Relief tự động khi cánh lùi khỏi đầu cạnh và tấm bị cắt lùi (như Auto relief / Custom relief type của SolidWorks): 0 None (không khoét, chỉ cảnh báo) · 1 Rectangular (rãnh ratio·t, sâu hết vùng gập + ratio·t) · 2 Obround (đáy rãnh nửa tròn) · 3 Tear (khe một vết cắt 0,1·t tới tiếp tuyến gập).", GH_ParamAccess.item, 1);
        pManager.AddNumberParameter("Relief ratio", "RR", "Rectangular / Obround: bề rộng và độ sâu vượt vùng gập = ratio × bề dày (SolidWorks 0,05–2, mặc định 0,5).", GH_ParamAccess.item, 0.5);
        // ParamCount-2 is Relief (index 11), because Relief ratio is registered last. The names
        // map 0–3 onto the values later cast to SmAutoRelief.
        SmGh.Named(pManager[pManager.ParamCount - 2], "None", "Rectangular", "Obround", "Tear");
        pManager[4].Optional = true;        // Radius: trống = thông số tôn đi kèm
        // When this input is left empty, upTo keeps its initial value of Point3d.Unset when it is
        // passed to the engine.
        pManager[9].Optional = true;        // Up to point
        SmGh.Named(pManager[5], "Material Inside", "Material Outside", "Bend Outside");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm có cánh mới.", GH_ParamAccess.item);
        pManager.AddLineParameter("Bend Axis", "Ax", "Trục chỗ gập mới (nhiều cạnh: nhiều trục).", GH_ParamAccess.list);
        pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, vị trí từng chỗ gập.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        var edges = new List<IGH_Goo>();
        // These initial values matter only if a GetData call fails. Otherwise the registered
        // defaults (30, 90, 0, 0.5, 1 and so on) arrive through the inputs.
        double length = 0, angle = 0, offsetStart = 0, offsetEnd = 0, gap = 0.5, relief = 0.5;
        int position = 0, auto = 1;
        bool flip = false;
        Point3d upTo = Point3d.Unset;
        // Without a brep the component returns early, with no outputs and no edge numbers drawn.
        if (!DA.GetData(0, ref brep) || brep is null) return;
        // The edge list is built before the Edge input is checked, so an empty selection can still
        // display every edge number.
        var sheet = SmPick.SheetEdges(brep, SmGh.DocTolerance);

        // Empty or all-null Edge input shows all the numbers with nothing highlighted. For
        // example, 12 edges produce a warning naming "0…11".
        if (!DA.GetDataList(1, edges) || edges.All(g => g is null))
        {
            Show(sheet, Array.Empty<int>());
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Chưa chỉ cạnh (Edge): {sheet.Count} cạnh, số 0…{sheet.Count - 1} hiện trên viewport (hoặc gõ hướng \"-Y\").");
            return;
        }
        DA.GetData(2, ref length);
        DA.GetData(3, ref angle);
        // A finite value typed into the input wins; otherwise the radius comes from sheet info
        // stored on the brep, and failing that it is 2.
        double r = SmGh.FromSheet(DA, 4, brep, i => i.Radius, 2);
        DA.GetData(5, ref position);
        DA.GetData(6, ref flip);
        DA.GetData(7, ref offsetStart);
        DA.GetData(8, ref offsetEnd);
        DA.GetData(9, ref upTo);
        DA.GetData(10, ref gap);
        DA.GetData(11, ref auto);
        DA.GetData(12, ref relief);

        // Casting an int to an enum does not validate it, so the range is checked here before
        // (SmFlangePosition)position.
        if (position < 0 || position > 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải là 0, 1 hoặc 2."); return; }

        var points = new List<Point3d>();
        var indices = new List<int>();
        // Null items are skipped, so points and indices follow the order of the non-null Edge
        // items.
        foreach (var goo in edges.Where(g => g is not null)!)
        {
            // On the first item that fails to resolve, the edges resolved so far are highlighted,
            // the resolver's note becomes the error, and nothing is built.
            if (!SmPick.Resolve(goo!, sheet, "Edge", out var point, out int index, out string note))
            {
                Show(sheet, indices);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, note);
                return;
            }
            points.Add(point);
            indices.Add(index);
        }
        Show(sheet, indices);

        // Only the resolved points go to the engine; the indices are used just for display.
        var built = SmFlangeEngine.EdgeFlanges(brep, points, length, angle, r,
            (SmFlangePosition)position, flip, offsetStart, offsetEnd, upTo, gap, (SmAutoRelief)auto, relief, SmGh.DocTolerance);
        // The report is set before the Ok check, so a failed build still outputs its report.
        DA.SetData(3, built.Report);
        if (!built.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, built.Error!); return; }
        foreach (string warn in built.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);

        var ci = System.Globalization.CultureInfo.CurrentCulture;
        // Sheet info is copied from the input brep to the new solid before output. This lets a
        // downstream FromSheet find the thickness and radius again.
        SmSheetInfo.Carry(brep, built.Solid!);    // khối gập theo chiều dày đai ấy
        DA.SetData(0, built.Solid);
        DA.SetDataList(1, built.Bends.Select(b => b.Axis));
        DA.SetDataList(2, built.Bends.Select((b, i) => b.Label(ci, i)));
        // The angle is formatted "0.#", so 90 shows as "90°" and 92.35 as "92.4°". Several bends
        // show a count, such as "90° · 3 cạnh"; a single bend shows its note.
        Message = $"{angle.ToString("0.#", ci)}° · " + (built.Bends.Count > 1 ? $"{built.Bends.Count} cạnh" : built.Bends[0].Note);
    }

    /// <summary>
    /// Saved definitions locate this component by this Guid, so it must not change.
    /// </summary>
    public override Guid ComponentGuid => new("D3A7C9E1-2B4F-4A68-8C1D-5E7F9A0B2C84");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string? ReplacedBy => "Edge Flange";
    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmEdgeFlangeComponent");
}
