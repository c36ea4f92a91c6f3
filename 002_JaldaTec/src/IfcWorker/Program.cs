/*
 * Converts an IFC model into a binary mesh file and reports progress and results as pipe-delimited
 * lines on standard output; on any failure it writes the exception to standard error and exits
 * with code 1. Convert opens the model and builds an xBIM geometry context. Whenever a failure
 * message names entity labels, it quarantines the products behind them and tries again; if it
 * cannot build a whole-model context, it falls back to a freshly opened model with no context at
 * all. ExportMeshes then walks every IfcProduct in label order and writes one of these: exact
 * context meshes when they are complete, or else direct recovery, partial results, placeholders or
 * metadata-only records. Output goes to a '.part' file, which is read back, checked against the
 * product list and only then moved over the requested output path.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using JaldaTec.Tools.Ifc.Core;
using Xbim.Common.Configuration;
using Xbim.Common.Geometry;
using Xbim.Common.XbimExtensions;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;

namespace JaldaTec.IfcWorker;

internal static class Program
{
    /// <summary>
    /// Caps both the number of context attempts and the size of the quarantine set; the same value
    /// is also the upper bound used for every reported percentage.
    /// </summary>
    private const int MaxGeometryRetries = 100;
    /// <summary>
    /// Matches entity references such as '#1234' in exception messages; the label must begin with a
    /// non-zero digit, so text like '#0' or '#012' produces no match.
    /// </summary>
    private static readonly Regex EntityLabelPattern = new(
        "#(?<label>[1-9][0-9]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Argument errors from Options.Parse and every conversion failure end up in the catch, so the
    /// caller only needs the exit code plus the standard error text.
    /// </summary>
    private static int Main(string[] args)
    {
        // UTF-8 keeps non-ASCII product names and messages intact in the progress lines read by
        // the parent process.
        Console.OutputEncoding = Encoding.UTF8;
        try
        {
            Convert(Options.Parse(args));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Builds the model and geometry context, then hands both to ExportMeshes; the model is
    /// disposed in the finally block whichever way the method ends.
    /// </summary>
    private static void Convert(Options options)
    {
        // The geometry services must be registered with the xBIM toolkit before any
        // Xbim3DModelContext is created below.
        XbimServices.Current.ConfigureServices(services =>
            services.AddXbimToolkit(configuration => configuration.AddGeometryServices()));

        // A path with no directory part makes GetDirectoryName return null, which is turned into
        // an ArgumentException before anything is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(options.Output)
                                  ?? throw new ArgumentException("Output phải có thư mục."));
        // All writing goes to this sibling file. A leftover one is removed first because
        // ExportMeshes opens it with FileMode.CreateNew, which fails if the file exists.
        var partial = options.Output + ".part";
        TryDelete(partial);

        // Shared between the meshing callback and TryExcludeFailedProducts; it only grows while
        // attempts go on, and each attempt skips every product collected so far.
        var quarantinedProducts = new HashSet<int>();
        IfcStore? model = null;
        Xbim3DModelContext? context = null;
        // Set only when CreateContext succeeds; it stays false if the loop ends through the
        // general catch or runs out of attempts.
        var contextReady = false;
        try
        {
            // Each attempt reopens the model and builds a fresh context, because the previous
            // context failed part-way; the quarantine set is the only state carried from one
            // attempt to the next.
            for (var attempt = 1; attempt <= MaxGeometryRetries; attempt++)
            {
                model?.Dispose();
                model = null;
                context = null;
                Report("open", 0, attempt == 1
                    ? "Đang đọc cấu trúc IFC bằng kho dữ liệu trên đĩa…"
                    : $"Đang mở lại IFC sau khi cách ly {quarantinedProducts.Count:N0} product lỗi…");
                model = IfcStore.Open(options.Input, null, 0,
                    (percent, state) => Report("open",
                        Math.Clamp(percent, 0, MaxGeometryRetries), Text(state)));
                Report("geometry", 0, attempt == 1
                    ? "Đang dựng geometry IFC trong tiến trình cách ly…"
                    : $"Đang dựng lại geometry; đã cách ly {quarantinedProducts.Count:N0} product lỗi…");
                // The callback reads quarantinedProducts while meshing runs, so products added
                // after a failed attempt are skipped on the next one; the thread count is clamped
                // to 1..4 again here.
                context = new Xbim3DModelContext(model)
                {
                    MaxThreads = Math.Clamp(options.Threads, 1, 4),
                    CustomMeshingBehaviour =
                        (int productLabel, int _, ref double _, ref double _) =>
                            quarantinedProducts.Contains(productLabel)
                                ? Xbim3DModelContext.MeshingBehaviourResult.Skip
                                : Xbim3DModelContext.MeshingBehaviourResult.BypassOpeningsButIncludeSpaces
                };
                try
                {
                    // A false return is turned into an exception so that it reaches the same two
                    // catch clauses as a thrown failure.
                    if (!context.CreateContext((percent, state) => Report("geometry",
                            Math.Clamp(percent, 0, MaxGeometryRetries),
                            string.IsNullOrWhiteSpace(Text(state))
                                ? "Đang dựng geometry IFC…"
                                : Text(state))))
                    {
                        throw new InvalidOperationException("xBIM không tạo được geometry context.");
                    }

                    contextReady = true;
                    break;
                }
                catch (Exception error) when (
                    TryExcludeFailedProducts(model, error, quarantinedProducts, out var detail))
                {
                    // Reached only when the exception named entity labels leading to at least one
                    // newly quarantined product, and the quarantine stayed within
                    // MaxGeometryRetries; the loop then starts another attempt.
                    Console.Error.WriteLine(detail);
                    Report("geometry", 0,
                        $"Đã cách ly {quarantinedProducts.Count:N0} product lỗi; đang dựng phần còn lại…");
                }
                catch (Exception error)
                {
                    // Any other failure ends the retry loop at once, leaving contextReady false so
                    // the fallback below is used.
                    Console.Error.WriteLine("Geometry context fallback: " + error);
                    Report("recovery", 0,
                        "Context toàn mô hình lỗi; chuyển sang phục hồi từng đối tượng…");
                    break;
                }
            }

            if (model == null)
            {
                throw new InvalidOperationException("Không mở được mô hình IFC.");
            }

            // Without a complete context, the model is reopened without progress reporting and
            // context is set to null. ExportMeshes then sees no shape instances, and every product
            // goes through recovery, placeholders or metadata-only records. The quarantine is
            // cleared because it only described the discarded context.
            if (!contextReady)
            {
                model.Dispose();
                model = IfcStore.Open(options.Input, null, 0);
                context = null;
                quarantinedProducts.Clear();
            }

            ExportMeshes(model, context, options, partial, quarantinedProducts);
        }
        finally
        {
            model?.Dispose();
        }
    }

    /// <summary>
    /// Writes one or more records per product into the partial file, verifies the file and moves it
    /// into place. Finally it prints a STATS line and a RESULT line after the done progress line.
    /// </summary>
    private static void ExportMeshes(IfcStore model, Xbim3DModelContext? context,
        Options options, string partial, HashSet<int> quarantinedProducts)
    {
        // Ordering by entity label fixes the record order in the output file and in the processed
        // list.
        var products = model.Instances.OfType<Xbim.Ifc4.Interfaces.IIfcProduct>()
            .OrderBy(p => p.EntityLabel)
            .ToList();
        var instances = context?.ShapeInstances().ToList()
                        ?? new List<XbimShapeInstance>();
        // ToDictionary throws if two products share an entity label, which would abort the whole
        // export.
        var productsByLabel = products.ToDictionary(
            product => product.EntityLabel);
        // Only shapes whose product label is a known IfcProduct are grouped here; the rest are
        // reported in the loop below.
        var instancesByProduct = instances
            .Where(instance => productsByLabel.ContainsKey(instance.IfcProductLabel))
            .GroupBy(instance => instance.IfcProductLabel)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Hosts of openings and projections; context shapes without a source
        // IfcProduct are reported below and not written.
        var directOpeningHosts = model.Instances
            .OfType<Xbim.Ifc4.Interfaces.IIfcRelVoidsElement>()
            .Select(relation => relation.RelatingBuildingElement.EntityLabel)
            .Concat(model.Instances.OfType<Xbim.Ifc4.Interfaces.IIfcRelProjectsElement>()
                .Select(relation => relation.RelatingElement.EntityLabel))
            .ToHashSet();

        foreach (var unknown in instances
                     .Where(instance => !productsByLabel.ContainsKey(instance.IfcProductLabel))
                     .GroupBy(instance => instance.IfcProductLabel))
        {
            Console.Error.WriteLine(
                $"Geometry context tra ve {unknown.Count():N0} shape cho product la " +
                $"#{unknown.Key}; khong renvabex vi khong co IIfcProduct nguon.");
        }

        // For products without usable exact geometry, this decides between trying recovery and
        // writing a metadata-only record. An exception while inspecting the representation counts
        // as worth recovering, and its message is kept as a reason.
        var shouldRecover = new Dictionary<int, bool>();
        var inventoryDetails = new Dictionary<int, string>();
        foreach (var product in products)
        {
            try
            {
                shouldRecover[product.EntityLabel] = HasRepresentationItems(product);
            }
            catch (Exception error)
            {
                shouldRecover[product.EntityLabel] = true;
                inventoryDetails[product.EntityLabel] =
                    "inventory: " + InnermostMessage(error);
            }
        }

        // Each product increments exactly one of exact, recovered, checkNeeded or metadataOnly,
        // while written counts records, which can exceed the product count.
        var written = 0;
        var exact = 0;
        var recovered = 0;
        var checkNeeded = 0;
        var metadataOnly = 0;
        // Holds one key per written record, so a product with several meshes appears several
        // times.
        var processed = new List<OutputProductKey>(products.Count);
        try
        {
            // CreateNew with FileShare.None keeps a single writer; the 1 MiB buffer suits the
            // sequential write.
            using (var output = new FileStream(partial, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None, 1024 * 1024,
                       FileOptions.SequentialScan))
            using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: false))
            {
                // The header must come first; VerifyOutput reads and validates it before any
                // record.
                IfcMeshFormat.WriteHeader(writer);
                using var recovery = new ProductRecovery(model);
                for (var index = 0; index < products.Count; index++)
                {
                    var product = products[index];
                    var label = product.EntityLabel;
                    IReadOnlyList<ProductMesh>? outputRecords = null;
                    string productExactFailure = string.Empty;

                    // Exact geometry is used when every context shape of the product
                    // can be read; otherwise the product is routed through recovery below.
                    if (instancesByProduct.TryGetValue(label, out var records) && records.Count > 0)
                    {
                        var results = new List<ProductMesh>(records.Count);
                        // Collects the IfcShapeLabel of each shape read, to compare against the
                        // labels the product's body representation should have produced.
                        var exactShapeLabels = new HashSet<int>();
                        foreach (var instance in records)
                        {
                            try
                            {
                                // context is non-null here, because instancesByProduct is empty
                                // whenever there is no context.
                                var exactShape = ReadExactMesh(context!, instance);
                                results.Add(exactShape.Mesh);
                                exactShapeLabels.Add(exactShape.IfcShapeLabel);
                            }
                            catch (Exception exactError)
                            {
                                // Keep the failing shape as the reason; the product falls
                                // back to direct recovery below.
                                productExactFailure =
                                    $"shape #{instance.InstanceLabel}: " +
                                    $"{InnermostMessage(exactError)}";
                                Console.Error.WriteLine(
                                    $"Recover IFC product #{label}: {exactError.GetType().Name}: {exactError.Message}");
                                // Clearing makes results.Count differ from records.Count, which
                                // routes the product to recovery instead of the exact path.
                                results.Clear();
                                break;
                            }
                        }

                        if (results.Count == records.Count && !directOpeningHosts.Contains(label))
                        {
                            // Hosts of openings or projections are not checked here: their
                            // context shapes may legitimately omit representation items.
                            var expectedShapeLabels = ExpectedContextShapeLabels(product);
                            var missingShapeLabels = expectedShapeLabels
                                .Where(shapeLabel => !exactShapeLabels.Contains(shapeLabel))
                                .OrderBy(shapeLabel => shapeLabel)
                                .ToArray();
                            if (missingShapeLabels.Length > 0)
                            {
                                // The context must not silently skip a body representation item.
                                productExactFailure =
                                    "geometry context bo sot representation item " +
                                    string.Join(", ", missingShapeLabels.Select(x => $"#{x}"));
                                results.Clear();
                                Console.Error.WriteLine(
                                    $"Recover IFC product #{label}: {productExactFailure}");
                            }
                        }
                        // A product is exact only when every context shape was read and no
                        // expected body item is missing.
                        if (results.Count == records.Count)
                        {
                            outputRecords = ConversionIntegrity.PrepareProductRecords(
                                results, "Exact", string.Empty);
                            exact++;
                        }
                    }

                    if (outputRecords == null)
                    {
                        if (shouldRecover[label])
                        {
                            // No usable exact geometry: recover the product directly
                            // from its representation.
                            IReadOnlyList<ProductMesh> direct;
                            string directFailure;
                            try
                            {
                                // Recover returns the meshes it built together with a failure
                                // text; a thrown exception counts as no meshes, with its innermost
                                // message as the failure.
                                direct = recovery.Recover(product, out directFailure);
                            }
                            catch (Exception directError)
                            {
                                direct = Array.Empty<ProductMesh>();
                                directFailure = InnermostMessage(directError);
                            }

                            if (direct.Count > 0 && string.IsNullOrWhiteSpace(directFailure))
                            {
                                // Hosts of openings or projections and boolean fallbacks still
                                // need checking; only plain direct recovery counts as recovered.
                                var prepareStatus = directOpeningHosts.Contains(label)
                                    ? "FeatureFallback"
                                    : direct.Any(mesh => mesh.Status == "BooleanFallback")
                                        ? "BooleanFallback"
                                        : "DirectRecovery";
                                // The exact-path failure, if any, is kept as the reason on records
                                // that direct recovery did produce.
                                outputRecords = ConversionIntegrity.PrepareProductRecords(
                                    direct, prepareStatus, productExactFailure);
                                if (prepareStatus == "DirectRecovery")
                                {
                                    recovered++;
                                }
                                else
                                {
                                    checkNeeded++;
                                }
                            }
                            else if (direct.Count > 0)
                            {
                                // Some meshes were recovered but with a failure text. The meshes
                                // are kept, and a placeholder carrying all distinct reasons is
                                // appended as an extra record.
                                var partialReason = Reasons(
                                    inventoryDetails.GetValueOrDefault(label),
                                    productExactFailure,
                                    directFailure,
                                    quarantinedProducts.Contains(label)
                                        ? "context quarantine" : null);
                                var partialResults = direct.ToList();
                                partialResults.Add(recovery.Placeholder(product, partialReason));
                                outputRecords = ConversionIntegrity.PrepareProductRecords(
                                    partialResults, "PartialRecovery", partialReason);
                                checkNeeded++;
                                Console.Error.WriteLine(
                                    $"IFC partial recovery {DescribeProduct(product)}: {partialReason}");
                            }
                            else
                            {
                                // Nothing was recovered, so the product is written as a single
                                // placeholder carrying the combined reasons, or the default text
                                // from Reasons when none was given.
                                var reason = Reasons(
                                    inventoryDetails.GetValueOrDefault(label),
                                    productExactFailure,
                                    directFailure,
                                    quarantinedProducts.Contains(label)
                                        ? "context quarantine" : null);
                                var placeholder = recovery.Placeholder(product, reason);
                                outputRecords = ConversionIntegrity.PrepareProductRecords(
                                    new[] { placeholder }, "Placeholder", reason);
                                checkNeeded++;
                                Console.Error.WriteLine(
                                    $"IFC placeholder {DescribeProduct(product)}: {reason}");
                            }
                        }
                        else
                        {
                            // A product without representation items is written as metadata only.
                            var placeholder = recovery.Placeholder(
                                product, "IFC product khong co representation 3D truc tiep");
                            outputRecords = ConversionIntegrity.PrepareProductRecords(
                                new[] { placeholder }, "MetadataOnly",
                                "IFC product khong co representation 3D truc tiep");
                            metadataOnly++;
                        }
                    }

                    // Every output record adds a processed key, so EnsureAllProductsAccountedFor
                    // can match records against source products.
                    foreach (var outputRecord in outputRecords)
                    {
                        WriteProductRecord(writer, product, outputRecord);
                        processed.Add(new OutputProductKey(label, product.GlobalId.ToString()));
                        written++;
                    }
                    // Integer percentage of products handled; for example, index 2 of 8 products
                    // gives 3 * 100 / 8 = 37.
                    var overallPercent = products.Count == 0
                        ? 100 : (index + 1) * MaxGeometryRetries / products.Count;
                    Report("recovery", overallPercent,
                        $"Đang đối soát product… {index + 1:N0}/{products.Count:N0}; " +
                        $"exact {exact:N0}, phục hồi {recovered:N0}, " +
                        $"kiểm tra {checkNeeded:N0}, metadata {metadataOnly:N0}");
                }
                // EndRecord closes the record stream; VerifyOutput stops reading there and rejects
                // any bytes after it.
                writer.Write(IfcMeshFormat.EndRecord);
                writer.Flush();
                // Flush(true) asks the operating system to write the data to disk before the file
                // is read back and moved.
                output.Flush(true);
            }
        }
        catch
        {
            // Any failure while writing removes the partial file and rethrows, so no half-written
            // output remains.
            TryDelete(partial);
            throw;
        }

        var expectedProducts = products
            .Select(product => new SourceProductKey(
                product.EntityLabel, product.GlobalId.ToString()))
            .ToList();
        int verified;
        try
        {
            // The file is read back from disk, and accounting is checked both on its content and
            // on the in-memory processed list before the move.
            verified = VerifyOutput(partial, expectedProducts);
            ConversionIntegrity.EnsureAllProductsAccountedFor(expectedProducts, processed);
            // The partial file replaces any existing output only after both checks pass.
            File.Move(partial, options.Output, overwrite: true);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
        if (verified != written)
        {
            throw new InvalidDataException(
                $"Tự kiểm file mesh thất bại: renvabex {written} record nhưng đọc lại {verified}.");
        }

        Report("done", MaxGeometryRetries,
            $"Đã chuyển đủ {products.Count:N0}/{products.Count:N0} IFC product; " +
            $"phục hồi {recovered:N0}, cần kiểm tra {checkNeeded:N0}, " +
            $"metadata-only {metadataOnly:N0}.");
        // STATS fields are the product count, exact, recovered, needing checks and metadata-only;
        // RESULT carries the number of records written.
        Console.WriteLine(
            $"STATS|{products.Count}|{exact}|{recovered}|{checkNeeded}|{metadataOnly}");
        Console.WriteLine($"RESULT|{written}|0|OK");
    }

    /// <summary>
    /// True when any representation of the product has at least one item; a missing representation
    /// or representation list gives false.
    /// </summary>
    private static bool HasRepresentationItems(
        Xbim.Ifc4.Interfaces.IIfcProduct product)
    {
        var representation = product.Representation;
        if (representation == null)
        {
            return false;
        }

        var representations = representation.Representations;
        return representations?.Any(r => r.Items != null
                                         && r.Items.Count > 0) ?? false;
    }

    /// <summary>
    /// Reads one context shape as a world-space triangle mesh and validates it; any failure
    /// propagates so the caller can send the product to recovery.
    /// </summary>
    private static ExactShape ReadExactMesh(
        Xbim3DModelContext context, XbimShapeInstance instance)
    {
        var geometry = context.ShapeGeometry(instance);
        if (geometry?.ShapeData == null || geometry.ShapeData.Length == 0)
        {
            throw new InvalidDataException("ShapeData rỗng.");
        }

        using var stream = new MemoryStream(geometry.ShapeData, writable: false);
        using var reader = new BinaryReader(stream);
        var triangulation = reader.ReadShapeTriangulation();
        // The stored triangulation is in shape coordinates; the instance transformation places it
        // in the model, and it is skipped when it is the identity.
        if (!instance.Transformation.IsIdentity)
        {
            triangulation = triangulation.Transform(instance.Transformation);
        }

        var xbimVertices = triangulation.Vertices.ToArray();
        // Each face's index list is cut down to whole triangles; for example, a face with 7
        // indices keeps its first 6.
        var indices = triangulation.Faces
            .SelectMany(face => face.Indices.Take((face.Indices.Count / 3) * 3))
            .ToArray();
        // Flattens vertices to x, y, z triples; for example, two vertices become six doubles.
        var vertices = new double[xbimVertices.Length * 3];
        for (var i = 0; i < xbimVertices.Length; i++)
        {
            vertices[i * 3] = xbimVertices[i].X;
            vertices[i * 3 + 1] = xbimVertices[i].Y;
            vertices[i * 3 + 2] = xbimVertices[i].Z;
        }

        var mesh = new ProductMesh(vertices, indices, "Exact", string.Empty);
        ConversionIntegrity.ValidateMesh(mesh);
        return new ExactShape(mesh, geometry.IfcShapeLabel);
    }

    private sealed record ExactShape(ProductMesh Mesh, int IfcShapeLabel);

    /// <summary>
    /// Returns labels of items in body representations that the context is expected to emit as
    /// shapes; a product without representations expects none.
    /// </summary>
    private static HashSet<int> ExpectedContextShapeLabels(
        Xbim.Ifc4.Interfaces.IIfcProduct product)
    {
        var result = new HashSet<int>();
        // Holds the items on the current recursion chain only, so cyclic mappings stop while the
        // same item reached through separate branches is still collected.
        var path = new HashSet<int>();
        if (product.Representation?.Representations == null)
        {
            return result;
        }
        foreach (var representation in product.Representation.Representations)
        {
            if (!ProductRecovery.IsBodyRepresentation(representation))
            {
                continue;
            }
            foreach (var item in representation.Items)
            {
                CollectExpectedShapeLabels(item, result, path);
            }
        }
        return result;
    }

    private static void CollectExpectedShapeLabels(
        Xbim.Ifc4.Interfaces.IIfcRepresentationItem item, HashSet<int> labels,
        HashSet<int> path)
    {
        // An item already on the chain means a cycle; the chain entry is removed in the finally
        // block once this branch is done.
        if (!path.Add(item.EntityLabel))
        {
            return;
        }
        try
        {
            // A mapped item contributes the items of its mapped representation rather than its own
            // label.
            if (item is Xbim.Ifc4.Interfaces.IIfcMappedItem mapped)
            {
                foreach (var mappedChild in
                         mapped.MappingSource.MappedRepresentation.Items)
                {
                    CollectExpectedShapeLabels(mappedChild, labels, path);
                }
                return;
            }
            if (item is not Xbim.Ifc4.Interfaces.IIfcGeometricSet)
            {
                // The label of an IfcGeometricSet wrapper is not expected
                // as a context shape of its own.
                labels.Add(item.EntityLabel);
            }
        }
        finally
        {
            path.Remove(item.EntityLabel);
        }
    }

    /// <summary>
    /// The type name falls back to the CLR type name when ExpressType is absent, and an unset Name
    /// is written as an empty string.
    /// </summary>
    private static void WriteProductRecord(BinaryWriter writer,
        Xbim.Ifc4.Interfaces.IIfcProduct product, ProductMesh mesh)
    {
        WriteRecord(writer, product.EntityLabel,
            product.ExpressType?.Name ?? product.GetType().Name,
            product.Name.HasValue ? product.Name.Value.ToString() : string.Empty,
            product.GlobalId.ToString(), mesh.Status,
            mesh.Vertices, mesh.Indices);
    }

    /// <summary>
    /// Rejects a mesh before writing anything. It needs at least 3 vertices and 1 triangle, with
    /// lengths that are multiples of 3, finite coordinates, and every index inside the vertex
    /// array.
    /// </summary>
    private static void WriteRecord(BinaryWriter writer, int productLabel,
        string ifcType, string name, string globalId, string importStatus,
        double[] vertices, int[] indices)
    {
        if (vertices.Length < 9 || vertices.Length % 3 != 0)
        {
            throw new InvalidDataException($"IFC #{productLabel}: mảng đỉnh không hợp lệ.");
        }
        if (indices.Length < 3 || indices.Length % 3 != 0)
        {
            throw new InvalidDataException($"IFC #{productLabel}: mảng index không hợp lệ.");
        }

        var vertexCount = vertices.Length / 3;
        if (vertices.Any(v => !double.IsFinite(v)))
        {
            throw new InvalidDataException($"IFC #{productLabel}: tọa độ NaN/Infinity.");
        }
        // The unsigned cast makes negative indices very large, so one comparison rejects both
        // negative and too-large indices.
        if (indices.Any(index => (uint)index >= (uint)vertexCount))
        {
            throw new InvalidDataException($"IFC #{productLabel}: index ngoài mảng đỉnh.");
        }

        // Record layout: tag, product label, type, name, GlobalId and status strings, vertex
        // count, index count, then all coordinates as doubles and all indices as ints.
        writer.Write(IfcMeshFormat.MeshRecord);
        writer.Write(productLabel);
        IfcMeshFormat.WriteString(writer, ifcType);
        IfcMeshFormat.WriteString(writer, name);
        IfcMeshFormat.WriteString(writer, globalId);
        IfcMeshFormat.WriteString(writer, importStatus);
        writer.Write(vertexCount);
        writer.Write(indices.Length);
        foreach (var value in vertices)
        {
            writer.Write(value);
        }
        foreach (var value in indices)
        {
            writer.Write(value);
        }
    }

    /// <summary>
    /// Adds to excludedProducts every product that is named in the exception's labels or references
    /// them through its representation items. It returns true, with a description, only when
    /// something new was quarantined and the set stays within MaxGeometryRetries.
    /// </summary>
    private static bool TryExcludeFailedProducts(IfcStore model, Exception error,
        HashSet<int> excludedProducts, out string detail)
    {
        var failedLabels = ExceptionEntityLabels(error);
        if (failedLabels.Count == 0)
        {
            detail = string.Empty;
            return false;
        }

        var exactMatchedProducts = new List<Xbim.Ifc4.Interfaces.IIfcProduct>();
        // Products already quarantined are left out, so a repeat of the same failure finds no new
        // culprit and returns false.
        foreach (var product in model.Instances.OfType<Xbim.Ifc4.Interfaces.IIfcProduct>())
        {
            if (!excludedProducts.Contains(product.EntityLabel)
                && (failedLabels.Contains(product.EntityLabel)
                    || ProductReferencesAny(product, failedLabels)))
            {
                exactMatchedProducts.Add(product);
            }
        }
        if (exactMatchedProducts.Count == 0)
        {
            detail = string.Empty;
            return false;
        }

        var culprits = exactMatchedProducts
            .Where(product => excludedProducts.Add(product.EntityLabel))
            .ToList();
        // Going over MaxGeometryRetries quarantined products returns false, so the caller's
        // general catch ends the retries.
        if (culprits.Count == 0 || excludedProducts.Count > MaxGeometryRetries)
        {
            detail = string.Empty;
            return false;
        }

        var failedRepresentation = string.Join(", ",
            failedLabels.OrderBy(x => x).Select(x => "#" + x));
        // At most 20 products are described; for example, 25 culprits give 20 descriptions
        // followed by ', … +5'.
        var affected = string.Join(", ", culprits.Take(20).Select(DescribeProduct));
        if (culprits.Count > 20)
        {
            affected += $", … +{culprits.Count - 20:N0}";
        }
        detail = $"Skip geometry item {failedRepresentation}; owning IFC product: {affected}. " +
                 $"Cause: {InnermostMessage(error)}";
        return true;
    }

    /// <summary>
    /// Collects labels from the messages of the whole exception tree, walked with an explicit
    /// stack.
    /// </summary>
    private static HashSet<int> ExceptionEntityLabels(Exception error)
    {
        var result = new HashSet<int>();
        var stack = new Stack<Exception>();
        // Reference equality makes each exception object count once, even if it overrides Equals,
        // and guarantees the walk ends on cyclic inner exceptions.
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        stack.Push(error);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current))
            {
                continue;
            }
            foreach (Match match in EntityLabelPattern.Matches(current.Message ?? string.Empty))
            {
                if (int.TryParse(match.Groups["label"].Value, out var label))
                {
                    result.Add(label);
                }
            }
            // An AggregateException contributes all of its inner exceptions; any other exception
            // contributes only its InnerException.
            if (current is AggregateException aggregate)
            {
                foreach (var child in aggregate.InnerExceptions)
                {
                    stack.Push(child);
                }
            }
            else if (current.InnerException != null)
            {
                stack.Push(current.InnerException);
            }
        }
        return result;
    }

    /// <summary>
    /// Searches all representations, not only body ones, sharing one visited set so each item is
    /// examined at most once per product.
    /// </summary>
    private static bool ProductReferencesAny(Xbim.Ifc4.Interfaces.IIfcProduct product,
        HashSet<int> failedLabels)
    {
        if (product.Representation?.Representations == null)
        {
            return false;
        }
        var visited = new HashSet<int>();
        foreach (var representation in product.Representation.Representations)
        {
            foreach (var item in representation.Items)
            {
                if (RepresentationReferencesAny(item, failedLabels, visited))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool RepresentationReferencesAny(
        Xbim.Ifc4.Interfaces.IIfcRepresentationItem item, HashSet<int> failedLabels,
        HashSet<int> visited)
    {
        // An item seen before returns false, since its subtree was already searched.
        if (!visited.Add(item.EntityLabel)) return false;
        if (failedLabels.Contains(item.EntityLabel)) return true;
        // Both operands of a boolean result are followed only when they are representation items
        // themselves.
        if (item is Xbim.Ifc4.Interfaces.IIfcBooleanResult boolean)
        {
            if (boolean.FirstOperand is Xbim.Ifc4.Interfaces.IIfcRepresentationItem first
                && RepresentationReferencesAny(first, failedLabels, visited))
                return true;
            if (boolean.SecondOperand is Xbim.Ifc4.Interfaces.IIfcRepresentationItem second
                && RepresentationReferencesAny(second, failedLabels, visited))
                return true;
        }
        if (item is Xbim.Ifc4.Interfaces.IIfcMappedItem mapped)
        {
            foreach (var child in mapped.MappingSource.MappedRepresentation.Items)
            {
                if (RepresentationReferencesAny(child, failedLabels, visited))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Produces text such as "#42 IfcWall 'name' (GlobalId)", with name and GlobalId passed through
    /// Text so they cannot break a pipe-delimited line.
    /// </summary>
    private static string DescribeProduct(Xbim.Ifc4.Interfaces.IIfcProduct product)
    {
        return
            $"#{product.EntityLabel} {product.ExpressType?.Name ?? product.GetType().Name} " +
            $"'{Text(product.Name.HasValue ? product.Name.Value.ToString() : string.Empty)}' " +
            $"({Text(product.GlobalId.ToString())})";
    }

    /// <summary>
    /// Follows the InnerException chain to its last link and returns that message cleaned by Text.
    /// </summary>
    private static string InnermostMessage(Exception error)
    {
        var current = error;
        while (current.InnerException != null)
        {
            current = current.InnerException;
        }
        return Text(current.Message);
    }

    /// <summary>
    /// Reads the file back record by record from the header to EndRecord. It returns the number of
    /// records, and throws on trailing bytes or when the records do not account for every expected
    /// product.
    /// </summary>
    private static int VerifyOutput(string path,
        IReadOnlyCollection<SourceProductKey> expectedProducts)
    {
        var written = 0;
        var processed = new List<OutputProductKey>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var reader = new BinaryReader(stream, Encoding.UTF8, false);
        IfcMeshFormat.ReadAndValidateHeader(reader);
        while (true)
        {
            var record = IfcMeshReader.ReadNext(reader);
            if (record == null)
            {
                break;
            }
            written++;
            processed.Add(new OutputProductKey(
                record.ProductLabel, record.GlobalId));
        }
        // Bytes after the end marker mean the file does not match what was written.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("File RIFC co du lieu thua sau EndRecord.");
        }
        ConversionIntegrity.EnsureAllProductsAccountedFor(
            expectedProducts, processed);
        return written;
    }

    /// <summary>
    /// Joins the non-blank reasons after Text, dropping exact duplicates; for example, (null, "a",
    /// "a", "context quarantine") gives "a; context quarantine". When no reason remains, a fixed
    /// default text is returned.
    /// </summary>
    private static string Reasons(params string?[] values)
    {
        var reasons = string.Join("; ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => Text(value))
            .Distinct(StringComparer.Ordinal));
        return string.IsNullOrWhiteSpace(reasons)
            ? "khong tao duoc geometry"
            : reasons;
    }

    /// <summary>
    /// Makes any value fit one field of a pipe-delimited line; for example, "a|b\nc" becomes "a/b
    /// c", and null becomes an empty string.
    /// </summary>
    private static string Text(object? value)
    {
        return (value?.ToString() ?? string.Empty)
            .Replace('|', '/')
            .Replace('\r', ' ')
            .Replace('\n', ' ');
    }

    /// <summary>
    /// Each progress line has the form PROGRESS|phase|percent|message, with the percent in
    /// invariant culture so the parent can parse it.
    /// </summary>
    private static void Report(string phase, int percent, string message)
    {
        Console.WriteLine(
            $"PROGRESS|{phase}|{percent.ToString(CultureInfo.InvariantCulture)}|{Text(message)}");
    }

    /// <summary>
    /// Errors are swallowed, so cleanup inside a catch block never replaces the exception being
    /// rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private sealed class Options
    {
        public required string Input { get; init; }

        public required string Output { get; init; }

        public int Threads { get; init; } = 2;

        /// <summary>
        /// Accepts only --input, --output and --threads, each followed by a value. A flag with no
        /// value after it falls through to the default case and throws, as does any unknown
        /// argument.
        /// </summary>
        public static Options Parse(string[] args)
        {
            string? input = null;
            string? output = null;
            var threads = 2;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--input" when i + 1 < args.Length:
                        // Paths are made absolute here, so the later input/output comparison works
                        // on full paths.
                        input = Path.GetFullPath(args[++i]);
                        break;
                    case "--output" when i + 1 < args.Length:
                        output = Path.GetFullPath(args[++i]);
                        break;
                    case "--threads" when i + 1 < args.Length:
                        // A non-numeric thread count throws; numeric values are clamped to 1..4
                        // below.
                        if (!int.TryParse(args[++i], out threads))
                        {
                            throw new ArgumentException("--threads phải là số.");
                        }
                        break;
                    default:
                        throw new ArgumentException("Tham số không hợp lệ: " + args[i]);
                }
            }
            if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
            {
                throw new FileNotFoundException("Không tìm thấy IFC input.", input);
            }
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new ArgumentException("Thiếu --output.");
            }
            // Compared ignoring case, so paths that differ only in letter case count as the same
            // file and are rejected.
            if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Input và output không được trùng nhau.");
            }
            return new Options { Input = input, Output = output,
                                 Threads = Math.Clamp(threads, 1, 4) };
        }
    }
}
