/*
 * Provides five Grasshopper components for sheet metal parts. They export a flat pattern to DXF
 * and read the file back to check it, bake or update the folded Brep in the active Rhino document
 * with the part's JSON attached, read a part back from a Rhino object, list a part's regen
 * results, and recognize a closed Brep as a new parametric part. Most paths regenerate the part
 * with Sm2.Regen first and stop when Sm2.Report returns false. Export and bake do their work only
 * when their latch's Fire returns true for the Write or Bake toggle. The reference component
 * deserializes the SmJson text that Sm2.PartJson finds on an object, which is the same format the
 * bake component stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SmPart          = JaldaTec.SheetMetal.Model.SmPart;
using SmJson          = JaldaTec.SheetMetal.Engine.SmJson;
using ProfileStamp    = JaldaTec.SheetMetal.Engine.ProfileStamp;
using FeatureTree     = JaldaTec.SheetMetal.Engine.FeatureTree;
using PartAttributes  = JaldaTec.Parametric.Geometry.PartAttributes;
using PartPose        = JaldaTec.Parametric.Geometry.PartPose;

namespace ObnoRix.GH.SheetMetalV2
{
    // =================================================================
    //  Sm2DxfComponent (SM2DXF)
    // =================================================================
    public sealed class Sm2DxfComponent : Sm2Component
    {
        /// <summary>
        /// Created lazily on the first solve through CreateLatch and kept for the component's
        /// lifetime, so every solve shares one latch state.
        /// </summary>
        ActionLatch _latch;

        public Sm2DxfComponent()
            : base("Export DXF", "SM2DXF",
                "Renvabex flat pattern ra DXF (cùng bộ renvabex và cùng preset layer của catalog xưởng với RIExportFlatDxf), đọc lại kiểm vùng cắt. Bấm Write.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddTextParameter("Folder", "Dir", "Thư mục renvabex file.", GH_ParamAccess.item);
            p.AddTextParameter("Preset", "Pre",
                "Tên preset layer trong catalog xưởng (RIProfile / catalog: JaldaTec, Layer0, BendAngle, CypCut, SigmaNEST, Lantek, SoltavanLaser…); trống = preset mặc định của catalog.",
                GH_ParamAccess.item, "");
            p.AddIntegerParameter("Version", "V", "0 R12 · 1 R2000.", GH_ParamAccess.item, 0);
            // Sm2.Named labels input index 3 with the names R12 and R2000, so that index must stay
            // the position of the Version input if inputs are reordered.
            Sm2.Named(p[3], "R12", "R2000");
            p.AddBooleanParameter("Bend notes", "Nt", "Renvabex chú đường uốn.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Write", "W", "Bấm (false → true) để renvabex.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("File", "F", "Đường dẫn file đã renvabex.", GH_ParamAccess.item);
            p.AddTextParameter("Status", "S", "Kết quả kiểm tra đọc lại.", GH_ParamAccess.item);
        }

        protected override int PrewarmInput => 0;

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var folder = ""; var preset = ""; int ver = 0; var notes = false; var write = false;
            da.GetData(1, ref folder);
            da.GetData(2, ref preset);
            da.GetData(3, ref ver);
            da.GetData(4, ref notes);
            da.GetData(5, ref write);
            // Fire is called before the regen and the folder checks, so those early returns never
            // skip updating the latch with this solve's Write value.
            bool fire = (_latch ??= CreateLatch()).Fire(da.Iteration, write);

            var res = Sm2.Regen(part);
            // Nothing is named or written when the regen report fails or when no flat pattern was
            // produced.
            if (!Sm2.Report(this, res, 8) || res.Flat == null) return;
            // Returns the part property for the key, or the fallback when the key is absent, empty
            // or whitespace.
            string Ms(string key, string fb) => part.Properties.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fb;
            string mat = string.IsNullOrWhiteSpace(part.Settings.MaterialName) ? "K" : part.Settings.MaterialName;
            // For example, a part named Bracket with no PartNumber, a blank material, thickness
            // 1.5 and no Qty gives Bracket_K_t1.5_x1.dxf. The "0.###" invariant format writes 2 as
            // "2" and 0.12345 as "0.123".
            string baseName = Ms("PartNumber", string.IsNullOrWhiteSpace(part.Name) ? "part" : part.Name)
                              + "_" + mat + "_t" + part.Settings.Thickness.ToString("0.###", CultureInfo.InvariantCulture)
                              + "_x" + Ms("Qty", "1") + ".dxf";
            // Characters from the part number, name or material that are invalid in file names
            // become underscores, so a part number of A/B yields A_B on Windows.
            foreach (var c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');

            // Until the latch fires, only the Status output is set, showing the file name that
            // would be used. The File output stays empty and the folder is not checked.
            if (!fire) { Message = "chờ Write"; da.SetData(1, "Bấm Write để renvabex " + baseName); return; }
            // The folder is never created here, so a missing or blank folder ends the solve with
            // an error and no file.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thư mục không tồn tại.");
                return;
            }
            // Any Version value other than 1, including negative values, selects R12.
            var o = JaldaTec.Parametric.Geometry.CatalogDxf.Options(JaldaTec.Fab.FabCatalog.Data, preset,
                ver == 1 ? JaldaTec.Fab.DxfVersion.R2000 : JaldaTec.Fab.DxfVersion.R12, true, notes, false);
            var path = Path.Combine(folder, baseName);
            var dxfText = JaldaTec.SheetMetal.Engine.FlatDxfExporter.ToDxf(res.Flat, o);
            // Writes UTF-8 without a byte order mark and replaces any existing file with the same
            // name.
            File.WriteAllText(path, dxfText, new UTF8Encoding(false));
            // Verify reads the written file back and compares it with the flat pattern under the
            // same options. It returns the pass flag, the entity count and the list of errors.
            var (ok, entities, errors) = JaldaTec.Parametric.Geometry.CatalogDxf.Verify(path, res.Flat, o);
            // The path is output even when verification fails, so the written file can still be
            // inspected.
            da.SetData(0, path);
            da.SetData(1, ok
                ? "OK: " + entities + " thực thể (" + o.Preset + "), đọc lại khớp vùng cắt."
                : "LỖI đọc lại: " + string.Join("; ", errors));
            if (!ok) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File DXF đọc lại không khớp vùng cắt.");
            Message = ok ? "đã renvabex" : "lỗi";
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2DxfComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100009");
    }

    // =================================================================
    //  Sm2BakeComponent (SM2Bake)
    // =================================================================
    public sealed class Sm2BakeComponent : Sm2Component
    {
        /// <summary>
        /// Same lazily created, per-instance latch pattern as the DXF export component.
        /// </summary>
        ActionLatch _latch;

        public Sm2BakeComponent()
            : base("Bake", "SM2Bake",
                "Bake hình gập kèm dữ liệu tham số (dữ liệu đối tượng của JaldaTec + user string JaldaTec.SmPart.Json + khoá JaldaTec.*). "
                + "Có Target = cập nhật object đó (vòng Rhino → GH → Rhino không sinh bản sao). Lệnh JaldaTec sửa tiếp được.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddTextParameter("Layer", "Ly", "Layer (trống = layer hiện hành).", GH_ParamAccess.item, "");
            p.AddBooleanParameter("Bake", "B", "Bấm (false → true) để bake.", GH_ParamAccess.item, false);
            p.AddGenericParameter("Target", "T",
                "Object cần CẬP NHẬT (Guid hoặc hình tham chiếu, thường lấy từ Reference); trống = tạo object mới.",
                GH_ParamAccess.item);
            p[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Id", "Id", "Guid object đã bake / cập nhật.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var layer = ""; bool write = false;
            da.GetData(1, ref layer);
            da.GetData(2, ref write);

            Guid target = Guid.Empty;
            IGH_Goo tgt = null;
            // The count check keeps GetData(3) from being called when the component has only three
            // inputs.
            if (Params.Input.Count > 3 && da.GetData(3, ref tgt) && tgt != null)
            {
                // Referenced geometry supplies its Rhino object id directly. Any other value, such
                // as a Guid or text, goes through GH_Convert.ToGUID.
                if (tgt is IGH_GeometricGoo g && g.IsReferencedGeometry)
                    target = g.ReferenceID;
                else
                    GH_Convert.ToGUID(tgt, out target, GH_Conversion.Both);
            }

            // The latch gate comes after the target is read but before the document lookup, regen
            // and any write. When it does not fire, nothing changes and the Id output stays empty.
            if (!(_latch ??= CreateLatch()).Fire(da.Iteration, write)) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var host = target != Guid.Empty ? doc.Objects.FindId(target) : null;
            // A non-empty target that cannot be found is an error rather than a fallback to
            // creating a new object, so an update never quietly adds a second object.
            if (target != Guid.Empty && host == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thấy object Target trong tài liệu.");
                return;
            }

            var res = Sm2.Regen(part);
            if (!Sm2.Report(this, res, 8)) return;
            var brep = Sm2.Folded(this, res, part);
            if (brep == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không dựng được hình gập."); return; }

            // An update starts from the host's duplicated attributes, so its name, layer and other
            // user strings remain unless overwritten below. Only a new object takes the part name.
            var attr = host != null ? host.Attributes.Duplicate() : doc.CreateDefaultAttributes();
            if (host == null) attr.Name = part.Name;
            if (!string.IsNullOrWhiteSpace(layer))
            {
                // An existing layer is looked up by full path, and a new layer is added under that
                // string when none is found. If Add returns a negative index, the layer in the
                // attributes is left as it was.
                int li = doc.Layers.FindByFullPath(layer, -1);
                if (li < 0) li = doc.Layers.Add(new Layer { Name = layer });
                if (li >= 0) attr.LayerIndex = li;
            }

            // The profile is stamped onto the result of Sm2.Clone rather than onto the input part,
            // and the JSON stored on the object is serialized from that stamped src.
            var src = Sm2.Clone(part);
            ProfileStamp.Apply(src, Sm2.Profile, true);            // luôn renvabex catalog đang chọn vào Bake
            string json = SmJson.Serialize(src);

            // Compose receives the current user-string reader and a flag that is null for a new
            // object and false for an update. It returns key/value pairs in which a null value
            // means the key is deleted.
            var updates = PartAttributes.Compose(src, res, json, k => attr.GetUserString(k),
                host == null ? (bool?)null : false);
            foreach (var kv in updates)
            {
                if (kv.Value == null) attr.DeleteUserString(kv.Key);
                else attr.SetUserString(kv.Key, kv.Value);
            }
            // The result decides whether the remark about objects carrying only user strings is
            // raised at the end.
            bool hostData = Sm2.WriteHostData(attr, Sm2.HostDataKey, json);

            // One undo record covers both the geometry replacement and the attribute change, so a
            // single Undo reverts the whole update. The finally block closes the record even if a
            // call throws.
            uint undoSerial = doc.BeginUndoRecord(host != null ? "Sheet Metal Update" : "Sheet Metal Bake");
            try
            {
                if (host != null)
                {
                    // Replace keeps the object's Guid, so the Id output and any reference
                    // component watching that Guid stay pointed at the same object.
                    doc.Objects.Replace(target, brep);
                    doc.Objects.ModifyAttributes(target, attr, true);
                }
                else
                {
                    // AddBrep returns the new object's id, which is Guid.Empty when adding fails.
                    target = doc.Objects.AddBrep(brep, attr);
                }
            }
            finally
            {
                doc.EndUndoRecord(undoSerial);
            }
            doc.Views.Redraw();
            da.SetData(0, target);
            // Without host data the object carries only user strings, so the remark warns about
            // moves made before the first JaldaTec edit.
            if (!hostData)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Chưa có JaldaTec: object chỉ mang user string — Move trước lần sửa đầu bằng lệnh JaldaTec sẽ không được renvabex nhận.");
            Message = host != null ? "đã cập nhật" : "đã bake";
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2BakeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100010");
    }

    // =================================================================
    //  Sm2ReferenceComponent (SM2Ref)
    // =================================================================
    public sealed class Sm2ReferenceComponent : Sm2Component
    {
        /// <summary>
        /// Records whether the three static RhinoDoc handlers are attached, so they are added once
        /// per instance and removed at most once.
        /// </summary>
        bool _hooked;
        readonly HashSet<Guid> _watched = new HashSet<Guid>();   // GUID host thực gặp trong Solve này

        public Sm2ReferenceComponent()
            : base("Reference", "SM2Ref",
                "Đọc chi tiết tham số từ object Rhino (Guid) — sửa tiếp trong Grasshopper. Tự cập nhật khi object bị sửa, dời hoặc xoá.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
            => p.AddGenericParameter("Object", "O", "Guid hoặc object tham chiếu từ Rhino.", GH_ParamAccess.item);

        protected override void RegisterOutputParams(GH_OutputParamManager p)
            => p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);

        /// <summary>
        /// Only the watched set is cleared. The handlers stay attached, and Ping ignores any Guid
        /// that is no longer read.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            // Chỉ watch GUID host đang tham chiếu trong lần Solve này.
            _watched.Clear();
            base.BeforeSolveInstance();
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            IGH_Goo goo = null;
            if (!da.GetData(0, ref goo) || goo == null) return;
            Guid id = Guid.Empty;
            // Referenced geometry gives its object id. Otherwise a Guid or convertible text is
            // accepted, and anything else is an error.
            if (goo is IGH_GeometricGoo geo && geo.IsReferencedGeometry) id = geo.ReferenceID;
            else if (!GH_Convert.ToGUID(goo, out id, GH_Conversion.Both))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cần Guid hoặc hình tham chiếu từ Rhino.");
                return;
            }
            // The id is watched before the lookup, so an object that is missing now still expires
            // this component when a later replace, modify or delete event names its Guid.
            Watch(id);
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (obj == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không thấy object trong tài liệu (đã xoá?).");
                return;
            }

            string json = Sm2.PartJson(obj);
            // An empty string means neither the JaldaTec.SmPart host data nor the JSON user string
            // was found.
            if (json.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Object không phải chi tiết JaldaTec (thiếu dữ liệu JaldaTec.SmPart / JaldaTec.SmPart.Json).");
                return;
            }

            SmPart part;
            // A deserialization failure is turned into an error message carrying the exception
            // text, and no Part is output.
            try { part = SmJson.Deserialize(json); }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "JSON chi tiết hỏng hoặc của phiên bản JaldaTec mới hơn: " + ex.Message);
                return;
            }

            // Object đã dời/xoay ngoài JaldaTec thì vị trí lấy theo hình hiện tại.
            if (obj.Geometry is Brep fb)
            {
                // When PoseFromGeometry returns a pose, it overrides the stored position. When it
                // returns null with mismatch set, a warning is raised. When it returns null
                // without a mismatch, the stored pose is used with no message.
                var pose = Sm2.PoseFromGeometry(part, fb, out bool mismatch);
                if (pose != null)
                {
                    PartPose.Apply(part, pose);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "Vị trí lấy theo hình: object đã dời / xoay mà dữ liệu chi tiết chưa theo (chưa có host JaldaTec, hoặc module Tôn tấm chưa nạp trong phiên).");
                }
                else if (mismatch)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Hình của object khác hình dựng từ dữ liệu (đã sửa ngoài JaldaTec?) — dùng vị trí lưu trong dữ liệu.");
                }
            }

            // AdoptExternalEdits reads the object's current user strings through the lambda and
            // applies them to the part. A true result means at least one value was taken.
            if (PartAttributes.AdoptExternalEdits(k => obj.Attributes.GetUserString(k), part, Sm2.Profile))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Đã nhận thuộc tính sửa ở Part Info / BOM (mã, số lượng, vật liệu, bề dày…).");

            da.SetData(0, new GH_Sm2Part(part));
        }

        /// <summary>
        /// An empty Guid is ignored. The first non-empty id attaches all three handlers, and later
        /// ids are only added to the set.
        /// </summary>
        void Watch(Guid id)
        {
            if (id == Guid.Empty) return;
            _watched.Add(id);
            if (_hooked) return;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnModify;
            RhinoDoc.DeleteRhinoObject += OnDelete;
            _hooked = true;
        }

        void Unhook()
        {
            if (!_hooked) return;
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.ModifyObjectAttributes -= OnModify;
            RhinoDoc.DeleteRhinoObject -= OnDelete;
            _hooked = false;
        }

        /// <summary>
        /// The static RhinoDoc events hold references to this component, so unhooking on removal
        /// stops a removed component from receiving them.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            Unhook();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Events for objects this component did not read in its last solution are dropped.
        /// </summary>
        void Ping(Guid id)
        {
            if (!_watched.Contains(id)) return;   // chỉ GUID host mà component này đang đọc
            // Expiring through ScheduleSolution defers the re-solve by 5 ms instead of solving
            // inside the Rhino event. It calls ExpireSolution(false) because the scheduled
            // solution does the recompute.
            OnPingDocument()?.ScheduleSolution(5,
                _ => ExpireSolution(false));
        }

        void OnReplace(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e) => Ping(e.ObjectId);
        /// <summary>
        /// The attribute-change event carries the object rather than an id, so the Guid is taken
        /// from e.RhinoObject.
        /// </summary>
        void OnModify(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e) => Ping(e.RhinoObject.Id);
        void OnDelete(object sender, Rhino.DocObjects.RhinoObjectEventArgs e) => Ping(e.ObjectId);

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2ReferenceComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100011");
    }

    // =================================================================
    //  Sm2DeconstructComponent (SM2Dec)
    // =================================================================
    public sealed class Sm2DeconstructComponent : Sm2Component
    {
        public Sm2DeconstructComponent()
            : base("Deconstruct", "SM2Dec", "Xem chi tiết tham số: cây feature (trạng thái, cha), thông báo regen, bề dày, số bend, JSON.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
            => p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Features", "Ft", "Cây feature.", GH_ParamAccess.list);
            p.AddTextParameter("Messages", "Ms", "Thông báo regen (SM-Exxx/SM-Wxxx).", GH_ParamAccess.list);
            p.AddNumberParameter("Thickness", "T", "Bề dày (đơn vị tài liệu).", GH_ParamAccess.item);
            p.AddIntegerParameter("Bends", "Bn", "Số chỗ uốn.", GH_ParamAccess.item);
            p.AddTextParameter("Cut list", "CL", "Thuộc tính cut-list (khoá JaldaTec.*).", GH_ParamAccess.list);
            p.AddTextParameter("JSON", "J", "Dữ liệu chi tiết (JSON).", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            // The regen result here is not checked with Sm2.Report. Features, messages and bend
            // count are output even when the regen reports errors.
            var res = Sm2.Regen(part);
            da.SetDataList(0, FeatureTree.Describe(part, res));
            da.SetDataList(1, res.Messages.Select(m => m.ToString()));
            da.SetData(2, Sm2.ToDocLen(part.Settings.Thickness));
            da.SetData(3, res.State.Bends.Count);
            // The Cut list output stays empty when the regen produced no cut list.
            if (res.CutList != null)
                da.SetDataList(4, res.CutList.ToLegacyKeys()
                    .Select(kv => kv.Key + " = " + kv.Value));
            // The JSON reflects the input part as given, not any state produced by the regen.
            da.SetData(5, SmJson.Serialize(part));
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2DeconstructComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100012");
    }

    // =================================================================
    //  Sm2RecognizeComponent (SM2Conv) — CAD → parametric
    // =================================================================
    public sealed class Sm2RecognizeComponent : Sm2Component
    {
        public Sm2RecognizeComponent()
            : base("Recognize", "SM2Conv",
                "Nhận dạng khối tấm (STEP/IGES/solid) thành chi tiết tham số: bề dày, bán kính, hướng uốn từ hình. "
                + "Fixed = điểm trên mặt cố định (trống = mặt lớn nhất).",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Brep", "B", "Khối tấm kín.", GH_ParamAccess.item);
            p.AddPointParameter("Fixed", "Fx", "Điểm trên mặt cố định (mặt tham chiếu).", GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddNumberParameter("Thickness", "T", "Bề dày ép buộc (đơn vị tài liệu); 0 = tự đo.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Auto rip", "Rip", "Khối kín: bỏ chỗ uốn khép vòng như Rip.", GH_ParamAccess.item, false);
            p.AddGenericParameter("Settings", "S", "Sheet Settings cho luật uốn (bề dày/bán kính lấy từ hình).", GH_ParamAccess.item);
            p[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập dựng lại từ dữ liệu nhận dạng.", GH_ParamAccess.item);
            p.AddTextParameter("Report", "R", "Số mặt, bend, t, r và thông báo.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            Brep brep = null;
            var fixedPt = Point3d.Unset;
            double thickOverride = 0.0;
            var rip = false;
            // The Fixed point stays Point3d.Unset when that optional input is empty, which gives a
            // fixed face index of -1 below.
            if (!da.GetData(0, ref brep) || brep == null) return;
            da.GetData(1, ref fixedPt);
            Sm2.GetLen(da, 2, ref thickOverride);
            da.GetData(3, ref rip);

            // The Brep is converted with the Sm2.ToMm factor and Sm2.Tol. The recognizer then
            // works on conv.Body, while face picking uses conv.Brep.
            var conv = JaldaTec.Parametric.Geometry.BrepToRBody.Convert(brep, Sm2.ToMm, Sm2.Tol);
            int fixedFace = fixedPt.IsValid ? JaldaTec.Parametric.Geometry.BrepToRBody.FaceAt(conv.Brep, fixedPt) : -1;
            // The tolerance is five times Sm2.TolMm, clamped to the range 0.001 to 0.25. TolMm
            // 0.01 gives 0.05, 0.1 gives 0.25 and 0.0001 gives 0.001. A NaN thickness asks the
            // recognizer to measure it.
            var rec = JaldaTec.SheetMetal.Recognition.Recognizer.Run(conv.Body, new JaldaTec.SheetMetal.Recognition.RecognizeOptions
            {
                FixedFace = fixedFace,
                Thickness = thickOverride > 0.0 ? thickOverride : double.NaN,
                Tolerance = Math.Max(0.001, Math.Min(Sm2.TolMm * 5.0, 0.25)),
                AutoRip = rip,
            });
            // The !(x > 0) test is also true for a negative override. In that case the recognizer
            // measured the thickness, and the result is snapped to the profile's stock.
            if (!(thickOverride > 0.0))
                JaldaTec.SheetMetal.Recognition.Recognizer.SnapToStock(rec, Sm2.Profile, "");

            // The report starts with the conversion notes. Each recognizer message is then
            // appended and also raised as a runtime message at the level Sm2.Level maps it to.
            var notes = new List<string>(conv.Notes);
            foreach (var m in rec.Messages)
            {
                notes.Add(m.ToString());
                AddRuntimeMessage(Sm2.Level(m.Level), m.Code + ": " + m.Text);
            }
            // On failure, only the Report output is filled, and Part and Brep stay empty.
            if (!rec.Ok || rec.Feature == null)
            {
                da.SetDataList(2, notes);
                return;
            }

            // Settings come from input 4, but their thickness and default inner radius are then
            // overwritten with the recognized values.
            var part = new SmPart { Name = "Converted", Settings = Sm2SettingsComponent.Read(da, 4) };
            part.Settings.Thickness = rec.Thickness;
            part.Settings.DefaultInnerRadius = rec.DefaultRadius;
            part.Features.Add(rec.Feature);
            var res = Sm2.Regen(part);
            // The Report result is not used to stop here, so the Part is output even when the
            // regen fails. Only the Brep depends on res.Ok.
            Sm2.Report(this, res, 8);
            // The summary line goes first in the report, before the conversion notes and
            // recognizer messages.
            notes.Insert(0, string.Format(CultureInfo.InvariantCulture,
                "{0} mặt, {1} bend, t = {2:0.###} mm, r = {3:0.###} mm",
                rec.Feature.Panels.Count, rec.Feature.Bends.Count, rec.Thickness, rec.DefaultRadius));

            da.SetData(0, new GH_Sm2Part(part));
            if (res.Ok) da.SetData(1, Sm2.Folded(this, res, part));
            da.SetDataList(2, notes);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2RecognizeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100013");
    }

}
