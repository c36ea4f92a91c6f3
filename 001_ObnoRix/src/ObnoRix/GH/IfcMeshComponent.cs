/*
 * A Grasshopper component that turns a chosen .ifc, .ifczip or .ifcxml file into Rhino meshes with
 * per-product info text, and can bake them onto typed layers. Each solve validates the inputs and
 * builds a request key, starts at most one background load per key, and then publishes whatever
 * result, error or progress status is stored for that key. The background load runs an external
 * worker that writes a binary mesh file, reads it back into scaled meshes, and checks the record
 * count against the worker's report. All state shared with the background task sits behind
 * _stateGate, and progress or completion triggers a rescheduled solve that picks up the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using ObnoRix.Ifc;
using ObnoRix.Helps;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using JaldaTec.Tools.Ifc.Core;

namespace ObnoRix.GH
{
    /// <summary>
    /// Grasshopper IFC reader. Supports native .ifc, .ifczip and .ifcxml
    /// and delegates geometry conversion to an isolated JaldaTec IFC worker.
    /// </summary>
    public sealed class IfcMeshComponent : LicensedGHComponent
    {
        /// <summary>
        /// Cancels the load belonging to the current request key; it is replaced whenever a new key
        /// starts and cleared when the component is unloaded or removed.
        /// </summary>
        CancellationTokenSource _loadCancellation;
        /// <summary>
        /// Non-null while a load for _requestKey is running; the load's finally block clears it
        /// only if the key is still current.
        /// </summary>
        Task _loadTask;
        /// <summary>
        /// Identifies the load whose output may be stored; every background callback compares its
        /// own key against this and drops its work on a mismatch, so a superseded load can never
        /// overwrite a newer one.
        /// </summary>
        string _requestKey;
        /// <summary>
        /// Key of the last successful bake; read and written only inside SolveLicensedInstance, so
        /// the same file version is baked once even though solves repeat.
        /// </summary>
        string _bakedRequestKey;
        IfcLoadResult _result;
        Exception _error;
        readonly object _stateGate = new object();
        /// <summary>
        /// 0 or 1 flag that merges bursts of progress reports into a single pending re-solve; set
        /// by ScheduleProgressRefresh and cleared when that solve is scheduled, fails or begins.
        /// </summary>
        int _progressRefreshPending;
        string _status = "Chưa chọn mô hình IFC.";
        public IfcMeshComponent()
            : base("IFC Mesh Reader", "IfcMesh",
                "Đọc IFC bằng worker JaldaTec 1.1 cách ly; phục hồi geometry lỗi, giữ metadata và không bỏ sót product.",
                "ObnoRix", "Image & IFC")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            parameters.AddTextParameter("IFC Path", "P",
                "Đường dẫn .ifc, .ifczip hoặc .ifcxml.", GH_ParamAccess.item);
            parameters.AddBooleanParameter("Bake", "B",
                "Bake một lần vào Rhino khi kết quả sẵn sàng.", GH_ParamAccess.item, false);
            parameters.AddIntegerParameter("Threads", "T",
                "Số luồng IFC worker (1–4).", GH_ParamAccess.item, 2);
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
            // Each solve clears the flag so the next progress report after this solve can schedule
            // another refresh.
            Interlocked.Exchange(ref _progressRefreshPending, 0);
            // Only the first data item is processed; later iterations output empty lists so each
            // component stays tied to one file and one background load.
            if (dataAccess.Iteration > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "IFC Mesh Reader chỉ đọc một file mỗi component; chỉ mục đầu tiên được xử lý. " +
                    "Dùng một component cho mỗi file IFC.");
                SetOutputs(dataAccess, null, "Bỏ qua: chỉ đọc mục IFC đầu tiên.");
                return;
            }
            string path = string.Empty;
            bool bake = false;
            int requestedThreads = 2;
            if (!dataAccess.GetData(0, ref path) || string.IsNullOrWhiteSpace(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Hãy chọn file IFC.");
                SetOutputs(dataAccess, null, "Hãy chọn file IFC.");
                return;
            }
            // Surrounding whitespace and quotes (as left by a copied Windows path) are stripped
            // before the path is made absolute, so the same file always yields the same key.
            path = Path.GetFullPath(path.Trim().Trim('"'));
            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không tìm thấy file: " + path);
                SetOutputs(dataAccess, null, "Không tìm thấy file IFC.");
                return;
            }
            string extension = Path.GetExtension(path);
            if (!extension.Equals(".ifc", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".ifczip", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".ifcxml", StringComparison.OrdinalIgnoreCase))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Chỉ hỗ trợ .ifc, .ifczip và .ifcxml.");
                SetOutputs(dataAccess, null, "Định dạng IFC không được hỗ trợ.");
                return;
            }
            dataAccess.GetData(1, ref bake);
            dataAccess.GetData(2, ref requestedThreads);
            // The thread count is forced into 1..4, so 0 becomes 1 and 8 becomes 4; the clamped
            // value goes into the key, not the raw input.
            int threads = Math.Clamp(requestedThreads, 1, 4);
            var info = new FileInfo(path);
            // The key joins path, byte size, UTC write ticks and thread count, so saving the file
            // or changing T produces a new key and starts a fresh load, while unchanged inputs
            // reuse the stored result.
            string requestKey = string.Join("|", path, info.Length, info.LastWriteTimeUtc.Ticks, threads);
            EnsureLoadStarted(requestKey, path, threads);

            IfcLoadResult result;
            Exception error;
            string status;
            // Takes a consistent snapshot under the lock; the result and error are used only if
            // they belong to this key, while the status is shown regardless so progress of the
            // running load stays visible.
            lock (_stateGate)
            {
                result = _requestKey == requestKey ? _result : null;
                error = _requestKey == requestKey ? _error : null;
                status = _status;
            }
            // The component's label shows progress text until a result exists, then the mesh
            // count.
            Message = result == null ? status : result.Meshes.Count.ToString("N0") + " mesh";
            if (error != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, error.Message);
                SetOutputs(dataAccess, null, status);
                return;
            }
            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, status);
                SetOutputs(dataAccess, null, status);
                return;
            }

            dataAccess.SetDataList(0, result.Meshes);
            dataAccess.SetDataList(1, result.Info);
            dataAccess.SetData(2, status);
            if (!string.IsNullOrEmpty(result.UnitNote))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, result.UnitNote);
            if (result.ReviewProducts > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    result.ReviewProducts.ToString("N0") +
                    " IFC product cần kiểm tra; xem trạng thái output I " +
                    "hoặc các lớp «CẦN KIỂM TRA» sau khi Bake.");
            else if (result.RecoveredProducts > 0 || result.MetadataProducts > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    "Đã phục hồi " + result.RecoveredProducts.ToString("N0") +
                    " product; giữ metadata cho " +
                    result.MetadataProducts.ToString("N0") +
                    " product không có 3D.");
            // Bakes only once per key, and the key is recorded only when at least one mesh was
            // added, so a failed or rolled-back bake is retried on later solves while B stays
            // true.
            if (bake && !string.Equals(_bakedRequestKey, requestKey, StringComparison.Ordinal)
                && Bake(result) > 0)
                _bakedRequestKey = requestKey;
        }

        /// <summary>
        /// Starts a background load unless this key is already running or already has a result or
        /// error; a key whose load was cancelled has none of these and therefore restarts.
        /// </summary>
        void EnsureLoadStarted(string requestKey, string path, int threads)
        {
            lock (_stateGate)
            {
                if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal)
                    && (_loadTask != null || _result != null || _error != null))
                    return;
                // Cancelling the previous token and changing _requestKey before the new task
                // starts makes the old task discard its output when it finishes.
                _loadCancellation?.Cancel();
                _loadCancellation?.Dispose();
                _loadCancellation = new CancellationTokenSource();
                _requestKey = requestKey;
                _result = null;
                _error = null;
                _status = "Đang chuẩn bị IFC worker…";
                CancellationToken token = _loadCancellation.Token;
                // The token is captured here, inside the lock, so the task keeps its own token
                // even after the field is replaced.
                _loadTask = Task.Run(() => LoadAsync(requestKey, path, threads, token), token);
            }
        }

        /// <summary>
        /// Runs on a pool thread: prepares the worker, runs it into a temporary job folder, reads
        /// and scales the meshes, reconciles counts, then publishes under the lock only if this
        /// request is still current.
        /// </summary>
        async Task LoadAsync(string requestKey, string path, int threads, CancellationToken cancellation)
        {
            string jobDirectory = null;
            try
            {
                string workerDirectory = await IfcWorkerBundle.EnsureExtractedAsync(
                    new InlineProgress<double>(value =>
                    {
                        // InlineProgress calls back on the reporting thread, so status writes must
                        // take the lock and check that this request is still the current one.
                        lock (_stateGate)
                        {
                            if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                                _status = "Đang chuẩn bị IFC worker… (" + value.ToString("P0") + ")";
                        }
                        ScheduleProgressRefresh();
                    }), cancellation).ConfigureAwait(false);
                // Each run gets a unique folder under the temp ObnoRixIfc root, which is the only
                // place TryDeleteJob will delete from.
                jobDirectory = Path.Combine(Path.GetTempPath(), "ObnoRixIfc", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(jobDirectory);
                string meshFile = Path.Combine(jobDirectory, "model.rifc");
                var progress = new InlineProgress<IfcWorkerProgress>(value =>
                {
                    lock (_stateGate)
                    {
                        if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                            _status = value.Message + " (" + value.Percent + "%)";
                    }
                    ScheduleProgressRefresh();
                });
                IfcWorkerResult workerResult = await IfcWorkerClient.RunAsync(
                    workerDirectory, path, meshFile, threads, progress,
                    cancellation).ConfigureAwait(false);

                // Scale from metres to the active Rhino document unit.
                RhinoDoc document = RhinoDoc.ActiveDoc;
                // RhinoMath.UnitScale gives metres per document unit, e.g. 0.001 for a millimetre
                // document; with no active document millimetres are assumed.
                double targetToMetres = document == null
                    ? 0.001
                    : RhinoMath.UnitScale(document.ModelUnitSystem, UnitSystem.Meters);
                string unitNote;
                double scale = IfcUnits.ScaleToDocument(path, targetToMetres, out unitNote);

                // The scale and unit note are computed before reading so each mesh is scaled as it
                // is built.
                IfcLoadResult loaded = ReadMeshes(meshFile, scale, cancellation);
                if (unitNote.Length > 0) loaded.UnitNote = unitNote;
                // A mismatch between records read and records the worker reported is treated as a
                // failed load rather than a partial result, so products are never silently lost.
                if (loaded.Meshes.Count != workerResult.Meshes)
                    throw new InvalidDataException(
                        "Đối soát IFC thất bại: worker báo " +
                        workerResult.Meshes.ToString("N0") + " record " +
                        "nhưng ObnoRix đọc được " + loaded.Meshes.Count.ToString("N0") + ".");
                // Product counters come from the worker, not from the file, and feed the status
                // text and the runtime remarks.
                loaded.Skipped = workerResult.Skipped;
                loaded.Products = workerResult.Products;
                loaded.ExactProducts = workerResult.ExactProducts;
                loaded.RecoveredProducts = workerResult.RecoveredProducts;
                loaded.ReviewProducts = workerResult.ReviewProducts;
                loaded.MetadataProducts = workerResult.MetadataProducts;
                loaded.Summary = workerResult.Summary;

                // A load superseded while reading returns here without touching state; its temp
                // folder is still removed in finally.
                lock (_stateGate)
                {
                    if (!string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        return;
                    _result = loaded;
                    _error = null;
                    _status = "Hoàn tất " + loaded.Meshes.Count.ToString("N0") + " mesh/" +
                        loaded.Products.ToString("N0") + " product; chính xác " +
                        loaded.ExactProducts.ToString("N0") + "; phục hồi " +
                        loaded.RecoveredProducts.ToString("N0") + "; cần kiểm tra " +
                        loaded.ReviewProducts.ToString("N0") + "; metadata-only " +
                        loaded.MetadataProducts.ToString("N0") + ". " +
                        (loaded.ReviewProducts > 0
                            ? "Hãy kiểm tra các marker cảnh báo."
                            : "Không bỏ sót đối tượng.");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves _error null, so once finally clears _loadTask the same key
                // can start again on the next solve.
                lock (_stateGate)
                {
                    if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        _status = "Đã hủy lần đọc IFC trước.";
                }
            }
            catch (Exception exception)
            {
                lock (_stateGate)
                {
                    // An error is stored against the key and stops retries for that key until the
                    // file or thread count changes.
                    if (!string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        return;
                    _error = exception;
                    _status = "Lỗi IFC: " + exception.Message;
                }
            }
            finally
            {
                // Cleanup runs on success, cancel and failure alike.
                if (jobDirectory != null)
                    TryDeleteJob(jobDirectory);
                lock (_stateGate)
                {
                    if (string.Equals(_requestKey, requestKey, StringComparison.Ordinal))
                        _loadTask = null;
                }
                // A final re-solve is always requested so the finished result, error or cancelled
                // status reaches the outputs.
                ScheduleRefresh();
            }
        }
        /// <summary>
        /// Reads the worker's binary file record by record, filling Meshes, Records and Info at the
        /// same index each time; Bake relies on Records[i] describing Meshes[i].
        /// </summary>
        static IfcLoadResult ReadMeshes(
            string path, double scale, CancellationToken cancellation)
        {
            var result = new IfcLoadResult();
            // A 1 MB buffer with sequential-scan hinting suits the single forward pass over a
            // possibly large file.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                IfcMeshFormat.ReadAndValidateHeader(reader);
                while (true)
                {
                    // Cancellation is checked once per record, so a superseded load stops between
                    // meshes.
                    cancellation.ThrowIfCancellationRequested();
                    IfcMeshRecord record = IfcMeshReader.ReadNext(reader);
                    // A null record marks the end of the file.
                    if (record == null) break;
                    Mesh mesh = BuildMesh(record);
                    // Scaling is skipped when the factor is within 1e-12 of 1, avoiding a
                    // pointless transform in the common metre-to-metre case.
                    if (Math.Abs(scale - 1.0) > 1e-12)
                        mesh.Transform(Transform.Scale(Point3d.Origin, scale));
                    result.Meshes.Add(mesh);
                    result.Records.Add(new IfcProductInfo(record.ProductLabel, record.IfcType,
                        record.Name, record.GlobalId, record.ImportStatus));
                    // Blank parts are dropped and a blank name becomes "#" plus the label, e.g.
                    // type IfcWall, no name, label 42, empty GlobalId, status Exact gives "IfcWall
                    // | #42 | Exact".
                    result.Info.Add(string.Join(" | ", new[] {
                        record.IfcType,
                        string.IsNullOrWhiteSpace(record.Name) ? "#" + record.ProductLabel : record.Name,
                        record.GlobalId,
                        record.ImportStatus }.Where(value => !string.IsNullOrWhiteSpace(value))));
                }
                return result;
            }
        }

        // The worker emits one indexed triangle list. Only triangles with
        // repeated indices or zero area are dropped; no closing triangles
        // are added.
        static Mesh BuildMesh(IfcMeshRecord record)
        {
            // Vertices arrive as a flat x,y,z array and indices as a flat triangle list, so both
            // lengths are divided by 3 for capacity.
            var mesh = new Mesh();
            mesh.Vertices.Capacity = record.Vertices.Length / 3;
            mesh.Faces.Capacity = record.Indices.Length / 3;
            for (int i = 0; i < record.Vertices.Length; i += 3)
                mesh.Vertices.Add(record.Vertices[i], record.Vertices[i + 1], record.Vertices[i + 2]);
            for (int i = 0; i < record.Indices.Length; i += 3)
            {
                int a = record.Indices[i];
                int b = record.Indices[i + 1];
                int c = record.Indices[i + 2];
                // A triangle is kept only if its three indices differ and its area is above the
                // threshold in TriangleIsDegenerate.
                if (a != b && b != c && c != a && !TriangleIsDegenerate(record.Vertices, a, b, c))
                    mesh.Faces.AddFace(a, b, c);
            }
            // A record with no surviving triangles throws, which fails the whole load in LoadAsync
            // rather than producing an empty mesh.
            if (mesh.Faces.Count == 0)
                throw new InvalidDataException("Mesh IFC không còn tam giác hợp lệ sau khi sửa.");
            // Welds coincident vertices, then removes vertices and faces left unused or collapsed
            // by the weld before normals are computed and the mesh is compacted.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            if (!mesh.IsValid)
                throw new InvalidDataException("Mesh IFC Rhino không hợp lệ.");
            return mesh;
        }

        /// <summary>
        /// Uses the squared length of the cross product of edges AB and AC, which is four times the
        /// squared area; a limit of 1e-24 means a cross-product length of at most 1e-12 in the
        /// worker's unscaled coordinates, e.g. collinear points (0,0,0), (1,0,0), (2,0,0) give 0
        /// and are rejected.
        /// </summary>
        static bool TriangleIsDegenerate(
            double[] vertices, int ia, int ib, int ic)
        {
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
            return nx * nx + ny * ny + nz * nz <= 1e-24;
        }

        /// <summary>
        /// Adds every mesh as a document object with IFC user strings on a per-status, per-type
        /// child layer of one root layer; any failure deletes the objects added so far and returns
        /// 0, otherwise it returns the count added.
        /// </summary>
        int Bake(IfcLoadResult result)
        {
            RhinoDoc document = RhinoDoc.ActiveDoc;
            if (document == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Không có Rhino document để Bake IFC.");
                return 0;
            }
            int root = EnsureLayer(document, "ObnoRix IFC", -1, System.Drawing.Color.FromArgb(70, 130, 180));
            // Caches layer indices for this bake so each type layer is looked up or created once.
            var typeLayers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var added = new List<Guid>(result.Meshes.Count);
            int baked = 0;
            try
            {
                for (int i = 0; i < result.Meshes.Count; i++)
                {
                    IfcProductInfo record = result.Records[i];
                    string layerType = LayerTypeFor(record);
                    string layerName = SafeLayerName(layerType);
                    if (!typeLayers.TryGetValue(layerName, out int layer))
                    {
                        layer = EnsureLayer(document, layerName, root, ColorFor(layerName));
                        typeLayers[layerName] = layer;
                    }
                    var attributes = new ObjectAttributes { LayerIndex = layer };
                    string objectName = !string.IsNullOrWhiteSpace(record.Name)
                        ? record.Name : record.IfcType + " #" + record.ProductLabel;
                    attributes.Name = objectName;
                    attributes.SetUserString("IFC.Type", record.IfcType);
                    attributes.SetUserString("IFC.GlobalId", record.GlobalId);
                    attributes.SetUserString("IFC.EntityLabel", record.ProductLabel.ToString());
                    attributes.SetUserString("IFC.ImportStatus", record.ImportStatus);
                    // A duplicate is added so the document owns its own copy and the component's
                    // output meshes stay untouched.
                    Guid objectId = document.Objects.AddMesh(result.Meshes[i].DuplicateMesh(), attributes);
                    // Rhino signals a rejected object with an empty Guid; throwing here sends
                    // control to the rollback below.
                    if (objectId == Guid.Empty)
                        throw new InvalidDataException("Rhino từ chối Bake IFC #" +
                            record.ProductLabel + " (" + record.IfcType + ").");
                    added.Add(objectId);
                    baked++;
                }
            }
            catch (Exception exception)
            {
                foreach (Guid objectId in added)
                {
                    // Each delete is attempted on its own so one failing delete does not stop the
                    // rest of the rollback.
                    try { document.Objects.Delete(objectId, true); }
                    catch { }
                }
                document.Views.Redraw();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Bake IFC đã được hoàn tác: " + exception.Message);
                return 0;
            }

            document.Views.Redraw();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Đã Bake " + baked.ToString("N0") + " IFC mesh.");
            return baked;
        }

        /// <summary>
        /// Exact products use the bare IFC type; metadata-only and recovered products get their own
        /// prefixes, and any other status, null included, lands under the review prefix that the
        /// Remark in SolveLicensedInstance points users to.
        /// </summary>
        static string LayerTypeFor(IfcProductInfo record)
        {
            switch (record.ImportStatus)
            {
                case "MetadataOnly": return "THÔNG TIN - " + record.IfcType;
                case "Exact": return record.IfcType;
                case "DirectRecovery": return "PHỤC HỒI - " + record.IfcType;
                default: return "CẦN KIỂM TRA - " + record.IfcType;
            }
        }

        /// <summary>
        /// Returns the index of the named layer under parent, creating it if absent; the path is
        /// built from the parent's own name, which matches the full path only because the root is
        /// top-level.
        /// </summary>
        static int EnsureLayer(
            RhinoDoc document, string name, int parent, System.Drawing.Color color)
        {
            string fullPath = parent < 0 ? name : document.Layers[parent].Name + "::" + name;
            int existing = document.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;
            var layer = new Layer { Name = name, Color = color };
            if (parent >= 0) layer.ParentLayerId = document.Layers[parent].Id;
            int index = document.Layers.Add(layer);
            // If Rhino refuses the new layer, the parent (or layer 0 for a top-level request) is
            // used so objects still get a valid layer.
            return index >= 0 ? index : Math.Max(parent, 0);
        }

        static string SafeLayerName(string value)
        {
            string result = string.IsNullOrWhiteSpace(value) ? "IFC" : value.Trim();
            // Colons are replaced because "::" separates levels in Rhino layer paths; line breaks
            // and tabs are replaced as well.
            foreach (char c in new[] { ':', ';', '\r', '\n', '\t' })
                result = result.Replace(c, '_');
            // Names longer than 80 characters are cut to 80.
            return result.Length <= 80 ? result : result.Substring(0, 80);
        }

        /// <summary>
        /// Derives each RGB channel from 7 bits of the case-insensitive hash, giving 70..197 per
        /// channel so layers are never near black or white; an existing layer keeps its colour
        /// because EnsureLayer returns it unchanged.
        /// </summary>
        static System.Drawing.Color ColorFor(string text)
        {
            int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(text);
            return System.Drawing.Color.FromArgb(70 + ((hash >> 16) & 127),
                70 + ((hash >> 8) & 127), 70 + (hash & 127));
        }
        void ScheduleProgressRefresh()
        {
            // If a refresh is already pending, this report only updates _status, which the pending
            // solve will read.
            if (Interlocked.Exchange(ref _progressRefreshPending, 1) == 1)
                return;
            try
            {
                // Document access and scheduling are marshalled to Rhino's UI thread because
                // progress callbacks arrive on worker threads.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    GH_Document document = OnPingDocument();
                    if (document == null)
                    {
                        // Without a document no solve can run, so the flag is released to let a
                        // later report try again.
                        Interlocked.Exchange(ref _progressRefreshPending, 0);
                        return;
                    }
                    // Coalesce progress refreshes through Grasshopper's scheduler.
                    document.ScheduleSolution(250, _ =>
                    {
                        // The flag is released just before expiring so reports arriving during the
                        // new solve can schedule the next one.
                        Interlocked.Exchange(ref _progressRefreshPending, 0);
                        ExpireSolution(false);
                    });
                }));
            }
            catch
            {
                // If marshalling fails the flag is released, otherwise progress refreshes would
                // stop for good.
                Interlocked.Exchange(ref _progressRefreshPending, 0);
            }
        }

        /// <summary>
        /// Requests a near-immediate re-solve after a load ends; unlike progress refreshes it is
        /// not coalesced, so the final state is always picked up.
        /// </summary>
        void ScheduleRefresh()
        {
            try
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    OnPingDocument()?.ScheduleSolution(5, _ => ExpireSolution(false));
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes empty lists when there is no result so downstream components see cleared outputs
        /// rather than stale data.
        /// </summary>
        static void SetOutputs(
            IGH_DataAccess dataAccess, IfcLoadResult result, string status)
        {
            dataAccess.SetDataList(0, result?.Meshes ?? Enumerable.Empty<Mesh>());
            dataAccess.SetDataList(1, result?.Info ?? Enumerable.Empty<string>());
            dataAccess.SetData(2, status);
        }

        static void TryDeleteJob(string directory)
        {
            try
            {
                // Deletion is limited to directories under the ObnoRixIfc temp root; the trailing
                // separator stops a sibling such as ObnoRixIfcX from matching.
                string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ObnoRixIfc"))
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The candidate is normalised the same way as the root so the prefix test compares
                // like with like.
                directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (directory.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch
            {
                // Best-effort cleanup in %TEMP%; stale files are harmless.
            }
        }

        public override void DocumentContextChanged(
            GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            // Unloading the document cancels any running load; the request key is kept, so the
            // load restarts on a later solve once _loadTask is cleared.
            if (context == GH_DocumentContext.Unloaded)
                CancelLoad();
        }
        /// <summary>
        /// Cancels and releases the current token without changing _requestKey; the running task
        /// then reports a cancelled status.
        /// </summary>
        void CancelLoad()
        {
            lock (_stateGate)
            {
                _loadCancellation?.Cancel();
                _loadCancellation?.Dispose();
                _loadCancellation = null;
            }
        }
        /// <summary>
        /// Cancels a running load when the component leaves its document, before the base class
        /// finishes removal.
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

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/IfcMeshComponent");
        /// <summary>
        /// Grasshopper stores this identifier in saved definitions to recreate the component, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("47234d0d-def6-49f9-a13d-f7d3aef9a0f0");

        /// <summary>
        /// Holds one load's output; Meshes, Records and Info are parallel lists filled together in
        /// ReadMeshes, and the counters are copied from the worker result in LoadAsync.
        /// </summary>
        sealed class IfcLoadResult
        {
            public List<Mesh> Meshes { get; } = new List<Mesh>();
            public List<IfcProductInfo> Records { get; } = new List<IfcProductInfo>();
            public List<string> Info { get; } = new List<string>();
            public string UnitNote { get; set; } = "";
            public int Skipped { get; set; }
            public int Products { get; set; }
            public int ExactProducts { get; set; }
            public int RecoveredProducts { get; set; }
            public int ReviewProducts { get; set; }
            public int MetadataProducts { get; set; }
            public string Summary { get; set; } = string.Empty;
        }

        /// <summary>
        /// Immutable per-mesh product data used by Bake for layer choice, object name and user
        /// strings.
        /// </summary>
        sealed class IfcProductInfo
        {
            public IfcProductInfo(int productLabel, string ifcType, string name,
                string globalId, string importStatus)
            {
                ProductLabel = productLabel;
                IfcType = ifcType;
                Name = name;
                GlobalId = globalId;
                ImportStatus = importStatus;
            }

            public int ProductLabel { get; }
            public string IfcType { get; }
            public string Name { get; }
            public string GlobalId { get; }
            public string ImportStatus { get; }
        }

        /// <summary>
        /// Invokes the callback synchronously on the reporting thread instead of posting to a
        /// captured context, so callbacks must do their own locking and UI marshalling.
        /// </summary>
        sealed class InlineProgress<T> : System.IProgress<T>
        {
            Action<T> report;
            public InlineProgress(Action<T> report) { this.report = report; }
            public void Report(T value) { report(value); }
        }
    }
}
