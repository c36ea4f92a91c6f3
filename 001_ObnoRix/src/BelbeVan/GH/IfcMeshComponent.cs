/*
 * Loads an IFC model for a Grasshopper component by running an external geometry worker in the
 * background, then turns the binary mesh file it writes into Rhino meshes plus one info string per
 * record. Each solve validates the input path and builds a request key. EnsureLoadStarted starts
 * at most one load per key, and LoadAsync publishes its result, error or progress text into fields
 * guarded by _stateGate. Progress callbacks and completion schedule a fresh solve, which reads
 * that shared state and sets the outputs. When Bake is true, the finished result is added to the
 * active Rhino document on per-status, per-type layers, with rollback on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using JaldaTec.Tools.Ifc.Core;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// IFC reader that reuses the JaldaTec geometry-only worker.
    /// </summary>
    public sealed class IfcMeshComponent : LicensedGHComponent
    {
        /// <summary>
        /// Cancels the load in flight when a newer request supersedes it or the component is
        /// removed; it is replaced under _stateGate each time a load starts.
        /// </summary>
        private CancellationTokenSource _loadCancellation;
        /// <summary>
        /// Non-null while the load for _requestKey runs; LoadAsync clears it in its finally block
        /// only if its key is still current.
        /// </summary>
        private Task _loadTask;
        /// <summary>
        /// Key of the latest requested load. Background callbacks compare against it so that
        /// results, errors and progress from a superseded load are dropped.
        /// </summary>
        private string _requestKey;
        /// <summary>
        /// Key of the last result baked with at least one object, so a solve that repeats with Bake
        /// still true does not add the same model again.
        /// </summary>
        private string _bakedRequestKey;
        private string _status = "Chưa chọn mô hình IFC.";
        private IfcLoadResult _result;
        private Exception _error;
        private readonly object _stateGate = new object();

        public IfcMeshComponent()
            : base("IFC Mesh Reader", "IfcMesh",
                "Đọc IFC bằng worker JaldaTec 1.1 cách ly; phục hồi geometry lỗi, giữ metadata và không bỏ sót product.",
                "ObnoRix", "IFC") { }

        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            parameters.AddTextParameter("IFC Path", "P",
                "Đường dẫn .ifc, .ifczip hoặc .ifcxml.", GH_ParamAccess.item);
            parameters.AddBooleanParameter("Bake", "B",
                "Bake một lần vào Rhino khi kết quả sẵn sàng.",
                GH_ParamAccess.item, false);
            parameters.AddIntegerParameter("Threads", "T",
                "Số luồng IFC worker (1–4).", GH_ParamAccess.item, 2);
            // Threads is optional so that its default of 2 applies when nothing is connected.
            parameters[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager parameters)
        {
            parameters.AddMeshParameter("Meshes", "M",
                "Mesh IFC chính xác, đã phục hồi hoặc marker cần kiểm tra.", GH_ParamAccess.list);
            parameters.AddTextParameter("Info", "I",
                "IFC type, name, GlobalId và trạng thái nhập tương ứng.", GH_ParamAccess.list);
            parameters.AddTextParameter("Status", "S",
                "Tiến trình, đối soát product hoặc lỗi của worker IFC.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
        {
            string rawPath = string.Empty;
            bool bake = false;
            int threads = 2;

            // Each early exit still calls SetOutputs so that all three outputs receive empty lists
            // or a status instead of keeping stale data.
            if (!dataAccess.GetData(0, ref rawPath) || string.IsNullOrWhiteSpace(rawPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Hãy chọn file IFC.");
                SetOutputs(dataAccess, null, "Hãy chọn file IFC.");
                return;
            }

            // Surrounding whitespace and quotes are stripped first, so a path pasted as "C:\m.ifc"
            // with quotes still resolves.
            string path = Path.GetFullPath(rawPath.Trim().Trim('"'));
            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không tìm thấy file: " + path);
                SetOutputs(dataAccess, null, "Không tìm thấy file IFC.");
                return;
            }

            string extension = Path.GetExtension(path);
            if (!extension.Equals(".ifc", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".ifczip", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".ifcxml", StringComparison.OrdinalIgnoreCase))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Chỉ hỗ trợ .ifc, .ifczip và .ifcxml.");
                SetOutputs(dataAccess, null, "Định dạng IFC không được hỗ trợ.");
                return;
            }

            dataAccess.GetData(1, ref bake);
            dataAccess.GetData(2, ref threads);
            // Out-of-range counts are pulled into 1–4: for example, 0 becomes 1 and 8 becomes 4.
            threads = Math.Clamp(threads, 1, 4);

            var fileInfo = new FileInfo(path);
            // The key joins the full path, file size, last write time in ticks and thread count
            // with "|". Saving the file or changing Threads therefore yields a new key and a fresh
            // load, while identical inputs reuse the existing one.
            string requestKey = string.Join("|", path, fileInfo.Length,
                fileInfo.LastWriteTimeUtc.Ticks, threads);
            EnsureLoadStarted(requestKey, path, threads);

            IfcLoadResult result;
            Exception error;
            string status;
            lock (_stateGate)
            {
                // A stored result or error counts only if it belongs to this exact key. Status is
                // taken regardless, so progress text for the current load still shows.
                result = _requestKey == requestKey ? _result : null;
                error = _requestKey == requestKey ? _error : null;
                status = _status;
            }

            // The component caption shows the mesh count once a result exists, and otherwise the
            // current progress or status text.
            Message = result is not null ? $"{result.Meshes.Count:N0} mesh" : status;
            if (error is not null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message);
                SetOutputs(dataAccess, null, status);
                return;
            }
            if (result is null)
            {
                // While the load is still running, the status goes out as a blank-level message
                // and the outputs are left empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, status);
                SetOutputs(dataAccess, null, status);
                return;
            }

            dataAccess.SetDataList(0, result.Meshes);
            dataAccess.SetDataList(1, result.Info);
            dataAccess.SetData(2, status);

            if (result.ReviewProducts > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{result.ReviewProducts:N0} IFC product cần kiểm tra; xem trạng thái output I " +
                    "hoặc các lớp «CẦN KIỂM TRA» sau khi Bake.");
            }
            else if (result.RecoveredProducts > 0 || result.MetadataProducts > 0)
            {
                // Successful recovery is not a product omission.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    $"Đã phục hồi {result.RecoveredProducts:N0} product; " +
                    $"giữ metadata cho {result.MetadataProducts:N0} product không có 3D.");
            }

            // Baking runs only after a result for this key exists, and only once per key. Because
            // the key is recorded only when at least one object was added, a bake that is rolled
            // back or that has no document is tried again on the next solve.
            if (bake && !string.Equals(_bakedRequestKey, requestKey, StringComparison.Ordinal))
            {
                int baked = Bake(result);
                if (baked > 0)
                    _bakedRequestKey = requestKey;
            }
        }

        /// <summary>
        /// Returns early when this key is already loading or already has a result or error. A
        /// failed load is therefore not retried until the key changes. Otherwise it cancels and
        /// disposes the previous token source and resets the shared state before starting the new
        /// task, all under one lock.
        /// </summary>
        private void EnsureLoadStarted(string requestKey, string path, int threads)
        {
            CancellationToken token;
            lock (_stateGate)
            {
                if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                {
                    if (_loadTask is not null || _result is not null || _error is not null)
                        return;
                }

                _loadCancellation?.Cancel();
                _loadCancellation?.Dispose();
                _loadCancellation = new CancellationTokenSource();
                _requestKey = requestKey;
                _result = null;
                _error = null;
                _status = "Đang chuẩn bị IFC worker…";
                token = _loadCancellation.Token;
                // The task's token is cancelled before the next load is started. The old task's
                // finally block then leaves _loadTask alone because its key no longer matches.
                _loadTask = Task.Run(() => LoadAsync(requestKey, path, threads, token), token);
            }
        }

        /// <summary>
        /// Pipeline steps: extract the worker bundle, run the worker into a private job folder,
        /// read the mesh file it writes and check its record count. It then copies the worker's
        /// product counters and publishes the result only if requestKey is still current. The job
        /// folder is deleted and a refresh is scheduled on every exit path.
        /// </summary>
        private async Task LoadAsync(string requestKey, string path, int threads, CancellationToken cancellation)
        {
            string jobDirectory = null;
            try
            {
                string workerPath = await BelbeVan.Ifc.IfcWorkerBundle.EnsureExtractedAsync(
                    new InlineProgress<double>(value =>
                    {
                        // Progress callbacks run on whichever thread reports them, so the status
                        // write takes the lock and skips superseded requests.
                        lock (_stateGate)
                        {
                            if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                                _status = $"Đang chuẩn bị IFC worker… ({value:P0})";
                        }
                        ScheduleRefresh();
                    }), cancellation).ConfigureAwait(false);

                // Each job gets its own GUID folder under ObnoRixIfc, so parallel or superseded
                // loads never share a mesh file.
                jobDirectory = Path.Combine(Path.GetTempPath(), "ObnoRixIfc", Guid.NewGuid().ToString("N"));
                // The job folder is created before the worker runs so the worker can write
                // model.rifc into it.
                Directory.CreateDirectory(jobDirectory);
                string meshFile = Path.Combine(jobDirectory, "model.rifc");

                var progress = new InlineProgress<IfcWorkerProgress>(value =>
                {
                    lock (_stateGate)
                    {
                        if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                            _status = $"{value.Message} ({value.Percent}%)";
                    }
                    ScheduleRefresh();
                });

                var workerResult = await IfcWorkerClient.RunAsync(
                    workerPath, path, meshFile, threads, progress, cancellation).ConfigureAwait(false);
                // The mesh file is read after the worker has finished; a failure inside BuildMesh
                // reaches the general catch block as an error for this key.
                var result = ReadMeshes(meshFile, cancellation);

                // Every record becomes exactly one mesh or throws, so a mismatch with the worker's
                // reported count means records were lost or added in transfer.
                if (result.Meshes.Count != workerResult.Meshes)
                {
                    throw new InvalidDataException(
                        $"Đối soát IFC thất bại: worker báo {workerResult.Meshes:N0} record " +
                        $"nhưng ObnoRix đọc được {result.Meshes.Count:N0}.");
                }

                result.Skipped = workerResult.Skipped;
                result.Products = workerResult.Products;
                result.ExactProducts = workerResult.ExactProducts;
                result.RecoveredProducts = workerResult.RecoveredProducts;
                result.ReviewProducts = workerResult.ReviewProducts;
                result.MetadataProducts = workerResult.MetadataProducts;
                result.Summary = workerResult.Summary;

                lock (_stateGate)
                {
                    // A load that finished after being superseded discards its result here instead
                    // of overwriting the newer request's state.
                    if (!string.Equals(_requestKey, requestKey, StringComparison.Ordinal)) return;
                    _result = result;
                    _error = null;
                    _status = $"Hoàn tất {result.Meshes.Count:N0} mesh/{result.Products:N0} product; " +
                              $"chính xác {result.ExactProducts:N0}; phục hồi {result.RecoveredProducts:N0}; " +
                              $"cần kiểm tra {result.ReviewProducts:N0}; metadata-only {result.MetadataProducts:N0}. " +
                              (result.ReviewProducts > 0 ? "Hãy kiểm tra các marker cảnh báo." : "Không bỏ sót đối tượng.");
                }
            }
            catch (OperationCanceledException)
            {
                lock (_stateGate)
                {
                    // A cancelled load leaves _result and _error null, so a later solve with the
                    // same key starts it again.
                    if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        _status = "Đã hủy lần đọc IFC trước.";
                }
            }
            catch (Exception ex)
            {
                lock (_stateGate)
                {
                    if (!string.Equals(_requestKey, requestKey, StringComparison.Ordinal)) return;
                    _error = ex;
                    _status = "Lỗi IFC: " + ex.Message;
                }
            }
            finally
            {
                // The job folder is deleted on success, failure and cancellation alike; the meshes
                // are already in memory by this point.
                if (jobDirectory is not null) TryDeleteJob(jobDirectory);
                lock (_stateGate)
                {
                    if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        _loadTask = null;
                }
                ScheduleRefresh();
            }
        }

        /// <summary>
        /// Reads records until IfcMeshReader.ReadNext returns null and fills three parallel lists.
        /// Index i in Meshes, Records and Info always refers to the same record, which Bake relies
        /// on. Cancellation is checked before each record.
        /// </summary>
        private static IfcLoadResult ReadMeshes(string path, CancellationToken cancellation)
        {
            var result = new IfcLoadResult();
            // Sequential scan with a 1 MiB buffer (1 << 20 bytes) suits the single forward pass
            // over the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            using var reader = new BinaryReader(stream);
            // The header is checked before any record is read, so a file with a bad header throws
            // before any meshes are built.
            IfcMeshFormat.ReadAndValidateHeader(reader);

            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                IfcMeshRecord record = IfcMeshReader.ReadNext(reader);
                if (record is null) break;

                Mesh mesh = BuildMesh(record);
                result.Meshes.Add(mesh);
                result.Records.Add(record);
                // Empty parts are dropped from the info line. For example, an IfcWall with no
                // name, label 42, GlobalId g and status Exact gives "IfcWall | #42 | g | Exact".
                result.Info.Add(string.Join(" | ", new[]
                {
                    record.IfcType,
                    string.IsNullOrWhiteSpace(record.Name) ? "#" + record.ProductLabel : record.Name,
                    record.GlobalId,
                    record.ImportStatus
                }.Where(value => !string.IsNullOrWhiteSpace(value))));
            }

            return result;
        }

        /// <summary>
        /// Vertices arrive as a flat x,y,z array and indices as triangle triplets, so both
        /// capacities are the array length divided by 3. Faces with repeated indices or near-zero
        /// area are skipped. After the clean-up passes the mesh must still be valid, or an
        /// InvalidDataException is thrown.
        /// </summary>
        private static Mesh BuildMesh(IfcMeshRecord record)
        {
            var mesh = new Mesh();
            mesh.Vertices.Capacity = record.Vertices.Length / 3;
            mesh.Faces.Capacity = record.Indices.Length / 3;

            for (int i = 0; i < record.Vertices.Length; i += 3)
                mesh.Vertices.Add(record.Vertices[i], record.Vertices[i + 1], record.Vertices[i + 2]);

            // Component output repeats only cheap topology/degeneracy checks.
            for (int i = 0; i < record.Indices.Length; i += 3)
            {
                int ia = record.Indices[i], ib = record.Indices[i + 1], ic = record.Indices[i + 2];
                // AddFace(A,A,B) is intentionally a quad with repeated endpoints
                // in Rhino. Never let that path receive or synthesize such input.
                if (ia == ib || ib == ic || ic == ia) continue;
                if (TriangleIsDegenerate(record.Vertices, ia, ib, ic)) continue;
                mesh.Faces.AddFace(ia, ib, ic);
            }

            // When every triangle has been dropped, this throws instead of returning an empty
            // mesh, which fails the whole load.
            if (mesh.Faces.Count == 0)
                throw new InvalidDataException("Mesh IFC không còn tam giác hợp lệ sau khi sửa.");

            // Merging identical vertices and culling unused ones can create new degenerate faces,
            // so the face clean-up pass follows them.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            if (!mesh.IsValid)
                throw new InvalidDataException("Mesh IFC Rhino không hợp lệ.");
            return mesh;
        }

        // Do not use Rhino.MeshFace.IsDegenerate: like AddFace(A,A,B), Rhino
        // classifies repeated face endpoints as a quad. Use the geometric rule
        // that defines a valid triangle instead.
        private static bool TriangleIsDegenerate(double[] vertices, int ia, int ib, int ic)
        {
            // Each index is scaled by 3 to reach its x coordinate in the flat array. The test
            // takes the cross product of the edges AB and AC, whose length is twice the triangle's
            // area. For example, the collinear points (0,0,0), (1,0,0) and (2,0,0) give a zero
            // vector and count as degenerate.
            int a = ia * 3, b = ib * 3, c = ic * 3;
            double ux = vertices[b] - vertices[a];
            double uy = vertices[b + 1] - vertices[a + 1];
            double uz = vertices[b + 2] - vertices[a + 2];
            double vx = vertices[c] - vertices[a];
            double vy = vertices[c + 1] - vertices[a + 1];
            double vz = vertices[c + 2] - vertices[a + 2];
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            double length2 = nx * nx + ny * ny + nz * nz;
            return length2 <= 1.0e-24; // 1e-12, squared
        }

        /// <summary>
        /// Adds a duplicate of each mesh, so the component's own output meshes are not handed to
        /// the document. Each object carries a name and IFC user strings and goes on a child layer
        /// of "ObnoRix IFC" chosen by its status and type. Layer indices are cached per name for
        /// this call. The method returns the number of objects added, or 0 when there is no
        /// document or any insert fails.
        /// </summary>
        private int Bake(IfcLoadResult result)
        {
            RhinoDoc document = RhinoDoc.ActiveDoc;
            if (document is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có Rhino document để Bake IFC.");
                return 0;
            }

            int sourceLayer = EnsureLayer(document, "ObnoRix IFC", -1, System.Drawing.Color.SteelBlue);
            var layerByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var inserted = new List<Guid>(result.Meshes.Count);
            int baked = 0;
            try
            {
                for (int i = 0; i < result.Meshes.Count; i++)
                {
                    IfcMeshRecord record = result.Records[i];
                    string layerName = SafeLayerName(LayerTypeFor(record));
                    if (!layerByType.TryGetValue(layerName, out int layerIndex))
                    {
                        layerIndex = EnsureLayer(document, layerName, sourceLayer, ColorFor(layerName));
                        layerByType[layerName] = layerIndex;
                    }

                    var attributes = new ObjectAttributes { LayerIndex = layerIndex };
                    attributes.Name = string.IsNullOrWhiteSpace(record.Name) ? record.IfcType + " #" + record.ProductLabel : record.Name;
                    attributes.SetUserString("IFC.Type", record.IfcType);
                    attributes.SetUserString("IFC.GlobalId", record.GlobalId);
                    attributes.SetUserString("IFC.EntityLabel", record.ProductLabel.ToString());
                    attributes.SetUserString("IFC.ImportStatus", record.ImportStatus);

                    Guid id = document.Objects.AddMesh(result.Meshes[i].DuplicateMesh(), attributes);
                    // Guid.Empty means Rhino rejected the object. Throwing here sends control into
                    // the rollback below.
                    if (id == Guid.Empty)
                        throw new InvalidDataException($"Rhino từ chối Bake IFC #{record.ProductLabel} ({record.IfcType}).");
                    inserted.Add(id);
                    baked++;
                }
            }
            catch (Exception ex)
            {
                // Bake is all-or-nothing. Never leave a partially imported
                // model behind after an error.
                foreach (Guid id in inserted)
                {
                    // A failed delete is ignored so that the loop still tries every remaining id
                    // and the message reports the original error.
                    try { document.Objects.Delete(id, true); }
                    catch { /* preserve the original import failure */ }
                }
                document.Views.Redraw();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Bake IFC đã được hoàn tác: " + ex.Message);
                return 0;
            }

            document.Views.Redraw();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, $"Đã Bake {baked:N0} IFC mesh.");
            return baked;
        }

        /// <summary>
        /// Exact records use the bare IFC type as their layer. Any status that is not listed, not
        /// only a review status, falls into the "CẦN KIỂM TRA" group so it is not mixed with exact
        /// geometry.
        /// </summary>
        private static string LayerTypeFor(IfcMeshRecord record)
        {
            // Separate action layers for reviewed/recovered/metadata-only data.
            return record.ImportStatus switch
            {
                "MetadataOnly" => "THÔNG TIN - " + record.IfcType,
                "Exact" => record.IfcType,
                "DirectRecovery" => "PHỤC HỒI - " + record.IfcType,
                _ => "CẦN KIỂM TRA - " + record.IfcType
            };
        }

        /// <summary>
        /// Looks the layer up by its parent::name path and reuses it if it exists. If the layer
        /// cannot be added, it falls back to the parent's index, or to 0 for a top-level layer.
        /// </summary>
        private static int EnsureLayer(RhinoDoc document, string name, int parent, System.Drawing.Color color)
        {
            // The path is built from the parent's Name, which is enough here because the only
            // parent passed in is a top-level layer.
            string fullPath = parent < 0 ? name : document.Layers[parent].Name + "::" + name;
            int existing = document.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;
            var layer = new Layer { Name = name, Color = color };
            if (parent >= 0) layer.ParentLayerId = document.Layers[parent].Id;
            int index = document.Layers.Add(layer);
            return index >= 0 ? index : Math.Max(parent, 0);
        }

        private static string SafeLayerName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "IFC" : value.Trim();
            // Colons and semicolons are replaced along with line breaks and tabs, so a type name
            // cannot add extra "::" path levels. Names longer than 80 characters are cut to 80.
            foreach (char c in new[] { ':', ';', '\r', '\n', '\t' }) safe = safe.Replace(c, '_');
            return safe.Length <= 80 ? safe : safe[..80];
        }

        private static System.Drawing.Color ColorFor(string text)
        {
            // Each channel is 70 plus 7 bits of the case-insensitive hash, so it lies in 70–197,
            // avoiding both black and white. The same name gives the same colour within one
            // process.
            int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(text);
            return System.Drawing.Color.FromArgb(70 + ((hash >> 16) & 127), 70 + ((hash >> 8) & 127), 70 + (hash & 127));
        }

        private void ScheduleRefresh()
        {
            try
            {
                // Progress can arrive on worker threads, so the expire is marshalled to the UI
                // thread. ScheduleSolution batches repeated reports into one solution 5 ms later.
                RhinoApp.InvokeOnUiThread((Action)delegate
                {
                    OnPingDocument()?.ScheduleSolution(5, _ => ExpireSolution(false));
                });
            }
            catch
            {
                // Grasshopper may retain the component briefly after closing.
            }
        }

        private static void SetOutputs(IGH_DataAccess dataAccess, IfcLoadResult result, string status)
        {
            // A null result writes empty lists, which clears the mesh and info outputs.
            dataAccess.SetDataList(0, result?.Meshes ?? Enumerable.Empty<Mesh>());
            dataAccess.SetDataList(1, result?.Info ?? Enumerable.Empty<string>());
            dataAccess.SetData(2, status);
        }

        private static void TryDeleteJob(string directory)
        {
            try
            {
                // Deletion only happens inside the temp ObnoRixIfc root. The trailing separator
                // prevents a sibling such as ObnoRixIfcX from matching the prefix.
                string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ObnoRixIfc"))
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
                // The job folder is deleted only if it lies under that root and still exists; any
                // IO error leaves it in place.
                if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch
            {
                // Leave the job directory in place.
            }
        }

        /// <summary>
        /// Cancels any load in flight so the worker stops once the component is deleted. The
        /// running task then takes its cancellation path and cleans up its job folder.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            lock (_stateGate)
            {
                _loadCancellation?.Cancel();
                _loadCancellation?.Dispose();
                _loadCancellation = null;
            }
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Meshes, Records and Info are filled in the same order by ReadMeshes. The counters are
        /// copied from the worker's result after the record count has been checked.
        /// </summary>
        private sealed class IfcLoadResult
        {
            public List<Mesh> Meshes { get; } = new List<Mesh>();
            public List<IfcMeshRecord> Records { get; } = new List<IfcMeshRecord>();
            public List<string> Info { get; } = new List<string>();
            public int Skipped { get; set; }
            public int Products { get; set; }
            public int ExactProducts { get; set; }
            public int RecoveredProducts { get; set; }
            public int ReviewProducts { get; set; }
            public int MetadataProducts { get; set; }
            public string Summary { get; set; } = string.Empty;
        }

        /// <summary>
        /// Calls the callback directly on the reporting thread instead of posting it to a captured
        /// synchronization context as Progress&lt;T&gt; does. This is why every callback takes
        /// _stateGate itself.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _report;
            public InlineProgress(Action<T> report) => _report = report;
            public void Report(T value) => _report(value);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/IfcMeshComponent");

        public override Guid ComponentGuid => new("47234D0D-DEF6-49F9-A13D-F7D3AEF9A0F0");
    }
}
