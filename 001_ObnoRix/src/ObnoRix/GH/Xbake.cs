/*
 * Bakes Grasshopper geometry into the active Rhino document when asked. Objects go on a named
 * layer with an optional linetype, print width, group, object name and one block definition per
 * item, while text and dimensions go to their own annotation layer. A button click sets a pending
 * flag that BeforeSolveInstance turns into a flag for the whole solution. SolveBake then bakes at
 * most once per solution: it validates and converts everything before changing the document, works
 * inside one undo record, deletes old objects last and rolls back on failure. Ids from the last
 * block bake are saved with the file and re-emitted by EmitBlocks.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ObnoRix.GH
{
    /// <summary>
    /// Inputs are read by position in SolveBake and WarnMultiValueInputs, and outputs 0 to 3 are
    /// written by position. The order registered below and the indices used in those methods must
    /// change together.
    /// </summary>
    public class Xbake : LicensedGHComponent
    {
        // Giới hạn an toàn chống OOM: mỗi geometry buffer nhiều bản nháp trong RAM.
        private const int MaxGeometryCount = 100_000;

        // Bake-button: bake chạy một lần khi bấm nút Attributes; solution sau đó chỉ emit kết quả.
        private ObnoRix.Utils.ActionLatch _bakeLatch;
        /// <summary>
        /// Set by a button click and consumed in BeforeSolveInstance, so a click that arrives
        /// between solutions applies to the next solution only.
        /// </summary>
        private bool _buttonPending;
        /// <summary>
        /// Stays true for the whole solution that follows a click, which lets SolveBake proceed
        /// even when the latch does not fire.
        /// </summary>
        private bool _buttonSolution;
        /// <summary>
        /// Keeps the bake to once per solution when SolveInstance runs several iterations, for
        /// example when an item input carries several values.
        /// </summary>
        private bool _bakedThisSolution;

        public override void CreateAttributes()
        {
            // The attributes receive RequestBake as the click handler, which ties the drawn button
            // to the pending-flag logic below.
            m_attributes = new BakeButtonAttributes(this, "Bake", RequestBake);
        }

        // Gọi từ click nút: hẹn một lần bake cho lần solution kế tiếp.
        internal void RequestBake()
        {
            // The flag is set before expiring, because the recompute started by
            // ExpireSolution(true) runs BeforeSolveInstance, which reads it.
            _buttonPending = true;
            ExpireSolution(true);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // This runs once before all iterations. The click is copied for the whole solution and
            // then cleared, so the following solution does not bake again without another click.
            _buttonSolution = _buttonPending;
            _buttonPending = false;
            _bakedThisSolution = false;
        }

        /// <summary>
        /// Virtual so that a derived type can point both the bake and EmitBlocks at a document
        /// other than the active one.
        /// </summary>
        protected virtual RhinoDoc ActiveDocument
        {
            get { return RhinoDoc.ActiveDoc; }
        }

        // Block ids của lượt bake gần nhất. Lưu để restart tài liệu không phải bake lại; output Blocks chỉ tham chiếu chúng.
        private List<Guid> _blockIds = new List<Guid>();


        public Xbake()
          : base("xbake", "xb", "Bake hình Grasshopper vào Rhino theo layer/màu/group/block, giữ cỡ chữ và kiểu kích thước; Delete xoá đối tượng cũ sau khi bản mới vào tài liệu, một Undo cho cả lượt.", "ObnoRix", "Fabrication")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geo Bake", "G", "Geometry cần bake (list/tree)", GH_ParamAccess.tree);
            p.AddGenericParameter("Delete", "Del", "Geometry hoặc Guid cần xóa", GH_ParamAccess.list);
            p.AddBooleanParameter("Group", "grp", "Tạo Group", GH_ParamAccess.item, false);
            p.AddTextParameter("Layer Name", "l", "Tên Layer", GH_ParamAccess.item, "XBake");
            p.AddColourParameter("Layer Color", "c", "Màu Layer", GH_ParamAccess.item, Color.Purple);
            p.AddBooleanParameter("Bake", "b", "Không cần nối: bấm nút Bake dưới component. Giữ lại cho file cũ / Boolean Toggle đang nối — false→true bake một lượt.", GH_ParamAccess.item, false);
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
            // Index 0 (Geo Bake) stays required. Every other input may be left unconnected, and
            // then its registered default or the local default in SolveBake applies.
            for (var i = 1; i < p.ParamCount; i++) p[i].Optional = true;
        }

        /// <summary>
        /// Blocks, Block IDs and Block Names are parallel lists filled by EmitBlocks. Info is a
        /// tree whose branch numbers group messages by kind.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Info", "i", "Thông tin log", GH_ParamAccess.tree);
            p.AddGeometryParameter("Blocks", "B", "Block instance của lượt bake Block Mode gần nhất, tham chiếu thẳng tới đối tượng trong Rhino. Nối được vào Transform, Deconstruct Block, hoặc input Delete của Xbake để bake đè.", GH_ParamAccess.list);
            p.AddParameter(new Param_Guid(), "Block IDs", "ID", "GUID của các block instance đó trong tài liệu.", GH_ParamAccess.list);
            p.AddTextParameter("Block Names", "BN", "Tên block definition tương ứng.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // The bake runs first so that EmitBlocks sees ids from a bake made in this same call.
            // EmitBlocks runs even when the bake is skipped or fails.
            SolveBake(da);
            EmitBlocks(da);
        }

        private void SolveBake(IGH_DataAccess da)
        {
            var info = new GH_Structure<GH_String>();
            // Branch 0 starts with the assembly version, so every Info tree shows which build
            // produced it.
            Append(info, 0, $"ObnoRix {typeof(Xbake).Assembly.GetName().Version}");
            // Also cleared on iteration 0, so only later iterations of the same solution can find
            // it set.
            if (da.Iteration == 0) _bakedThisSolution = false;

            GH_Structure<IGH_GeometricGoo> geomTree;
            // Without a Geo Bake tree the method returns without writing any output, not even
            // Info.
            if (!da.GetDataTree(0, out geomTree)) return;

            var deleteValues = new List<object>();
            da.GetDataList(1, deleteValues);

            bool doGroup = false;
            da.GetData(2, ref doGroup);

            string layerName = "XBake";
            da.GetData(3, ref layerName);

            Color layerColor = Color.Purple;
            da.GetData(4, ref layerColor);

            bool bake = false;
            da.GetData(5, ref bake);
            // The latch is created on first use and kept for the component's lifetime. The bake
            // continues if the latch fires for this iteration and Bake value, or if a button click
            // started the solution. Otherwise only a status line is written.
            if (!(_bakeLatch ??= CreateLatch()).Fire(da.Iteration, bake) && !_buttonSolution)
            {
                var skipped = bake ? "Bake đã được xử lý. Bấm nút Bake (hoặc tắt rồi bật input Bake) để bake lại." : "Chưa bake — bấm nút Bake dưới component.";
                Append(info, 0, skipped);
                da.SetDataTree(0, info);
                return;
            }
            // Geo Bake is read as a whole tree, so the first iteration already bakes everything.
            // Later iterations of the same solution, caused by inputs with several values, stop
            // here.
            if (_bakedThisSolution)
            {
                Append(info, 0, "Đã bake ở lượt đầu của solution (Geo Bake là cả cây) — lượt này không bake lại.");
                da.SetDataTree(0, info);
                return;
            }
            // Set before the validation below, so a failed attempt also uses up this solution's
            // single bake.
            _bakedThisSolution = true;

            bool blockMode = false;
            da.GetData(6, ref blockMode);

            string blockName = string.Empty;
            da.GetData(7, ref blockName);

            Point3d basepoint = Point3d.Unset;
            da.GetData(8, ref basepoint);

            bool replaceBlock = false;
            da.GetData(9, ref replaceBlock);

            string groupName = "RalvelioBake";
            da.GetData(10, ref groupName);

            string objectName = string.Empty;
            da.GetData(11, ref objectName);

            string linetype = string.Empty;
            da.GetData(12, ref linetype);

            int lineweight = -1;
            da.GetData(13, ref lineweight);

            string annoLayer = string.Empty;
            da.GetData(14, ref annoLayer);
            Color annoColor = Color.Empty;
            // An unconnected Anno Color leaves Color.Empty, which is replaced by Layer Color once
            // the inputs are normalised.
            if (!da.GetData(15, ref annoColor))
                annoColor = Color.Empty;

            WarnMultiValueInputs();

            // With list access each iteration sees only one Delete branch. When the input has
            // several branches, all of them are used, flattened with nulls skipped, because the
            // bake happens only once.
            var source = Params.Input[1].VolatileData;
            if (source.PathCount > 1) deleteValues = source.AllData(true).Cast<object>().ToList();

            var doc = ActiveDocument;
            if (doc is null) { Fail(info, da, "Không tìm thấy Rhino document đang hoạt động."); return; }

            // Blank names fall back to their defaults. A blank Anno Layer becomes the model layer
            // name plus _DIM, so XBake gives XBake_DIM.
            layerName = string.IsNullOrWhiteSpace(layerName) ? "XBake" : layerName.Trim();
            annoLayer = ResolveAnnotationLayerName(layerName, annoLayer);
            if (annoColor.IsEmpty) annoColor = layerColor;
            groupName = string.IsNullOrWhiteSpace(groupName) ? "RalvelioBake" : groupName.Trim();
            objectName = objectName?.Trim() ?? string.Empty;
            linetype = linetype?.Trim() ?? string.Empty;
            blockName = blockName?.Trim() ?? string.Empty;
            // The accepted range is -1 to 100000, with the upper bound reusing MaxGeometryCount.
            // -1 leaves the print width unset on the object, and a value such as 35 later becomes
            // PlotWeight 0.35.
            if (lineweight < -1 || lineweight > MaxGeometryCount)
            { Fail(info, da, "Lineweight phải từ -1 đến 100000 (mm*100)."); return; }

            int linetypeIndex = -1;
            if (!string.IsNullOrWhiteSpace(linetype))
            {
                // A named linetype must already exist in the document. The lookup happens before
                // any change, so a missing name fails with nothing to undo.
                linetypeIndex = doc.Linetypes.Find(linetype);
                if (linetypeIndex < 0) { Fail(info, da, $"Không tìm thấy linetype '{linetype}'."); return; }
            }

            // The tree is flattened with nulls skipped, and the count limit is checked before any
            // geometry is copied.
            var geometries = geomTree.AllData(true).OfType<IGH_GeometricGoo>().ToList();
            if (geometries.Count == 0 || geometries.Count > MaxGeometryCount)
            {
                Fail(info, da, geometries.Count == 0 ? "Không có geometry hợp lệ để Bake." : $"Số geometry vượt giới hạn an toàn {MaxGeometryCount:N0}.");
                return;
            }

            var preparedGeometry = new List<GeometryBase>(geometries.Count);
            int skippedGeometry = 0;
            foreach (var goo in geometries)
            {
                // Items that cannot be converted are counted and reported instead of failing the
                // bake. The bake fails only when none of them convert.
                var bakeGeometry = PrepareForBake(goo, doc);
                if (bakeGeometry is null) skippedGeometry++;
                else preparedGeometry.Add(bakeGeometry);
            }
            if (preparedGeometry.Count == 0) { Fail(info, da, "Không chuyển đổi được geometry nào để Bake."); return; }
            // Kiểm tra tên trước khi tạo layer hay object để lỗi preflight không để lại thay đổi nào.
            if (blockMode && blockName.Length > 0 && !replaceBlock)
            {
                for (int i = 0; i < preparedGeometry.Count; i++)
                {
                    // With the prefix Door and three items, this checks Door_001, Door_002 and
                    // Door_003, the same format the block loop below uses.
                    string candidate = $"{blockName}_{i + 1:000}";
                    if (doc.InstanceDefinitions.Find(candidate) is not null)
                    { Fail(info, da, $"Block '{candidate}' đã tồn tại. Bật Replace Block hoặc chọn tên khác để tránh dùng nhầm definition cũ."); return; }
                }
            }

            // Only values that resolve to the Guid of an object present now are kept, each Guid
            // once. Everything else is counted as missed and reported after the bake.
            var deleteIds = new List<Guid>();
            int missed = 0;
            foreach (var value in deleteValues)
            {
                if (!TryGetGuid(value, out var id) || doc.Objects.FindId(id) is null) { missed++; continue; }
                if (!deleteIds.Contains(id)) deleteIds.Add(id);
            }

            // Một undo record gom layer/block def/object/group/delete của cả lượt bake.
            uint undoRecord = doc.UndoRecordingIsActive ? 0u : doc.BeginUndoRecord("ObnoRix Xbake");
            try
            {
                // These lists and indices record each change this pass makes, so that the rollback
                // reverses exactly those changes.
                var created = new List<Guid>();
                var deletedObjects = new List<RhinoObject>();
                var blockNames = new List<string>();
                bool succeeded = false;
                int dimensionCount = 0;
                int createdLayerIndex = -1;
                int createdAnnotationLayerIndex = -1;
                int createdGroupIndex = -1;
                var createdDefinitionIndices = new List<int>();
                string failure = string.Empty;
                try
                {
                    var hasAnnotation = preparedGeometry.Any(g => g is AnnotationBase);
                    var hasModelObject = preparedGeometry.Any(g => g is not AnnotationBase);
                    // Compared without regard to case, so Anno Layer XBAKE with Layer Name XBake
                    // puts annotations on the model layer instead of creating a second layer.
                    bool annotationUsesModelLayer = string.Equals(annoLayer, layerName, StringComparison.OrdinalIgnoreCase);
                    Layer layer = null;
                    // The model layer is fetched or created only when something will use it. A run
                    // that has only annotations on a separate layer creates no model layer, and
                    // the base attributes fall back to the current layer.
                    if (hasModelObject || (hasAnnotation && annotationUsesModelLayer))
                    {
                        layer = GetOrCreateLayer(doc, layerName, layerColor, out bool changed);
                        if (changed) createdLayerIndex = layer.Index;
                    }

                    var baseAttr = new ObjectAttributes
                    {
                        LayerIndex = layer is not null ? layer.Index : doc.Layers.CurrentLayerIndex,
                        Name = objectName
                    };
                    if (linetypeIndex >= 0) { baseAttr.LinetypeIndex = linetypeIndex; baseAttr.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject; }
                    // Lineweight is in hundredths of a millimetre and is divided by 100 for
                    // PlotWeight, so 35 gives 0.35.
                    if (lineweight >= 0) { baseAttr.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject; baseAttr.PlotWeight = lineweight / 100d; }
                    // This starts as the same object as baseAttr. It is replaced by a duplicate
                    // before its layer changes, so baseAttr keeps the model layer.
                    var annoAttr = baseAttr;

                    if (hasAnnotation)
                    {
                        if (annotationUsesModelLayer && layer != null)
                        {
                            annoAttr = baseAttr.Duplicate();
                            annoAttr.LayerIndex = layer.Index;
                        }
                        else
                        {
                            var annoLayerObject = GetOrCreateLayer(doc, annoLayer, annoColor, out bool annoChanged);
                            if (annoChanged) createdAnnotationLayerIndex = annoLayerObject.Index;
                            annoAttr = baseAttr.Duplicate();
                            annoAttr.LayerIndex = annoLayerObject.Index;
                        }
                    }

                    if (blockMode)
                    {
                        // When there is no prefix, unique names for every item are requested from
                        // BlockUtils in one call with the BLOCK_ prefix, before any definition is
                        // added.
                        var auto = string.IsNullOrEmpty(blockName) ? BlockUtils.GetUniqueBlockNames(doc, "BLOCK_", 3, preparedGeometry.Count) : null;
                        for (int i = 0; i < preparedGeometry.Count; i++)
                        {
                            string requestedName = auto is not null ? auto[i] : $"{blockName}_{i + 1:000}";
                            // Checked before creation, so a definition that already existed under
                            // this name is never deleted by the rollback.
                            bool existedBeforeBake = doc.InstanceDefinitions.Find(requestedName) is not null;
                            var singleGeometry = new List<GeometryBase> { preparedGeometry[i] };
                            // Each item gets its own definition holding only that geometry, with
                            // duplicated attributes. Annotations take the annotation-layer
                            // attributes.
                            var singleAttributes = new List<ObjectAttributes> { (preparedGeometry[i] is AnnotationBase ? annoAttr : baseAttr).Duplicate() };
                            if (preparedGeometry[i] is AnnotationBase) dimensionCount++;
                            // An unconnected Basepoint stays Unset, which is not valid, so each
                            // block is then inserted at the centroid of its own geometry.
                            Point3d insert = basepoint.IsValid ? basepoint : BlockUtils.GetCentroid(singleGeometry);
                            string assignedName = requestedName;
                            // The name is passed by reference and may be changed by the helper.
                            // The name that comes back is the one recorded, reported and used for
                            // the lookup below.
                            var newInstanceIds = BlockUtils.CreateAndInsertBlockFromGeometries(doc, singleGeometry, singleAttributes, insert, ref assignedName, replaceBlock, singleAttributes[0]);
                            if (newInstanceIds.Count == 0) throw new InvalidOperationException($"Rhino từ chối tạo block instance cho item {i + 1}.");
                            created.AddRange(newInstanceIds);
                            blockNames.Add(assignedName);
                            // Definition indices are recorded only for names that were new, and
                            // they are looked up by the name actually assigned.
                            if (!existedBeforeBake && doc.InstanceDefinitions.Find(assignedName) is { } definition)
                                createdDefinitionIndices.Add(definition.Index);
                        }
                    }
                    else
                    {
                        foreach (var geo in preparedGeometry)
                        {
                            bool isAnnotation = geo is AnnotationBase;
                            if (isAnnotation) dimensionCount++;
                            var id = AddGeometry(doc, geo, isAnnotation ? annoAttr : baseAttr);
                            // Guid.Empty from AddGeometry, which includes an instance reference
                            // whose definition is missing, aborts the whole pass through the
                            // rollback.
                            if (id == Guid.Empty) throw new InvalidOperationException("Rhino từ chối thêm một geometry vào document.");
                            created.Add(id);
                        }
                    }
                    if (created.Count == 0) throw new InvalidOperationException("Bake không tạo được đối tượng nào.");

                    if (doGroup)
                    {
                        // An existing group with the same name, compared without regard to case,
                        // is reused and extended. Only a group added here is removed on rollback.
                        int idx = FindGroupIndex(doc, groupName);
                        int groupIndex = idx >= 0 ? idx : doc.Groups.Add(groupName);
                        if (groupIndex < 0 || !doc.Groups.AddToGroup(groupIndex, created))
                            throw new InvalidOperationException("Không tạo/cập nhật được group.");
                        if (idx < 0) createdGroupIndex = groupIndex;
                    }

                    // Old objects are deleted only after every new object and the group exist. A
                    // failure at any earlier step therefore keeps the old objects in the document,
                    // and the rollback only restores old objects deleted in this loop.
                    foreach (var id in deleteIds)
                    {
                        // The object is fetched before deletion so that Undelete can restore it if
                        // a later delete fails.
                        var oldObject = doc.Objects.FindId(id);
                        if (!doc.Objects.Delete(id, true))
                            throw new InvalidOperationException($"Không xóa được đối tượng cũ {id}.");
                        deletedObjects.Add(oldObject);
                    }
                    succeeded = true;
                }
                catch (Exception ex)
                {
                    // The message is kept for the Info error, and the exception is not rethrown.
                    failure = ex.Message;
                }

                if (!succeeded)
                {
                    // Cleanup runs in reverse order: new objects are deleted, deleted old objects
                    // are restored, then the new group, new definitions with their references and
                    // new layers are removed. The annotation layer goes before the model layer,
                    // after the objects that used them are gone.
                    foreach (var id in created) doc.Objects.Delete(id, true);
                    foreach (var oldObject in deletedObjects) doc.Objects.Undelete(oldObject);
                    if (createdGroupIndex >= 0) doc.Groups.Delete(createdGroupIndex);
                    foreach (var index in createdDefinitionIndices) doc.InstanceDefinitions.Delete(index, true, true);
                    if (createdAnnotationLayerIndex >= 0) doc.Layers.Delete(createdAnnotationLayerIndex, true);
                    if (createdLayerIndex >= 0) doc.Layers.Delete(createdLayerIndex, true);
                    Fail(info, da, "Bake thất bại, đã dọn các đối tượng mới tạo: " + failure);
                    return;
                }

                // A successful block-mode bake replaces the stored ids and a successful normal
                // bake clears them. A failed bake returns earlier and keeps the previous ids.
                _blockIds = blockMode ? new List<Guid>(created) : new List<Guid>();
                // Info branch 0 holds status lines, branch 1 deletions, branch 2 group and block
                // names, and branch 3 the id of each created object.
                Append(info, 0, $"Baked {created.Count} đối tượng.");
                if (dimensionCount > 0) Append(info, 0, $"{dimensionCount} chữ/kích thước trên layer '{annoLayer}'.");
                if (skippedGeometry > 0) Append(info, 0, $"Bỏ qua {skippedGeometry} geometry không hỗ trợ/không hợp lệ.");
                if (missed > 0) Append(info, 0, $"Bỏ qua {missed} Delete target không hợp lệ/không tồn tại.");
                if (deleteIds.Count > 0) Append(info, 1, $"Đã xóa {deleteIds.Count} đối tượng cũ sau khi Bake thành công.");
                if (doGroup) Append(info, 2, $"Grouped '{groupName}': {created.Count} đối tượng.");
                if (blockMode) foreach (var bn in blockNames) Append(info, 2, $"Block instance: {bn}.");
                foreach (var id in created) Append(info, 3, id.ToString());
                da.SetDataTree(0, info);
            }
            finally
            {
                // Closes the undo record only when this pass opened it. The redraw runs after both
                // success and rollback.
                if (undoRecord != 0u) doc.EndUndoRecord(undoRecord);
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Starts at index 2, skipping Geo Bake and Delete, which are taken as a tree and as a
        /// flattened list. Later inputs use only their first value, and any input carrying more
        /// than one value is named in a single warning.
        /// </summary>
        private void WarnMultiValueInputs()
        {
            var skipped = new List<string>();
            for (int i = 2; i < Params.Input.Count; i++)
                if (Params.Input[i].VolatileData.DataCount > 1)
                    skipped.Add(Params.Input[i].NickName);
            if (skipped.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input " + string.Join(", ", skipped) + " có nhiều giá trị: Xbake bake một lần cho cả cây và chỉ dùng giá trị đầu.");
        }

        /// <summary>
        /// Outputs only the instances from _blockIds that still exist, are not deleted, have a live
        /// definition and load as a valid reference. Each id is added to all three lists or to
        /// none, so the lists stay parallel. With no active document all three lists are empty.
        /// </summary>
        private void EmitBlocks(IGH_DataAccess da)
        {
            var references = new List<GH_InstanceReference>();
            var referenceIds = new List<Guid>();
            var names = new List<string>();
            var document = ActiveDocument;
            if (document is not null)
            {
                foreach (var id in _blockIds)
                {
                    if (document.Objects.FindId(id) is not InstanceObject instance || instance.IsDeleted) continue;
                    if (instance.InstanceDefinition is not { IsDeleted: false } definition) continue;

                    var geometry = new GH_InstanceReference(id);
                    if (!geometry.LoadGeometry(document) || !geometry.IsValid) continue;

                    references.Add(geometry);
                    referenceIds.Add(id);
                    names.Add(definition.Name);
                }
            }

            da.SetDataList(1, references);
            da.SetDataList(2, referenceIds);
            da.SetDataList(3, names);
        }

        /// <summary>
        /// Stores the ids as a count plus indexed entries, so the Blocks output can be rebuilt
        /// after the file is reopened without baking again.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("XBakeBlockCount", _blockIds.Count);
            for (int i = 0; i < _blockIds.Count; i++) writer.SetGuid("XBakeBlockId", i, _blockIds[i]);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The list is cleared before reading. A file without XBakeBlockCount yields an empty
            // list, and empty Guids are dropped, so fewer ids than the stored count can result.
            _blockIds = new List<Guid>();
            int count = 0;
            if (reader.TryGetInt32("XBakeBlockCount", ref count))
                for (int i = 0; i < count; i++)
                {
                    Guid id = Guid.Empty;
                    if (reader.TryGetGuid("XBakeBlockId", i, ref id) && id != Guid.Empty) _blockIds.Add(id);
                }
            return base.Read(reader);
        }

        /// <summary>
        /// Reports the message as an error and as the last Info line, and writes Info so that
        /// callers can return right after.
        /// </summary>
        private void Fail(GH_Structure<GH_String> info, IGH_DataAccess data, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
            Append(info, 0, message);
            data.SetDataTree(0, info);
        }

        /// <summary>
        /// Messages in one branch keep the order of the calls.
        /// </summary>
        private static void Append(GH_Structure<GH_String> info, int pathIndex, string message)
        {
            info.Append(new GH_String(message), new GH_Path(pathIndex));
        }

        /// <summary>
        /// Accepts a Guid, a Grasshopper Guid, a wrapped value (unwrapped recursively), text that
        /// parses as a Guid, or referenced geometry with a non-empty ReferenceID. Anything else, or
        /// an empty Guid, returns false.
        /// </summary>
        private static bool TryGetGuid(object value, out Guid id)
        {
            id = Guid.Empty;
            switch (value)
            {
                case Guid directGuid: id = directGuid; break;
                case GH_Guid grasshopperGuid: id = grasshopperGuid.Value; break;
                case GH_ObjectWrapper wrapper: return TryGetGuid(wrapper.Value, out id);
                case GH_String textWithGuid when Guid.TryParse(textWithGuid.Value, out var goo):
                    id = goo;
                    break;
                case IGH_GeometricGoo geometric when geometric.ReferenceID != Guid.Empty:
                    id = geometric.ReferenceID;
                    break;
                case string text when Guid.TryParse(text, out var parsed):
                    id = parsed;
                    break;
            }
            return id != Guid.Empty;
        }

        /// <summary>
        /// Checks bakeability twice: once on the extracted geometry, and again after annotation
        /// preparation, which may return a different object. Instance references are dropped when
        /// their definition is not in this document. A null result means skip, and the caller
        /// counts it.
        /// </summary>
        internal static GeometryBase PrepareForBake(IGH_GeometricGoo goo, RhinoDoc doc)
        {
            GeometryBase geometry = TryExtractGeometry(goo);
            if (geometry is null || !BlockUtils.IsBakeable(geometry)) return null;
            if (geometry is AnnotationBase annotation)
                geometry = AnnotationBake.Prepare(annotation, doc);
            if (geometry is InstanceReferenceGeometry reference && !BlockUtils.HasDefinition(doc, reference))
                return null;
            if (!BlockUtils.IsBakeable(geometry))
                return null;
            return geometry;
        }

        /// <summary>
        /// Returns new geometry rather than the goo's own value, so the bake does not change input
        /// data. Annotations are tried first. Instance references become InstanceReferenceGeometry
        /// from their definition id and transform. Known goo types are duplicated or converted
        /// (surfaces and boxes to Breps; lines, arcs and circles to curves). Anything else falls
        /// back to a cast to GeometryBase, and invalid results return null.
        /// </summary>
        internal static GeometryBase TryExtractGeometry(IGH_GeometricGoo goo)
        {
            var annotation = AnnotationBake.FromGoo(goo);
            if (annotation is not null)
                return annotation.IsValid ? annotation : null;
            if (goo is GH_InstanceReference instanceReference)
                return instanceReference.IsValid && instanceReference.Value is not null
                    ? new InstanceReferenceGeometry(instanceReference.Value.ParentIdefId, instanceReference.Value.Xform)
                    : null;

            GeometryBase temp = goo switch
            {
                GH_Brep brep when brep.Value is not null => brep.Value.DuplicateBrep(),
                GH_Surface surface when surface.Value is not null => surface.Value.DuplicateBrep(),
                GH_Curve curve when curve.Value is not null => curve.Value.DuplicateCurve(),
                GH_Extrusion extrusion when extrusion.Value is not null => extrusion.Value.Duplicate(),
                GH_Mesh mesh when mesh.Value is not null => mesh.Value.DuplicateMesh(),
                GH_Point point when point.Value.IsValid => new Rhino.Geometry.Point(point.Value),
                GH_Line line when line.Value.IsValid => new LineCurve(line.Value),
                GH_Arc arc when arc.Value.IsValid => new ArcCurve(arc.Value),
                GH_Circle circle when circle.Value.IsValid => new ArcCurve(circle.Value),
                GH_Box box when box.Value.IsValid => box.Value.ToBrep(),
                GH_TextDot textDot when textDot.Value is not null => textDot.Value.Duplicate(),
                _ => null
            };
            temp ??= goo.CastTo(out GeometryBase fallback) && fallback is not null ? fallback.Duplicate() : null;
            return temp is null || !temp.IsValid ? null : temp;
        }

        /// <summary>
        /// ("XBake", "") gives "XBake_DIM", and ("XBake", " Notes ") gives "Notes".
        /// </summary>
        internal static string ResolveAnnotationLayerName(string layerName, string requested)
            => string.IsNullOrWhiteSpace(requested) ? layerName + "_DIM" : requested.Trim();

        /// <summary>
        /// An existing layer is returned unchanged, so its color is not updated. The created flag
        /// reports a new layer so that the caller can delete it on rollback.
        /// </summary>
        private static Layer GetOrCreateLayer(RhinoDoc doc, string name, Color color, out bool created)
        {
            var existing = doc.Layers.FindName(name);
            if (existing != null) { created = false; return existing; }
            var table = doc.Layers;
            var layer = new Layer { Name = name, Color = color };
            int index = table.Add(layer);
            if (index < 0 || doc.Layers[index] == null) throw new InvalidOperationException("Không tạo được layer '" + name + "'.");
            created = true;
            return doc.Layers[index];
        }

        /// <summary>
        /// Dispatches on the runtime type to the matching add method, and types without a case go
        /// to the generic Objects.Add. An instance reference whose definition is gone returns
        /// Guid.Empty, which SolveBake treats as a failure.
        /// </summary>
        internal static Guid AddGeometry(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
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
                InstanceReferenceGeometry reference when BlockUtils.HasDefinition(doc, reference) => doc.Objects.AddInstanceObject(doc.InstanceDefinitions.FindId(reference.ParentIdefId).Index, reference.Xform, attributes),
                InstanceReferenceGeometry => Guid.Empty,
                _ => doc.Objects.Add(geometry, attributes)
            };
        }

        /// <summary>
        /// Linear scan comparing names without regard to case. It returns the first match, or -1
        /// when there is none.
        /// </summary>
        private static int FindGroupIndex(RhinoDoc doc, string name)
        {
            for (int i = 0; i < doc.Groups.Count; i++)
                if (string.Equals(doc.Groups[i]?.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        protected override System.Drawing.Bitmap Icon => Helps.Helpers.BitmapFromResource("Icons/Xbake");
        /// <summary>
        /// This Guid must stay constant so that saved definitions keep resolving to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7577BCCB-752B-4391-97E9-D25E82A94289");
    }
}
