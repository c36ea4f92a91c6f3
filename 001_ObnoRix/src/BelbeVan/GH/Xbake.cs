/*
 * Bakes Grasshopper geometry into the active Rhino document only when a pass is triggered, either
 * by the component's button or by a false-to-true change on the Bake input. A triggered solve
 * reads and normalizes the inputs, checks the lineweight, linetype, item count and block names,
 * and converts each item into geometry the document can take. It then adds the objects, either as
 * plain objects or as one block per item, groups them, and only after that deletes the Delete
 * targets. If any step throws, the objects, group, definitions and layers this pass created are
 * removed, and any objects it deleted are undeleted. The ids of block instances from the last
 * successful block-mode bake are kept in a field and saved with the file, and each solve turns
 * them into the Blocks, IDs and Names outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    /// <summary>
    /// Bake geometry vào Rhino theo layer/màu/group/block. Bấm nút dưới component
    /// (hoặc bật input Bake từ false sang true) để bake một lượt; đối tượng trong
    /// Delete chỉ bị xóa khi bake thành công.
    /// </summary>
    public class Xbake : LicensedGHComponent
    {
        /// <summary>
        /// Registers the component as "xbake"/"xb" under the ObnoRix category, in the Outputs
        /// subcategory.
        /// </summary>
        public Xbake()
          : base("xbake", "xb",
            "Bake hình Grasshopper vào Rhino theo layer/màu/group/block, giữ cỡ chữ và kiểu kích thước; Delete xoá đối tượng cũ sau khi bản mới vào tài liệu, một Undo cho cả lượt.",
              "ObnoRix", "Outputs")
        { }

        // Giới hạn an toàn: đủ lớn cho bake massing, không để nhầm một dataset vô biên
        // giữ hàng triệu Brep/Mesh trong RAM. Nếu cần hơn, tách thành nhiều lượt Bake.
        private const int MaxGeometryCount = 100000;

        // Một lượt bake chỉ được tính một lần dù có nhiều solution pass.
        private ActionLatch _bakeLatch;

        // Block instance đã bake của lượt gần nhất, để output "Blocks" trỏ thẳng vào đó
        // (tham chiếu object sống trong Rhino) thay vì đẻ thêm definition trùng lặp.
        private List<Guid> _blockIds = new List<Guid>();

        // Cờ lượt bake chờ do nút bấm đưa vào; BeforeSolveInstance chuyển nó sang
        // lượt solution hiện tại.
        private bool _buttonPending;
        /// <summary>
        /// True for the whole solution that BeforeSolveInstance started after a button press, so
        /// every solve call in that solution treats the pass as a requested bake.
        /// </summary>
        private bool _buttonSolution;

        /// <summary>
        /// Replaces the default attributes with ones that draw the Bake button and call RequestBake
        /// when it is pressed.
        /// </summary>
        public override void CreateAttributes() =>
            m_attributes = new BakeButtonAttributes(this, "Bake", RequestBake);

        internal void RequestBake()
        {
            // The flag is only recorded here; BeforeSolveInstance hands it to the next solution.
            _buttonPending = true;
            // Expiring with recompute true schedules the new solution in which the pending request
            // is consumed.
            ExpireSolution(true);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Copying and then clearing the flag means a single press affects exactly one
            // solution, and later solutions see false again.
            _buttonSolution = _buttonPending;
            _buttonPending = false;
        }

        /// <summary>
        /// Document nhận object. Mặc định lấy Rhino.RhinoDoc.ActiveDoc.
        /// </summary>
        protected virtual RhinoDoc ActiveDocument => RhinoDoc.ActiveDoc;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Input indices are fixed by this order: 0 geometry, 1 Delete, 2 Group, 3 Layer Name,
            // 4 Layer Color, 5 Bake, 6 Block Mode, 7 Block Name, 8 Basepoint, 9 Replace Block, 10
            // Group Name, 11 Object Name, 12 Linetype, 13 Lineweight, 14 Anno Layer, 15 Anno
            // Color. SolveBake reads them by these numbers.
            p.AddGeometryParameter("Geo Bake", "G", "Geometry cần bake (list/tree)", GH_ParamAccess.tree);
            p.AddGenericParameter("Delete", "Del", "Geometry hoặc Guid cần xóa", GH_ParamAccess.list);
            p.AddBooleanParameter("Group", "grp", "Tạo Group", GH_ParamAccess.item, false);
            p.AddTextParameter("Layer Name", "l", "Tên Layer", GH_ParamAccess.item, "XBake");
            p.AddColourParameter("Layer Color", "c", "Màu Layer", GH_ParamAccess.item, Color.Purple);
            p.AddBooleanParameter("Bake", "b",
                "Không cần nối: bấm nút Bake dưới component. Giữ lại cho file cũ / Boolean Toggle đang nối — false→true bake một lượt.",
                GH_ParamAccess.item, false);
            p.AddBooleanParameter("Block Mode", "blk", "Bake thành block instance", GH_ParamAccess.item, false);
            p.AddTextParameter("Block Name", "bn", "Tiền tố tên block: mỗi item thành <tên>_001, _002... (auto BLOCK_xxx nếu trống)", GH_ParamAccess.item, "");
            p.AddPointParameter("Basepoint", "bp", "Basepoint (auto = centroid)", GH_ParamAccess.item);
            p.AddBooleanParameter("Replace Block", "rpl", "Thay block definition nếu trùng tên", GH_ParamAccess.item, false);
            p.AddTextParameter("Group Name", "gn", "Tên group (default: RalvelioBake)", GH_ParamAccess.item, "RalvelioBake");
            p.AddTextParameter("Object Name", "on", "Tên đối tượng", GH_ParamAccess.item, "");
            p.AddTextParameter("Linetype", "lt", "Tên kiểu nét", GH_ParamAccess.item, "");
            p.AddIntegerParameter("Lineweight", "lw", "Lineweight (mm*100), -1=default", GH_ParamAccess.item, -1);
            p.AddTextParameter("Anno Layer", "al", "Layer riêng cho chữ và kích thước (Text, Dimension, Leader). Trống = <Layer Name>_DIM.", GH_ParamAccess.item, "");
            p.AddColourParameter("Anno Color", "ac", "Màu layer chữ/kích thước. Trống = dùng Layer Color.", GH_ParamAccess.item);

            // Starting at 1 leaves the geometry input as the only required one; every other input
            // can stay unconnected and falls back to its default.
            for (int i = 1; i < p.ParamCount; i++)
            {
                p[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices are 0 Info, 1 Blocks, 2 Block IDs and 3 Block Names; SolveBake writes
            // only index 0, and EmitBlocks writes 1 to 3.
            p.AddTextParameter("Info", "i", "Thông tin log", GH_ParamAccess.tree);
            p.AddGeometryParameter(
                "Blocks", "B",
                "Block instance của lượt bake Block Mode gần nhất, tham chiếu thẳng tới đối tượng trong Rhino. Nối được vào Transform, Deconstruct Block, hoặc input Delete của Xbake để bake đè.",
                GH_ParamAccess.list);
            p.AddParameter(
                new Param_Guid(),
                "Block IDs", "ID",
                "GUID của các block instance đó trong tài liệu.",
                GH_ParamAccess.list);
            p.AddTextParameter(
                "Block Names", "BN",
                "Tên block definition tương ứng.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// EmitBlocks runs even when SolveBake returns early or fails, so the block outputs keep
        /// showing instances from the last successful block-mode bake while they still exist in the
        /// document.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            SolveBake(da);
            // Blocks/IDs/Names dẫn xuất từ _blockIds vừa renvabex ở SolveBake.
            EmitBlocks(da);
        }

        private void SolveBake(IGH_DataAccess da)
        {
            // Info is a tree: path 0 holds status and error lines, path 1 deletions, path 2 group
            // and block names, and path 3 the new object ids.
            var info = new GH_Structure<GH_String>();
            // Dòng đầu renvabex số phiên bản đang chạy.
            Append(info, 0, $"ObnoRix {typeof(Xbake).Assembly.GetName().Version}");

            // With no geometry tree the method returns before setting the Info output, so nothing
            // else is read or changed.
            if (!da.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> data))
            {
                return;
            }

            var delete = new List<object>();
            da.GetDataList(1, delete);
            bool group = false;
            da.GetData(2, ref group);
            string layerName = "XBake";
            da.GetData(3, ref layerName);
            Color layerColor = Color.Purple;
            da.GetData(4, ref layerColor);
            bool bakePulse = false;
            da.GetData(5, ref bakePulse);
            bool blockMode = false;
            da.GetData(6, ref blockMode);
            string blockName = string.Empty;
            da.GetData(7, ref blockName);
            var blockBasepoint = Point3d.Unset;
            da.GetData(8, ref blockBasepoint);
            bool replaceBlock = false;
            da.GetData(9, ref replaceBlock);
            string groupName = "RalvelioBake";
            da.GetData(10, ref groupName);
            string objectName = string.Empty;
            da.GetData(11, ref objectName);
            string linetype = string.Empty;
            da.GetData(12, ref linetype);
            int lineweight = -1;             // mm*100, -1 = mặc định
            da.GetData(13, ref lineweight);
            string requestedAnnoLayer = string.Empty;
            da.GetData(14, ref requestedAnnoLayer);
            Color requestedLayerColor = Color.Empty;
            // GetData returns false when the optional colour is unconnected; resetting to
            // Color.Empty marks "no colour given", which later falls back to Layer Color.
            if (!da.GetData(15, ref requestedLayerColor))
            {
                requestedLayerColor = Color.Empty;
            }

            // Chỉ bake khi latch báo một lượt mới (pulse false→true) hoặc nút vừa được bấm.
            if (!(_bakeLatch ??= CreateLatch()).Fire(da.Iteration, bakePulse) && !_buttonSolution)
            {
                // The message depends on whether the Bake input is still held true, which tells
                // whether an earlier pulse was already consumed.
                string idleMessage = bakePulse
                    ? "Bake đã được xử lý. Bấm nút Bake (hoặc tắt rồi bật input Bake) để bake lại."
                    : "Chưa bake — bấm nút Bake dưới component.";
                Append(info, 0, idleMessage);
                // The idle path sets Info and returns before the document is looked up, so an
                // untriggered solve never touches Rhino.
                da.SetDataTree(0, info);
                return;
            }

            RhinoDoc doc = ActiveDocument;
            if (doc == null)
            {
                Fail(info, da, "Không tìm thấy Rhino document đang hoạt động.");
                return;
            }

            // Blank names fall back to their defaults and others are trimmed, so " Walls " and
            // "Walls" resolve to the same layer. Text inputs that arrive as null become empty
            // strings.
            layerName = string.IsNullOrWhiteSpace(layerName) ? "XBake" : layerName.Trim();
            // A blank optional text parameter arrives as empty text. Fall back to the
            // "<main layer>_DIM" derivation after trimming.
            requestedAnnoLayer = ResolveAnnotationLayerName(layerName, requestedAnnoLayer);
            // An unset or transparent colour input means "no custom colour".
            if (requestedLayerColor.IsEmpty) requestedLayerColor = layerColor;
            groupName = string.IsNullOrWhiteSpace(groupName) ? "RalvelioBake" : groupName.Trim();
            blockName = blockName?.Trim() ?? string.Empty;
            objectName = objectName?.Trim() ?? string.Empty;
            linetype = linetype?.Trim() ?? string.Empty;

            // Validate trước khi xóa: tham số sai không được phép xóa đối tượng người dùng.
            // lineweight: -1 = mặc định, hoặc 0..MaxGeometryCount (mm*100)
            if (lineweight < -1 || lineweight > MaxGeometryCount)
            {
                Fail(info, da, "Lineweight phải từ -1 đến 100000 (mm*100).");
                return;
            }

            int linetypeIndex = -1;
            if (!string.IsNullOrWhiteSpace(linetype))
            {
                // Find returns a negative index for an unknown name, and an unknown linetype fails
                // the pass before anything is baked.
                linetypeIndex = doc.Linetypes.Find(linetype);
                if (linetypeIndex < 0)
                {
                    Fail(info, da, $"Không tìm thấy linetype '{linetype}'.");
                    return;
                }
            }

            // AllData(true) skips null items. A count of 0, or more than 100000, fails before any
            // conversion work is done.
            var geometryItems = data.AllData(true)
                .OfType<IGH_GeometricGoo>()
                .ToList();
            if (geometryItems.Count == 0 || geometryItems.Count > MaxGeometryCount)
            {
                Fail(info, da, geometryItems.Count == 0
                    ? "Không có geometry hợp lệ để Bake."
                    : $"Số geometry vượt giới hạn an toàn {MaxGeometryCount:N0}.");
                return;
            }
            var geometries = new List<GeometryBase>(geometryItems.Count);
            int unsupportedGeometries = 0;
            // Items that cannot be converted are counted and skipped rather than failing the pass;
            // only a pass where every item fails is rejected.
            foreach (IGH_GeometricGoo item in geometryItems)
            {
                GeometryBase geometry = PrepareForBake(item, doc);
                if (geometry == null)
                {
                    unsupportedGeometries++;
                    continue;
                }
                geometries.Add(geometry);
            }
            if (geometries.Count == 0)
            {
                Fail(info, da, "Không chuyển đổi được geometry nào để Bake.");
                return;
            }

            // Kiểm tra tên trước khi bake: va chạm tên block phải fail sạch, trước khi
            // có thay đổi nào trong document.
            if (blockMode && blockName.Length > 0 && !replaceBlock)
            {
                for (int i = 0; i < geometries.Count; i++)
                {
                    string candidateName = $"{blockName}_{i + 1:000}";
                    if (doc.InstanceDefinitions.Find(candidateName) != null)
                    {
                        Fail(info, da, $"Block '{candidateName}' đã tồn tại. Bật Replace Block hoặc chọn tên khác để tránh dùng nhầm definition cũ.");
                        return;
                    }
                }
            }

            var deleteIds = new List<Guid>();
            int invalidDeleteCount = 0;
            // Each Delete target must resolve to a non-empty Guid of an object that exists now.
            // Targets that fail are counted as invalid, and duplicate ids are kept only once, so
            // each object is deleted at most once.
            foreach (object deleteTarget in delete)
            {
                if (!TryGetGuid(deleteTarget, out Guid id) || doc.Objects.FindId(id) == null)
                {
                    invalidDeleteCount++;
                    continue;
                }
                if (!deleteIds.Contains(id)) deleteIds.Add(id);
            }

            // These locals record what the pass has created or deleted, so the rollback after the
            // try block can undo exactly that and nothing older.
            var newObjectIds = new List<Guid>();
            var blockNames = new List<string>();
            bool committed = false;
            int createdLayerIndex = -1;
            int createdAnnoLayerIndex = -1;
            int annotationCount = 0;
            int createdGroupIndex = -1;
            var createdDefinitionIndexes = new List<int>();
            var deletedObjects = new List<RhinoObject>();
            string bakeError = string.Empty;
            try
            {
                // Layer chính chỉ được tạo khi có geometry thường, hoặc khi chữ/kích thước
                // dùng chung layer chính.
                bool hasAnnotation = geometries.Exists(g => g is AnnotationBase);
                bool hasPrimitive = geometries.Exists(g => !(g is AnnotationBase));
                bool annoIsMain = string.Equals(requestedAnnoLayer, layerName, StringComparison.OrdinalIgnoreCase);
                Layer layer = null;
                if (hasPrimitive || (hasAnnotation && annoIsMain))
                {
                    layer = GetOrCreateLayer(doc, layerName, layerColor, out bool createdLayer);
                    if (createdLayer) createdLayerIndex = layer.Index;
                }
                // These attributes are shared by all non-annotation items; in block mode each item
                // gets its own copy.
                var attributes = new ObjectAttributes
                {
                    LayerIndex = layer?.Index ?? doc.Layers.CurrentLayerIndex,
                    Name = objectName
                };
                if (linetypeIndex >= 0)
                {
                    attributes.LinetypeIndex = linetypeIndex;
                    attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                }
                if (lineweight >= 0)
                {
                    attributes.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                    // PlotWeight is in millimetres, so an input of 35 becomes 0.35 mm. The source
                    // is set to object, so the value overrides the layer's weight.
                    attributes.PlotWeight = lineweight / 100.0; // mm
                }

                // With no annotations this is the same object as attributes and is never used.
                // Otherwise it is a duplicate, so changing its layer does not move ordinary
                // geometry.
                var annoAttributes = attributes;
                if (hasAnnotation)
                {
                    Layer annoLayer;
                    if (annoIsMain && layer != null) annoLayer = layer;
                    else
                    {
                        annoLayer = GetOrCreateLayer(doc, requestedAnnoLayer, requestedLayerColor, out bool createdAnnoLayer);
                        if (createdAnnoLayer) createdAnnoLayerIndex = annoLayer.Index;
                    }
                    annoAttributes = attributes.Duplicate();
                    annoAttributes.LayerIndex = annoLayer.Index;
                }

                // Block mode makes one definition and one instance per geometry item rather than a
                // single block for the whole set.
                if (blockMode)
                {
                    for (int i = 0; i < geometries.Count; i++)
                    {
                        // With an empty name, GetUniqueBlockName supplies a name built from the
                        // "BLOCK_" prefix and the number 3.
                        string defName = blockName.Length > 0
                            ? $"{blockName}_{i + 1:000}"
                            : BlockUtils.GetUniqueBlockName(doc, "BLOCK_", 3);
                        // Only definitions that did not exist before the pass are recorded for
                        // rollback, so a failed bake never deletes a definition that was already
                        // in the document.
                        bool existedBefore = doc.InstanceDefinitions.Find(defName) != null;
                        var geometrySet = new List<GeometryBase> { geometries[i] };
                        var attributeSet = new List<ObjectAttributes>
                        {
                            (geometries[i] is AnnotationBase ? annoAttributes : attributes).Duplicate()
                        };
                        if (geometries[i] is AnnotationBase) annotationCount++;
                        // A valid Basepoint input is used for every item; otherwise each item gets
                        // the point BlockUtils.GetCentroid returns for its own single-item set.
                        Point3d basePoint = blockBasepoint.IsValid
                            ? blockBasepoint
                            : BlockUtils.GetCentroid(geometrySet);
                        string usedBlockName = defName;
                        // The name is passed by ref, and the name it holds afterwards is the one
                        // recorded and reported.
                        var ids = BlockUtils.CreateAndInsertBlockFromGeometries(
                            doc, geometrySet, attributeSet, basePoint, ref usedBlockName, replaceBlock
                        );
                        // An empty id list throws, which sends the pass into rollback along with
                        // every block already made for earlier items.
                        if (ids.Count == 0)
                        {
                            throw new InvalidOperationException($"Rhino từ chối tạo block instance cho item {i + 1}.");
                        }
                        newObjectIds.AddRange(ids);
                        blockNames.Add(usedBlockName);
                        if (!existedBefore && doc.InstanceDefinitions.Find(usedBlockName) is InstanceDefinition createdDefinition)
                        {
                            createdDefinitionIndexes.Add(createdDefinition.Index);
                        }
                    }
                }
                else
                {
                    foreach (GeometryBase geometry in geometries)
                    {
                        bool isAnno = geometry is AnnotationBase;
                        if (isAnno) annotationCount++;
                        // AddGeometry returns Guid.Empty when Rhino rejects an object or when an
                        // instance's definition is missing; throwing here triggers rollback of the
                        // objects already added.
                        Guid id = AddGeometry(doc, geometry, isAnno ? annoAttributes : attributes);
                        if (id == Guid.Empty)
                        {
                            throw new InvalidOperationException("Rhino từ chối thêm một geometry vào document.");
                        }
                        newObjectIds.Add(id);
                    }
                }
                if (newObjectIds.Count == 0)
                {
                    throw new InvalidOperationException("Bake không tạo được đối tượng nào.");
                }

                if (group)
                {
                    // An existing group with the same name, compared case-insensitively, is reused
                    // and extended. Only a group made in this pass is recorded, so rollback never
                    // removes an existing group.
                    int existingGroup = FindGroupIndex(doc, groupName);
                    int groupIndex = existingGroup >= 0 ? existingGroup : doc.Groups.Add(groupName);
                    if (groupIndex < 0 || !doc.Groups.AddToGroup(groupIndex, newObjectIds))
                    {
                        throw new InvalidOperationException("Không tạo/cập nhật được group.");
                    }
                    if (existingGroup < 0) createdGroupIndex = groupIndex;
                }

                // Deletion runs last, after every add and the grouping have succeeded, so old
                // objects are removed only once their replacements exist.
                foreach (Guid id in deleteIds)
                {
                    // The object is fetched before it is deleted so rollback can pass it to
                    // Undelete.
                    RhinoObject oldObject = doc.Objects.FindId(id);
                    if (!doc.Objects.Delete(id, true))
                    {
                        throw new InvalidOperationException($"Không xóa được đối tượng cũ {id}.");
                    }
                    deletedObjects.Add(oldObject);
                }
                // Reached only when no step threw; any exception skips this line and leaves
                // committed false.
                committed = true;
            }
            catch (Exception exception)
            {
                bakeError = exception.Message;
            }

            // Old objects are restored first. New objects and definitions are then removed before
            // the layers they sit on are deleted.
            if (!committed)
            {
                // Dọn object/chỉ mục đã tạo khi lượt bake thất bại giữa chừng.
                foreach (RhinoObject oldObject in deletedObjects)
                {
                    doc.Objects.Undelete(oldObject);
                }
                foreach (Guid id in newObjectIds)
                {
                    doc.Objects.Delete(id, true);
                }
                if (createdGroupIndex >= 0) doc.Groups.Delete(createdGroupIndex);
                foreach (int definitionIndex in createdDefinitionIndexes)
                {
                    doc.InstanceDefinitions.Delete(definitionIndex, true, true);
                }
                if (createdAnnoLayerIndex >= 0) doc.Layers.Delete(createdAnnoLayerIndex, true);
                if (createdLayerIndex >= 0) doc.Layers.Delete(createdLayerIndex, true);
                Fail(info, da, "Bake thất bại, đã dọn các đối tượng mới tạo: " + bakeError);
                return;
            }

            // A successful non-block bake clears the list, so the Blocks outputs become empty; a
            // failed pass returned earlier and keeps the previous list.
            _blockIds = blockMode ? new List<Guid>(newObjectIds) : new List<Guid>();
            Append(info, 0, $"Baked {newObjectIds.Count} đối tượng.");
            if (annotationCount > 0) Append(info, 0, $"{annotationCount} chữ/kích thước trên layer '{requestedAnnoLayer}'.");
            if (unsupportedGeometries > 0)
            {
                Append(info, 0, $"Bỏ qua {unsupportedGeometries} geometry không hỗ trợ/không hợp lệ.");
            }
            if (invalidDeleteCount > 0)
            {
                Append(info, 0, $"Bỏ qua {invalidDeleteCount} Delete target không hợp lệ/không tồn tại.");
            }
            if (deleteIds.Count > 0)
            {
                Append(info, 1, $"Đã xóa {deleteIds.Count} đối tượng cũ sau khi Bake thành công.");
            }
            if (group)
            {
                Append(info, 2, $"Grouped '{groupName}': {newObjectIds.Count} đối tượng.");
            }
            if (blockMode)
            {
                foreach (string usedBlockName in blockNames)
                {
                    Append(info, 2, $"Block instance: {usedBlockName}.");
                }
            }
            // Path 3 lists every new object id. In block mode these are the instance ids returned
            // by BlockUtils.
            foreach (Guid id in newObjectIds)
            {
                Append(info, 3, id.ToString());
            }
            da.SetDataTree(0, info);
        }

        /// <summary>
        /// Output "Blocks" dẫn xuất từ các block instance đã bake còn sống trong document,
        /// kèm GUID và tên block definition tương ứng.
        /// </summary>
        private void EmitBlocks(IGH_DataAccess da)
        {
            // The three lists are filled together, so index n in Blocks, IDs and Names always
            // refers to the same instance.
            var geometries = new List<GH_InstanceReference>();
            var ids = new List<Guid>();
            var names = new List<string>();
            RhinoDoc doc = ActiveDocument;
            if (doc != null)
            {
                foreach (Guid id in _blockIds)
                {
                    // Ids whose object is gone, is no longer a block instance, or is marked
                    // deleted are skipped, so the list may shrink after user edits without this
                    // field changing.
                    if (doc.Objects.FindId(id) is not InstanceObject instance
                        || instance.IsDeleted)
                    {
                        continue;
                    }
                    InstanceDefinition definition = instance.InstanceDefinition;
                    if (definition == null || definition.IsDeleted)
                    {
                        continue;
                    }
                    var reference = new GH_InstanceReference(id);
                    // The reference is output only when it loads from the document and is valid.
                    if (reference.LoadGeometry(doc) && reference.IsValid)
                    {
                        geometries.Add(reference);
                        ids.Add(id);
                        names.Add(definition.Name);
                    }
                }
            }
            da.SetDataList(1, geometries);
            da.SetDataList(2, ids);
            da.SetDataList(3, names);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Renvabex Guid của các block instance đã bake để output "Blocks" vẫn trỏ vào
            // chúng sau khi đóng/mở lại file.
            writer.SetInt32("XBakeBlockCount", _blockIds.Count);
            for (int i = 0; i < _blockIds.Count; i++)
            {
                writer.SetGuid("XBakeBlockId", i, _blockIds[i]);
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The list is cleared first, so a file without these keys loads with no block ids
            // rather than ids left over from before. Empty or unreadable ids are dropped.
            _blockIds = new List<Guid>();
            int count = 0;
            if (reader.TryGetInt32("XBakeBlockCount", ref count))
            {
                for (int i = 0; i < count; i++)
                {
                    var id = Guid.Empty;
                    if (reader.TryGetGuid("XBakeBlockId", i, ref id) && id != Guid.Empty)
                    {
                        _blockIds.Add(id);
                    }
                }
            }
            return base.Read(reader);
        }

        /// <summary>
        /// Errors go both to the component's runtime message and to Info path 0, and Info is set
        /// immediately because callers return right after.
        /// </summary>
        private void Fail(GH_Structure<GH_String> info, IGH_DataAccess data, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
            Append(info, 0, message);
            data.SetDataTree(0, info);
        }

        private static void Append(GH_Structure<GH_String> info, int pathIndex, string message)
        {
            info.Append(new GH_String(message), new GH_Path(pathIndex));
        }

        /// <summary>
        /// Accepts a Guid, a GH_Guid, a wrapped value (unwrapped recursively), referenced geometry,
        /// or parseable text. An empty Guid counts as failure; geometry without a reference id, and
        /// text such as "abc" that does not parse, fall to the default case and return false.
        /// </summary>
        private static bool TryGetGuid(object value, out Guid id)
        {
            id = Guid.Empty;
            switch (value)
            {
                case Guid guid:
                    return (id = guid) != Guid.Empty;
                case GH_Guid goo:
                    return (id = goo.Value) != Guid.Empty;
                case GH_ObjectWrapper wrapper:
                    return TryGetGuid(wrapper.Value, out id);
                case IGH_GeometricGoo geometric when geometric.ReferenceID != Guid.Empty:
                    return (id = geometric.ReferenceID) != Guid.Empty;
                case string text when Guid.TryParse(text, out Guid parsed):
                    return (id = parsed) != Guid.Empty;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Conversion happens first, then annotation preparation against the document. Instances
        /// whose definition is missing in this document are dropped. The final bakeability check
        /// covers whatever geometry AnnotationBake.Prepare returned.
        /// </summary>
        internal static GeometryBase PrepareForBake(IGH_GeometricGoo goo, RhinoDoc doc)
        {
            GeometryBase geometry = TryExtractGeometry(goo);
            if (geometry == null || !BlockUtils.IsBakeable(geometry)) return null;
            if (geometry is AnnotationBase annotation)
            {
                geometry = AnnotationBake.Prepare(annotation, doc);
            }
            if (geometry is InstanceReferenceGeometry instance && !BlockUtils.HasDefinition(doc, instance))
            {
                return null;
            }
            return BlockUtils.IsBakeable(geometry) ? geometry : null;
        }

        internal static GeometryBase TryExtractGeometry(IGH_GeometricGoo goo)
        {
            // Text/Dimension/Leader được lấy trước; geometry không hợp lệ bị bỏ qua.
            var annotation = AnnotationBake.FromGoo(goo);
            // An annotation that AnnotationBake.FromGoo recognizes is returned or rejected here,
            // and never reaches the other conversions below.
            if (annotation != null)
                return annotation.IsValid ? annotation : null;
            // Instance Reference giữ IdefId + Transform để Block Mode bake thành
            // block instance thật.
            if (goo is GH_InstanceReference instanceReference)
            {
                // A fresh InstanceReferenceGeometry is built from the parent definition id and
                // transform, so AddGeometry can place a real instance of the existing definition.
                InstanceReferenceGeometry instance = instanceReference.IsValid
                    ? instanceReference.Value
                    : null;
                return instance == null
                    ? null
                    : new InstanceReferenceGeometry(instance.ParentIdefId, instance.Xform);
            }
            // Each case copies or builds new geometry instead of using the goo's own object.
            // Surfaces and boxes become Breps, and lines, arcs and circles become curve objects.
            GeometryBase concrete = goo switch
            {
                GH_Brep { Value: not null } brep => brep.Value.DuplicateBrep(),
                GH_Surface { Value: not null } surface => surface.Value.DuplicateBrep(),
                GH_Curve { Value: not null } curve => curve.Value.DuplicateCurve(),
                GH_Extrusion { Value: not null } extrusion => extrusion.Value.Duplicate(),
                GH_Mesh { Value: not null } mesh => mesh.Value.DuplicateMesh(),
                GH_Point { Value.IsValid: true } point => new Rhino.Geometry.Point(point.Value),
                GH_Line { Value.IsValid: true } line => new LineCurve(line.Value),
                GH_Arc { Value.IsValid: true } arc => new ArcCurve(arc.Value),
                GH_Circle { Value.IsValid: true } circle => new ArcCurve(circle.Value),
                GH_Box { Value.IsValid: true } box => box.Value.ToBrep(),
                GH_TextDot { Value: not null } textDot => textDot.Value.Duplicate(),
                _ => null
            };
            // Goo types not listed fall back to a generic cast to GeometryBase, which is then
            // duplicated; the result is accepted only if it is valid.
            GeometryBase result = concrete
                ?? (goo.CastTo(out GeometryBase generic) && generic != null
                    ? generic.Duplicate()
                    : null);
            return result == null || !result.IsValid ? null : result;
        }

        /// <summary>
        /// For example, Layer Name "XBake" with a blank request gives "XBake_DIM", while " Notes "
        /// gives "Notes".
        /// </summary>
        internal static string ResolveAnnotationLayerName(string layerName, string requested)
        {
            // Tách Text/Dimension/Leader vào layer riêng để chúng có màu khác geometry.
            return string.IsNullOrWhiteSpace(requested) ? layerName + "_DIM" : requested.Trim();
        }

        private static Layer GetOrCreateLayer(RhinoDoc doc, string name, Color color, out bool created)
        {
            // An existing layer is reused as it is, and its colour is not changed to the requested
            // one.
            Layer existing = doc.Layers.FindName(name);
            if (existing != null)
            {
                created = false;
                return existing;
            }

            var layer = new Layer { Name = name, Color = color };
            int layerIndex = doc.Layers.Add(layer);
            // The returned entry is the one in the document's table at the new index, so callers
            // read its real Index for attributes and rollback. The created flag tells the caller
            // to delete the layer if the pass fails.
            if (layerIndex < 0 || doc.Layers[layerIndex] == null)
            {
                throw new InvalidOperationException($"Không tạo được layer '{name}'.");
            }
            created = true;
            return doc.Layers[layerIndex];
        }

        internal static Guid AddGeometry(
            RhinoDoc doc,
            GeometryBase geometry,
            ObjectAttributes attributes)
        {
            // Each geometry type is sent to its matching add call, and any other type goes to the
            // generic Add. An instance whose definition cannot be found returns Guid.Empty, which
            // the caller treats as a failure.
            return geometry switch
            {
                Brep brep => doc.Objects.AddBrep(brep, attributes),
                Curve curve => doc.Objects.AddCurve(curve, attributes),
                Extrusion extrusion => doc.Objects.AddExtrusion(extrusion, attributes),
                Rhino.Geometry.Point point => doc.Objects.AddPoint(point.Location, attributes),
                Mesh mesh => doc.Objects.AddMesh(mesh, attributes),
                LinearDimension dimension => doc.Objects.AddLinearDimension(dimension, attributes),
                TextEntity text => doc.Objects.AddText(text, attributes),
                TextDot textDot => doc.Objects.AddTextDot(textDot, attributes),
                InstanceReferenceGeometry instance => BlockUtils.HasDefinition(doc, instance)
                    ? doc.Objects.AddInstanceObject(
                        doc.InstanceDefinitions.FindId(instance.ParentIdefId).Index,
                        instance.Xform,
                        attributes)
                    : Guid.Empty,
                _ => doc.Objects.Add(geometry, attributes)
            };
        }

        /// <summary>
        /// A linear scan that returns the first name match, compared case-insensitively and
        /// tolerating null table entries, or -1 when nothing matches.
        /// </summary>
        private static int FindGroupIndex(RhinoDoc doc, string name)
        {
            for (int i = 0; i < doc.Groups.Count; i++)
            {
                if (String.Equals(doc.Groups[i]?.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Xbake");
        /// <summary>
        /// This Guid identifies the component in saved Grasshopper files, so it has to stay
        /// constant for existing files to keep loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7577BCCB-752B-4391-97E9-D25E82A94289");
    }
}
