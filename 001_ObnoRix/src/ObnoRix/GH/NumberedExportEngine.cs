/*
 * Validates export settings (format list, name prefix, output folder), turns Grasshopper geometry
 * into numbered items and writes them to disk through throwaway headless Rhino documents. Callers
 * feed the cleaned prefix into BuildItems, which labels items prefix-N and records an anchor point
 * for each. ApplyLayout and CombinedGroups can then reposition those items; they index items by
 * position, so the list must keep the order the layout was built from. Export writes one file per
 * item and format, ExportCombined writes one file per group and format, and both route every write
 * through TryWrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.GH;

internal static class NumberedExportEngine
{
    /// <summary>
    /// Entries must stay lowercase and dot-free, because TryNormalizeFormats compares normalized
    /// input against them. Each accepted entry becomes the file extension handed to
    /// document.Export. "stp" and "step" are distinct entries, so asking for both writes two files.
    /// </summary>
    public static readonly string[] SupportedFormats = { "3dm", "step", "stp", "igs", "iges", "dwg" };
    /// <summary>
    /// TryCheckPathLengths compares with '&gt;', so a 259-character path passes and a 260-character
    /// one is refused.
    /// </summary>
    private const int MaxPathLength = 259;

    /// <summary>
    /// Null input counts as empty. Blank entries are dropped, and the rest are trimmed, stripped of
    /// leading dots, lowercased and de-duplicated. Example: [" .STEP", "step", "", "3dm"] gives
    /// step and 3dm. On failure, formats stays an empty array.
    /// </summary>
    public static bool TryNormalizeFormats(IReadOnlyList<string> input, out string[] formats, out string error)
    {
        formats = Array.Empty<string>();
        error = string.Empty;
        string[] normalized = (input ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct()
            .ToArray();
        if (normalized.Length == 0)
        {
            error = "Formats đang rỗng. Nhập ít nhất một trong: " + string.Join(", ", SupportedFormats);
            return false;
        }
        // Every unsupported value is reported in one message, not only the first.
        string[] unsupported = normalized.Where(value => !SupportedFormats.Contains(value)).ToArray();
        if (unsupported.Length > 0)
        {
            error = "Định dạng không hỗ trợ: " + string.Join(", ", unsupported)
                + ". Chỉ nhận: " + string.Join(", ", SupportedFormats)
                + ". (skp bị loại vì exporter SketchUp không chạy trên headless document.)";
            return false;
        }
        formats = normalized;
        return true;
    }

    /// <summary>
    /// The prefix starts every label and file name: surrounding spaces and trailing dots are
    /// dropped (Windows drops them from names), and a prefix that is empty or holds a character no
    /// file name may hold is refused.
    /// </summary>
    public static bool TryNormalizePrefix(string raw, out string safePrefix, out string error)
    {
        safePrefix = string.Empty;
        error = string.Empty;
        // Example: "  Part.. " becomes "Part". A prefix made only of dots or spaces ends up empty
        // and is refused below.
        string clean = (raw ?? string.Empty).Trim().TrimEnd('.', ' ');
        if (clean.Length == 0)
        {
            error = "Prefix không được để trống.";
            return false;
        }
        // Control characters are tested separately from the platform's invalid file-name
        // characters, so both kinds are rejected whatever that list holds.
        if (clean.Any(char.IsControl) || clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = "Prefix \"" + raw + "\" chứa ký tự không đặt tên file được.";
            return false;
        }
        safePrefix = clean;
        return true;
    }

    /// <summary>
    /// On success, directory is an absolute path whose folders all exist and accept a new file. It
    /// is assigned before the drive, file-clash, creation and probe checks run, so it holds the
    /// rebuilt path even when one of those checks returns false.
    /// </summary>
    public static bool TryPrepareDirectory(string input, out string directory, out string error)
    {
        directory = string.Empty;
        error = string.Empty;
        // Whitespace is trimmed, then surrounding quote characters, then whitespace again. A
        // pasted value like " "C:/Out" " therefore becomes C:/Out.
        string candidate = (input ?? string.Empty).Trim().Trim('"', '\'').Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            error = "Directory không được để trống.";
            return false;
        }

        string full;
        try
        {
            // Forward slashes become backslashes before resolving. GetFullPath makes a relative
            // path absolute against the process's current directory. Any exception from a
            // malformed path becomes the error text.
            full = Path.GetFullPath(candidate.Replace('/', '\\'));
        }
        catch (Exception exception)
        {
            error = "Đường dẫn không hợp lệ: \"" + candidate + "\" — " + exception.Message;
            return false;
        }

        string root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root))
        {
            error = "Đường dẫn phải có ổ đĩa hoặc máy chủ: \"" + candidate + "\".";
            return false;
        }

        var segments = new List<string>();
        // Each folder name below the root is cleaned like the prefix, and empty parts from doubled
        // or trailing separators are skipped. Example: C:\Jobs\A. \\B gives segments Jobs, A, B.
        foreach (string part in full.Substring(root.Length).Split('\\'))
        {
            string clean = part.Trim().TrimEnd('.', ' ');
            if (clean.Length == 0) continue;
            if (clean.Any(char.IsControl) || clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "Tên thư mục \"" + part + "\" chứa ký tự không đặt tên thư mục được.";
                return false;
            }
            segments.Add(clean);
        }

        // Seeding Aggregate with the root rebuilds the path from the cleaned segments in order,
        // e.g. C:\Jobs\A\B.
        directory = segments.Aggregate(root, Path.Combine);

        // A drive that Rhino cannot see (a mapped/subst/OneDrive drive, or an elevated Rhino)
        // must fail here, before any folder is created.
        if (!Directory.Exists(root))
        {
            error = "Không truy cập được ổ " + root.TrimEnd('\\')
                + " từ Rhino. Nếu đây là ổ ánh xạ/subst hoặc ổ OneDrive, kiểm tra ổ đã gắn"
                + " và Rhino không chạy bằng quyền Administrator (ổ ánh xạ của người dùng"
                + " thường không thấy được).";
            return false;
        }
        // A file sitting at the final path is caught here, before any folder is created.
        if (File.Exists(directory))
        {
            error = "Directory đang trỏ tới một file, không phải thư mục: " + directory;
            return false;
        }

        // Folders are walked and created one level at a time, so a file blocking an intermediate
        // level is reported by its own path. Folders created before a later failure are left in
        // place.
        string cursor = root;
        foreach (string segment in segments)
        {
            string child = Path.Combine(cursor, segment);
            if (File.Exists(child))
            {
                error = "Không tạo được thư mục: \"" + child + "\" đang là một FILE.";
                return false;
            }
            if (!Directory.Exists(child))
            {
                try { Directory.CreateDirectory(child); }
                catch (Exception exception)
                {
                    error = $"Không tạo được thư mục \"{segment}\" trong \"{cursor}\": {exception.Message}";
                    return false;
                }
            }
            cursor = child;
        }

        try
        {
            // Writing and deleting an empty, randomly named file confirms the folder accepts new
            // files before any export starts. The random name keeps the probe from touching an
            // existing file.
            string probe = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".probe");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception exception)
        {
            error = "Đã có thư mục nhưng không renvabex được file vào \"" + directory + "\": " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Numbers follow input position. An input whose geometry converts to nothing still uses its
    /// number, and Export later skips it, which leaves a gap in the written files. Example: prefix
    /// P, startNumber 5 and three inputs give P-5, P-6, P-7. A null source throws.
    /// </summary>
    public static List<NumberedExportItem> BuildItems(
        IReadOnlyList<IGH_GeometricGoo> source, string safePrefix, int startNumber = 1)
    {
        var items = new List<NumberedExportItem>(source.Count);
        for (int offset = 0; offset < source.Count; offset++)
        {
            IReadOnlyList<GeometryBase> geometry = Convert3d(source[offset]);
            items.Add(new NumberedExportItem(safePrefix + "-" + (startNumber + offset), geometry, Anchor(geometry)));
        }
        return items;
    }

    /// The check applies to the full path of every file written, extension included.
    public static bool TryCheckPathLengths(IReadOnlyList<NumberedExportItem> items, string directory, IReadOnlyList<string> formats, out string error)
    {
        // Per-item files are named by label, so the labels are the names to check.
        return TryCheckPathLengths(items.Select(item => item.Label), directory, formats, out error);
    }

    /// Checks an arbitrary set of file names against the path length limit.
    public static bool TryCheckPathLengths(IEnumerable<string> names, string directory, IReadOnlyList<string> formats, out string error)
    {
        // Every name is paired with every format, and the first overlong path stops the check. An
        // empty name list or format list passes.
        foreach (string name in names)
        foreach (string format in formats)
        {
            string path = Path.Combine(directory, name + "." + format);
            if (path.Length > MaxPathLength)
            {
                error = $"Đường dẫn quá dài ({path.Length} ký tự): {path}. "
                    + "Rút ngắn thư mục hoặc Prefix.";
                return false;
            }
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Each item gets its own fresh headless document, so no item's objects end up in another
    /// item's file. Model units and tolerances come from the active document. Failures that happen
    /// before any format is written add only 1 to Failed, even when several formats were requested.
    /// Exceptions are caught per item, so one failing item does not stop the rest.
    /// </summary>
    public static NumberedExportOutcome Export(
        IReadOnlyList<NumberedExportItem> items,
        string directory,
        IReadOnlyList<string> formats,
        RhinoDoc active,
        Func<bool>? cancelled = null)
    {
        var outcome = new NumberedExportOutcome();
        for (int offset = 0; offset < items.Count; offset++)
        {
            NumberedExportItem item = items[offset];
            // Items with no geometry are skipped without a count or log line. This happens before
            // the cancel check, so a cancel request is only noticed at the next item that has
            // geometry.
            if (item.Geometry.Count == 0) continue;
            // Cancel is checked between items only.
            if (cancelled != null && cancelled())
            {
                // The count includes the current item. Example: at offset 4 of 10 items, if 5 of
                // the remaining 6 have geometry and there are 3 formats, Failed grows by 15.
                int undone = items.Skip(offset).Count(rest => rest.Geometry.Count > 0);
                outcome.Failed += undone * formats.Count;
                outcome.Log.Add($"HỎNG — đã hủy bằng Esc: {undone:N0} object chưa renvabex (từ {item.Label}).");
                break;
            }
            try
            {
                using RhinoDoc headless = RhinoDoc.CreateHeadless(null);
                if (headless == null)
                {
                    outcome.Failed++;
                    outcome.Log.Add(item.Label + ": Rhino không tạo được headless document.");
                    continue;
                }
                CopySettings(headless, active);
                var attributes = new ObjectAttributes { Name = item.Label };
                // Only geometry actually added is counted. If some pieces fail to add, the item is
                // still exported with whatever did get added.
                int added = item.Geometry.Count(geometry => AddGeometry(headless, geometry, attributes) != Guid.Empty);
                if (added == 0)
                {
                    outcome.Failed++;
                    outcome.Log.Add(item.Label + ": không thêm được geometry vào document.");
                    continue;
                }
                foreach (string format in formats)
                {
                    string destination = Path.Combine(directory, item.Label + "." + format);
                    if (TryWrite(headless, destination, out string error))
                    {
                        outcome.Files.Add(destination);
                        outcome.Log.Add($"{item.Label}.{format}: {new FileInfo(destination).Length:N0} byte.");
                    }
                    else
                    {
                        outcome.Failed++;
                        outcome.Log.Add($"{item.Label}.{format}: HỎNG — {error}");
                    }
                }
            }
            catch (Exception exception)
            {
                outcome.Failed++;
                outcome.Log.Add(item.Label + ": HỎNG — " + exception.Message);
            }
        }
        return outcome;
    }

    /// <summary>
    /// Example: prefix P gives P-ALL.
    /// </summary>
    public static string CombinedName(string safePrefix) => safePrefix + "-ALL";

    /// <summary>
    /// layout.Transforms is read by item index, so it needs at least items.Count entries in the
    /// same order. Identity transforms reuse the original item instance.
    /// </summary>
    public static List<NumberedExportItem> ApplyLayout(IReadOnlyList<NumberedExportItem> items, NumberedLayoutResult layout)
    {
        var result = new List<NumberedExportItem>(items.Count);
        for (int i = 0; i < items.Count; i++)
            result.Add(Moved(items[i], layout.Transforms[i]));
        return result;
    }

    /// The combined files of one run, in bar order. Without bars a single combined
    /// file holds every item.
    public static List<NumberedCombinedFile> CombinedGroups(
        IReadOnlyList<NumberedExportItem> arranged, NumberedLayoutResult? layout, string safePrefix,
        bool wholeTube = false, List<string>? warnings = null)
    {
        // With no layout, or fewer than two bars, this yields a single name, which the no-bar
        // branch uses as names[0].
        List<string> names = CombinedNames(layout, safePrefix);
        if (layout == null || layout.Bars.Count == 0)
        {
            // Items with no geometry are left out of the single combined file.
            NumberedExportItem[] all = arranged.Where(item => item.Geometry.Count > 0).ToArray();
            return new List<NumberedCombinedFile> { new(names[0], all, $"{all.Length:N0} chi tiết", false) };
        }
        var groups = new List<NumberedCombinedFile>(layout.Bars.Count);
        for (int bar = 0; bar < layout.Bars.Count; bar++)
        {
            NumberedStockBar stock = layout.Bars[bar];
            // stock.Items holds indices into arranged. Each part is copied and shifted by minus
            // the bar's AxisY along Y. Parts whose geometry all failed to transform are dropped.
            NumberedExportItem[] parts = stock.Items
                .Select(i => Moved(arranged[i], Transform.Translation(0, -stock.AxisY, 0)))
                .Where(item => item.Geometry.Count > 0).ToArray();
            // When wholeTube is set, a null result from NumberedStockTube.Build falls back to the
            // plain parts. A null warnings list is replaced by a throwaway list, so those messages
            // are lost. The content note adds an extra phrase only when the tube holds more items
            // than parts. The final true asks ExportCombined to write the group as a block.
            NumberedExportItem[]? tube = wholeTube
                ? NumberedStockTube.Build(parts, stock.Profile, layout.StockLength, layout.Tolerance, layout.Gap, names[bar], warnings ?? new List<string>())
                : null;
            groups.Add(tube == null
                ? new NumberedCombinedFile(names[bar], parts, $"{parts.Length:N0} chi tiết", false)
                : new NumberedCombinedFile(names[bar], tube,
                    $"một ống phôi cả cây (block {names[bar]}): {parts.Length:N0} chi tiết"
                    + (tube.Length > parts.Length ? " + phần dư" : ""), true));
        }
        return groups;
    }

    public static List<string> CombinedNames(NumberedLayoutResult? layout, string safePrefix)
    {
        string name = CombinedName(safePrefix);
        // Bar files are named after each bar's Number, not its position. Example: prefix P with
        // bars numbered 1 and 2 gives P-ALL-1 and P-ALL-2, while a single bar gives plain P-ALL.
        return layout == null || layout.Bars.Count <= 1
            ? new List<string> { name }
            : layout.Bars.Select(bar => $"{name}-{bar.Number}").ToList();
    }

    /// <summary>
    /// Geometry is duplicated before transforming, so the caller's item is never changed. A piece
    /// whose Transform returns false is dropped, so the moved item can hold fewer pieces. An unset
    /// anchor stays unset.
    /// </summary>
    private static NumberedExportItem Moved(NumberedExportItem item, Transform transform)
    {
        if (transform.IsIdentity) return item;
        var geometry = new List<GeometryBase>(item.Geometry.Count);
        foreach (GeometryBase original in item.Geometry)
        {
            GeometryBase moved = original.Duplicate();
            if (moved.Transform(transform)) geometry.Add(moved);
        }
        Point3d anchor = item.Anchor;
        if (anchor.IsValid) anchor.Transform(transform);
        return new NumberedExportItem(item.Label, geometry, anchor);
    }

    /// <summary>
    /// Every item goes into one shared headless document, so one file per format holds them all.
    /// Unlike Export, a document-level failure or exception adds formats.Count to Failed.
    /// </summary>
    public static NumberedExportOutcome ExportCombined(
        IReadOnlyList<NumberedExportItem> items, string directory, string name, IReadOnlyList<string> formats, RhinoDoc active,
        string? content = null, bool asBlock = false)
    {
        // A caller-supplied content note wins; otherwise the piece count is used.
        content ??= $"{items.Count:N0} chi tiết";
        var outcome = new NumberedExportOutcome();
        try
        {
            using RhinoDoc headless = RhinoDoc.CreateHeadless(null);
            if (headless == null)
            {
                outcome.Failed += formats.Count;
                outcome.Log.Add(name + ": Rhino không tạo được headless document.");
                return outcome;
            }
            CopySettings(headless, active);
            int added = 0;
            if (asBlock)
            {
                // One block definition, one instance holding all geometry.
                var geometry = new List<GeometryBase>();
                var attributes = new List<ObjectAttributes>();
                foreach (NumberedExportItem item in items)
                    foreach (GeometryBase g in item.Geometry)
                    {
                        geometry.Add(g);
                        attributes.Add(new ObjectAttributes { Name = item.Label });
                    }
                // The block definition uses the name as its block name, the content note as its
                // description and the origin as its base point. Each piece keeps its item's label
                // as its object name inside the block.
                int definition = headless.InstanceDefinitions.Add(name, content, Point3d.Origin, geometry, attributes);
                // added is set only when both the definition and its single identity instance
                // succeed. Otherwise it stays 0 and the combined export fails below.
                if (definition >= 0 && headless.Objects.AddInstanceObject(definition, Transform.Identity,
                    new ObjectAttributes { Name = name }) != Guid.Empty)
                    added = geometry.Count;
            }
            else
            {
                foreach (NumberedExportItem item in items)
                {
                    var attributes = new ObjectAttributes { Name = item.Label };
                    foreach (GeometryBase geometry in item.Geometry)
                        if (AddGeometry(headless, geometry, attributes) != Guid.Empty)
                            added++;
                }
            }
            if (added == 0)
            {
                outcome.Failed += formats.Count;
                outcome.Log.Add(name + ": không thêm được geometry nào vào document.");
                return outcome;
            }
            foreach (string format in formats)
            {
                string destination = Path.Combine(directory, name + "." + format);
                if (TryWrite(headless, destination, out string error))
                {
                    outcome.Files.Add(destination);
                    outcome.Log.Add($"{name}.{format}: {content}, {new FileInfo(destination).Length:N0} byte.");
                }
                else
                {
                    outcome.Failed++;
                    outcome.Log.Add($"{name}.{format}: HỎNG — {error}");
                }
            }
        }
        catch (Exception exception)
        {
            outcome.Failed += formats.Count;
            outcome.Log.Add(name + ": HỎNG — " + exception.Message);
        }
        return outcome;
    }

    /// <summary>
    /// With no active document, the headless document keeps its defaults. The false argument sets
    /// the unit system without scaling, which changes nothing here because no geometry has been
    /// added yet.
    /// </summary>
    private static void CopySettings(RhinoDoc headless, RhinoDoc? active)
    {
        if (active == null) return;
        headless.AdjustModelUnitSystem(active.ModelUnitSystem, false);
        headless.ModelAbsoluteTolerance = active.ModelAbsoluteTolerance;
        headless.ModelAngleToleranceRadians = active.ModelAngleToleranceRadians;
        headless.ModelRelativeTolerance = active.ModelRelativeTolerance;
    }

    /// Exports into a hidden temporary folder inside the destination directory, then
    /// moves the file over the final path, so the replacement stays on one volume.
    private static bool TryWrite(RhinoDoc document, string destination, out string error)
    {
        error = string.Empty;
        string folder = Path.Combine(Path.GetDirectoryName(destination)!, ".zendabex-" + Guid.NewGuid().ToString("N"));
        // The temporary copy keeps the destination's file name, so its extension selects the same
        // export format.
        string temporary = Path.Combine(folder, Path.GetFileName(destination));
        try
        {
            Directory.CreateDirectory(folder);
            if (!document.Export(temporary))
            {
                error = "Rhino exporter trả về trạng thái thất bại.";
                return false;
            }
            // This catches an exporter that reports success but leaves no file or an empty one.
            if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
            {
                error = "Exporter không tạo ra file hợp lệ.";
                return false;
            }
            // Overwrite is on, so a rerun replaces earlier files with the same name.
            File.Move(temporary, destination, true);
            if (!File.Exists(destination) || new FileInfo(destination).Length == 0)
            {
                error = "Không xác minh được file sau khi thay thế.";
                return false;
            }
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
        finally
        {
            // Cleanup runs on every path, including success, after the file has been moved out.
            // Errors during cleanup are swallowed so they cannot change the result.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }
    }

    /// <summary>
    /// Each recognised wrapper yields a duplicate, so later transforms and document adds never
    /// touch Grasshopper's own values. Extrusions, boxes and surfaces become Breps; lines, arcs and
    /// circles become curve objects. Null or invalid values give an empty list. Other types fall
    /// back to CastTo and are kept only when the cast gives valid geometry.
    /// </summary>
    public static IReadOnlyList<GeometryBase> Convert3d(IGH_GeometricGoo goo)
    {
        if (goo == null) return Array.Empty<GeometryBase>();
        switch (goo)
        {
            case GH_Brep brep when brep.Value != null && brep.Value.IsValid:
                return new[] { brep.Value.DuplicateBrep() };
            case GH_Extrusion extrusion when extrusion.Value != null && extrusion.Value.IsValid:
                return new[] { extrusion.Value.ToBrep() };
            case GH_Surface surface when surface.Value != null && surface.Value.IsValid:
                return new[] { surface.Value.DuplicateBrep() };
            case GH_Box box when box.Value.IsValid:
                return new[] { box.Value.ToBrep() };
            case GH_Mesh mesh when mesh.Value != null && mesh.Value.IsValid:
                return new GeometryBase[] { mesh.Value.DuplicateMesh() };
            case GH_Curve curve when curve.Value != null && curve.Value.IsValid:
                return new[] { curve.Value.DuplicateCurve() };
            case GH_Line line when line.Value.IsValid:
                return new GeometryBase[] { new LineCurve(line.Value) };
            case GH_Arc arc when arc.Value.IsValid:
                return new GeometryBase[] { new ArcCurve(arc.Value) };
            case GH_Circle circle when circle.Value.IsValid:
                return new GeometryBase[] { new ArcCurve(circle.Value) };
            case GH_Point point when point.Value.IsValid:
                return new GeometryBase[] { new Rhino.Geometry.Point(point.Value) };
        }
        return goo.CastTo(out GeometryBase? geometry) && geometry != null && geometry.IsValid
            ? new[] { geometry.Duplicate() }
            : Array.Empty<GeometryBase>();
    }

    /// <summary>
    /// Takes the centre of the union of accurate bounding boxes and skips invalid boxes. Example:
    /// boxes spanning x 0–2 and x 4–6 give an anchor at x 3. With no valid box it returns
    /// Point3d.Unset.
    /// </summary>
    private static Point3d Anchor(IReadOnlyList<GeometryBase> geometry)
    {
        BoundingBox box = BoundingBox.Empty;
        foreach (GeometryBase item in geometry)
        {
            BoundingBox bounds = item.GetBoundingBox(true);
            if (bounds.IsValid) box.Union(bounds);
        }
        return box.IsValid ? box.Center : Point3d.Unset;
    }

    /// <summary>
    /// Callers count any result other than Guid.Empty as added. Curve covers the LineCurve and
    /// ArcCurve pieces built by Convert3d. Points are added by location. Any other type goes to the
    /// generic Add.
    /// </summary>
    private static Guid AddGeometry(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
    {
        switch (geometry)
        {
            case Brep brep:
                return document.Objects.AddBrep(brep, attributes);
            case Extrusion extrusion:
                return document.Objects.AddExtrusion(extrusion, attributes);
            case Curve curve:
                return document.Objects.AddCurve(curve, attributes);
            case Mesh mesh:
                return document.Objects.AddMesh(mesh, attributes);
            case Rhino.Geometry.Point point:
                return document.Objects.AddPoint(point.Location, attributes);
            default:
                return document.Objects.Add(geometry, attributes);
        }
    }
}
