/*
 * Exports Grasshopper geometry to a DXF file when the Export toggle passes a latch. The solve
 * method flattens the input tree, checks the target path and converts each item to DXF-ready
 * geometry, with boxes, breps, surfaces and extrusions reduced to edge curves. The results go into
 * a headless Rhino document that copies the active document's units and tolerances. That document
 * is exported to a hidden temp file, which is then moved over the target. Success and every
 * validation or export failure are reported as text lines on the single output, and failures are
 * also raised as runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Helps;
using ObnoRix.Utils;

namespace ObnoRix.GH
{
    public class XExport : LicensedGHComponent
    {
        /// <summary>
        /// Caps both the raw input count and the total after conversion. A box becomes 12 edge
        /// curves, so 9,000 boxes pass the first check, but their 108,000 curves fail the second.
        /// </summary>
        private const int MaxInputCount = 100_000;

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XExport");
        public override Guid ComponentGuid => new Guid("DE9404AD-12FF-4161-A21B-03947144028C");

        /// <summary>
        /// Created on the first solve and kept in the field afterwards, so the latch's state
        /// carries across solutions; its result decides whether a true Export value leads to a
        /// write.
        /// </summary>
        private ActionLatch? _exportLatch;

        public XExport()
          : base("XExport", "XE", "Xuất file DXF (phiên bản tối ưu)",
                "ObnoRix", "Fabrication")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "geo", "Chọn geometry cần xuất dxf", GH_ParamAccess.tree);
            pManager.AddTextParameter("Directory", "DIR", "Đường dẫn xuất file", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "ex", "True xuất dxf", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Information", "info", "Thông tin xuất dxf", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // A missing input returns before the output is set, so this iteration's output stays
            // empty.
            if (!DA.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> geometryTree)) return;

            string dir = string.Empty;
            bool export = false;
            if (!DA.GetData(1, ref dir)) return;
            if (!DA.GetData(2, ref export)) return;

            var latch = _exportLatch ??= CreateLatch();
            // The latch gets the iteration index and the raw toggle. Only a true result goes on to
            // export; otherwise the output holds a single note if the toggle is still true, and is
            // empty if it is not.
            bool shouldExport = latch.Fire(DA.Iteration, export);
            var results = new List<string>();

            if (!shouldExport)
            {
                if (export)
                    results.Add("Export đã được xử lý. Tắt rồi bật Export để renvabex lại.");
                DA.SetDataList(0, results);
                return;
            }

            // Path checks run after the latch, so a bad path is reported only when an export is
            // actually attempted.
            if (!TryNormalizeDxfPath(dir, out string normalizedPath, out string pathError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, pathError);
                results.Add(pathError);
                DA.SetDataList(0, results);
                return;
            }

            // AllData(true) skips nulls and merges every branch into one list, so the branch
            // structure is not carried into the file.
            List<IGH_GeometricGoo> inputs = geometryTree.AllData(true).OfType<IGH_GeometricGoo>().ToList();
            if (inputs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có geometry để xuất.");
                results.Add("Không có geometry để xuất.");
                DA.SetDataList(0, results);
                return;
            }

            if (inputs.Count > MaxInputCount)
            {
                string limitText = $"Số geometry vượt giới hạn an toàn {MaxInputCount:N0}.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, limitText);
                results.Add(limitText);
                DA.SetDataList(0, results);
                return;
            }

            var exportGeometry = new List<GeometryBase>();
            int skippedCount = 0;
            foreach (IGH_GeometricGoo goo in inputs)
            {
                try
                {
                    IReadOnlyList<GeometryBase> converted = ConvertForDxf(goo);
                    if (converted.Count == 0)
                    {
                        skippedCount++;
                        continue;
                    }

                    // The sum uses the converted count before the Where filter below drops invalid
                    // items. Returning here aborts the whole export with nothing written.
                    if (exportGeometry.Count + converted.Count > MaxInputCount)
                    {
                        string limitText = $"Geometry sau chuyển đổi vượt giới hạn an toàn {MaxInputCount:N0}.";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, limitText);
                        results.Add(limitText);
                        DA.SetDataList(0, results);
                        return;
                    }

                    // Items removed by this filter are not added to skippedCount, which only
                    // counts inputs that yield nothing or throw.
                    exportGeometry.AddRange(converted.Where(item => item is not null && item.IsValid));
                }
                catch (Exception ex)
                {
                    // A conversion exception skips only that input and leaves a warning, so one
                    // bad item does not stop the others.
                    skippedCount++;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không chuyển đổi được một geometry: " + ex.Message);
                }
            }

            if (exportGeometry.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có geometry hợp lệ để xuất.");
                results.Add("Không có geometry hợp lệ để xuất.");
                DA.SetDataList(0, results);
                return;
            }

            // ActiveDoc may be null, and then the headless document keeps its default units and
            // tolerances.
            if (!TryExportHeadless(exportGeometry, normalizedPath, RhinoDoc.ActiveDoc, out string exportError))
            {
                string failure = "Xuất DXF thất bại: " + exportError;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, failure);
                results.Add(failure);
                DA.SetDataList(0, results);
                return;
            }

            // The size is read from the target file after the move. The reported count is the
            // converted geometry, not the original inputs.
            var fileInfo = new FileInfo(normalizedPath);
            results.Add($"Đã xuất {exportGeometry.Count} geometry DXF: {normalizedPath}");
            results.Add($"Kích thước file: {fileInfo.Length:N0} byte.");
            if (skippedCount > 0)
                results.Add($"Bỏ qua {skippedCount} geometry không hỗ trợ hoặc không hợp lệ.");

            DA.SetDataList(0, results);
        }

        /// <summary>
        /// Trims the path and resolves it to an absolute path, so a relative "parts/panel.DXF"
        /// resolves against the process working directory. The path is rejected unless its
        /// extension matches .dxf ignoring case, it does not name an existing folder, and it has a
        /// parent directory. Exceptions from GetFullPath, such as on illegal characters, become an
        /// error message instead of propagating.
        /// </summary>
        private static bool TryNormalizeDxfPath(string? path, out string fullPath, out string error)
        {
            fullPath = string.Empty;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "Đường dẫn DXF không được để trống.";
                return false;
            }

            try
            {
                fullPath = Path.GetFullPath(path.Trim());
                if (!string.Equals(Path.GetExtension(fullPath), ".dxf", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Đường dẫn xuất phải có phần mở rộng .dxf.";
                    return false;
                }

                if (Directory.Exists(fullPath))
                {
                    error = "Đường dẫn DXF đang trỏ tới một thư mục.";
                    return false;
                }

                string? parent = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(parent))
                {
                    error = "Đường dẫn DXF không có thư mục hợp lệ.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Đường dẫn DXF không hợp lệ: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes through a temp file in the destination folder, so an existing target is replaced
        /// only after a non-empty export exists. Every failure returns false with a message. The
        /// finally block removes any leftover temp file and keeps the first error if one was
        /// already set.
        /// </summary>
        private static bool TryExportHeadless(
            IReadOnlyList<GeometryBase> geometry,
            string destinationPath,
            RhinoDoc? sourceDocument,
            out string error)
        {
            error = string.Empty;
            string directory = Path.GetDirectoryName(destinationPath)!;
            // The name still ends in .dxf, for example ".panel.<32 hex digits>.tmp.dxf", because
            // Export picks its writer from the extension. The fresh Guid keeps concurrent exports
            // apart, and the shared folder keeps the later move on one volume.
            string tempPath = Path.Combine(
                directory,
                $".{Path.GetFileNameWithoutExtension(destinationPath)}.{Guid.NewGuid():N}.tmp.dxf");

            try
            {
                Directory.CreateDirectory(directory);
                using RhinoDoc document = RhinoDoc.CreateHeadless(null);
                if (document is null)
                {
                    error = "Rhino không tạo được headless document.";
                    return false;
                }

                if (sourceDocument is not null)
                {
                    // False means the unit change does not scale geometry; the document is still
                    // empty at this point.
                    document.AdjustModelUnitSystem(sourceDocument.ModelUnitSystem, false);
                    document.ModelAbsoluteTolerance = sourceDocument.ModelAbsoluteTolerance;
                    document.ModelAngleToleranceRadians = sourceDocument.ModelAngleToleranceRadians;
                    document.ModelRelativeTolerance = sourceDocument.ModelRelativeTolerance;
                }

                int added = 0;
                foreach (GeometryBase item in geometry)
                {
                    // The add methods return Guid.Empty when Rhino rejects an object. Rejected
                    // items are dropped quietly, and the export fails only when all of them are
                    // rejected.
                    if (AddGeometry(document, item) != Guid.Empty)
                        added++;
                }

                if (added == 0)
                {
                    error = "Không thêm được geometry vào headless document.";
                    return false;
                }

                if (!document.Export(tempPath))
                {
                    error = "Rhino DXF exporter trả về trạng thái thất bại.";
                    return false;
                }

                // A true return from Export is backed up by checking that the temp file exists and
                // is not empty.
                if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                {
                    error = "DXF exporter không tạo file hợp lệ.";
                    return false;
                }

                // overwrite: true replaces an existing target in one step. Before this line, an
                // earlier file at the target is left untouched.
                File.Move(tempPath, destinationPath, overwrite: true);
                if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length == 0)
                {
                    error = "Không xác minh được file DXF sau khi thay thế atomic.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch (Exception ex)
                    {
                        if (string.IsNullOrWhiteSpace(error))
                            error = "Không xóa được file DXF tạm: " + ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Switch arms are tried top to bottom, so GH_Box is matched before the brep and surface
        /// arms. Points, lines, arcs and circles become new Rhino objects. Curves, meshes and text
        /// are duplicated, so the headless document gets copies rather than the Grasshopper values.
        /// Anything else tries a dimension conversion, then a generic cast. If both fail, the
        /// result is an empty list, which the caller counts as skipped.
        /// </summary>
        private static IReadOnlyList<GeometryBase> ConvertForDxf(IGH_GeometricGoo goo)
        {
            return goo switch
            {
                null => Array.Empty<GeometryBase>(),
                GH_Point point when point.Value.IsValid => new[] { new Rhino.Geometry.Point(point.Value) },
                GH_Line line when line.Value.IsValid => new[] { new LineCurve(line.Value) },
                GH_Arc arc when arc.Value.IsValid => new[] { new ArcCurve(arc.Value) },
                GH_Circle circle when circle.Value.IsValid => new[] { new ArcCurve(circle.Value) },
                GH_Box box when box.Value.IsValid => DuplicateBrepEdges(box.Value.ToBrep()),
                GH_Brep brep when brep.Value is not null && brep.Value.IsValid => DuplicateBrepEdges(brep.Value),
                GH_Surface surface when surface.Value is not null && surface.Value.IsValid => DuplicateBrepEdges(surface.Value),
                GH_Extrusion extrusion when extrusion.Value is not null && extrusion.Value.IsValid => DuplicateBrepEdges(((Surface)extrusion.Value).ToBrep()),
                GH_Curve curve when curve.Value is not null && curve.Value.IsValid => new[] { curve.Value.DuplicateCurve() },
                GH_Mesh mesh when mesh.Value is not null && mesh.Value.IsValid => new[] { mesh.Value.DuplicateMesh() },
                GH_TextEntity text when text.Value is not null && text.Value.IsValid => new[] { text.Value.Duplicate() },
                _ when Useful.ConvertGooToDim(goo) is { } dimension && dimension.IsValid => new[] { dimension.Duplicate() },
                _ when goo.CastTo(out GeometryBase? geometry) && geometry is not null && geometry.IsValid => new[] { geometry.Duplicate() },
                _ => Array.Empty<GeometryBase>()
            };
        }

        private static IReadOnlyList<GeometryBase> DuplicateBrepEdges(Brep? brep)
        {
            if (brep is null || !brep.IsValid)
                return Array.Empty<GeometryBase>();

            var result = new List<GeometryBase>();
            // nakedOnly: false includes interior shared edges as well as boundary ones, so each
            // edge of the brep is returned; a box yields all 12.
            foreach (Curve? curve in brep.DuplicateEdgeCurves(nakedOnly: false))
            {
                if (curve is not null && curve.IsValid)
                    result.Add(curve);
            }
            return result;
        }

        /// <summary>
        /// Type-specific add calls are tried first. Objects.Add is the fallback for anything else,
        /// such as dimension types other than LinearDimension. Because ConvertForDxf turns breps,
        /// boxes, surfaces and extrusions into curves, the Brep and Extrusion arms only see
        /// geometry that came through the generic cast.
        /// </summary>
        private static Guid AddGeometry(RhinoDoc document, GeometryBase geometry)
        {
            return geometry switch
            {
                Brep brep => document.Objects.AddBrep(brep),
                Curve curve => document.Objects.AddCurve(curve),
                Extrusion extrusion => document.Objects.AddExtrusion(extrusion),
                Rhino.Geometry.Point point => document.Objects.AddPoint(point.Location),
                Mesh mesh => document.Objects.AddMesh(mesh),
                LinearDimension dimension => document.Objects.AddLinearDimension(dimension),
                TextEntity text => document.Objects.AddText(text),
                _ => document.Objects.Add(geometry)
            };
        }
    }
}
