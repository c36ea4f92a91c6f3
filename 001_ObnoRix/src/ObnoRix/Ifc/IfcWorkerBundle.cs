using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using JaldaTec.Contracts; // JaldaTec worker payload (shared across JaldaTec.gha + ObnoRix.gha)
using JaldaTec.Market;

namespace ObnoRix.Ifc
{
    /// <summary>
    /// Manages the JaldaTec IFC worker payload. The worker lives under
    /// %LocalAppData%\JaldaTec\payloads (shared with JaldaTec.gha — one download). On first use it is
    /// downloaded, SHA-256 verified and extracted safely.
    /// </summary>
    internal static class IfcWorkerBundle
    {
        private const string Version = "1.1.0";
        private const string PayloadSha256 = "54262f5976fc2c525ca8d2785897d403c8053b3d13f80e626151af60d07ecd23";
        private const string ArchiveName = "ifc-worker-1.1.0.zip";
        private static readonly SemaphoreSlim ExtractGate = new(1, 1);

        /// <summary>
        /// Returns the full path of jaldatec-ifc-worker.exe; a caller never gets a directory without
        /// the executable in it.
        /// </summary>
        public static async Task<string> EnsureExtractedAsync(IProgress<double>? progress, CancellationToken cancellation)
        {
            // Fast path outside the gate: a worker already present at the shared JaldaTec payloads
            // dir (or the legacy ObnoRix dir) is used without serializing on the gate or needing a
            // license server.
            var found = FindWorker(SharedTarget()) ?? FindWorker(LegacyTarget());
            if (found is not null) return found;

            await ExtractGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // Checked again under the gate because another caller may have finished extracting
                // while this one waited.
                found = FindWorker(SharedTarget()) ?? FindWorker(LegacyTarget());
                if (found is not null) return found;

                // Offline sideload: a ifc-worker-<ver>.zip placed next to the installed .gha (copied in by
                // the user) is accepted only when its SHA-256 matches the pinned hash —
                // manual provisioning never weakens verification.
                var sideloaded = LocateArchive();
                // A sideloaded archive takes priority over the network, so an offline machine
                // never reaches the server call.
                if (sideloaded is not null)
                    return ExtractSideloaded(sideloaded, cancellation);
                // Download from the license server, SHA-256 verified against the pinned hash.
                return await Task.Run(() => Download(progress, cancellation), cancellation).ConfigureAwait(false);
            }
            finally
            {
                ExtractGate.Release();
            }
        }

        private static string SharedRoot() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaTec", "payloads");

        // Shared with JaldaTec.gha — the shared path is preferred over the legacy ObnoRix one.
        private static string SharedTarget() => Path.Combine(SharedRoot(), "ifc-worker", Version);

        private static string LegacyTarget() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoRix", "IfcWorker", Version);

        private static string Download(IProgress<double>? progress, CancellationToken cancellation)
        {
            var store = new PayloadStore(SharedRoot(), ServerUrl(), null);
            var result = store.EnsurePinned("ifc-worker", Version, PayloadSha256, progress, cancellation);
            if (!result.Ok)
            {
                throw new InvalidOperationException(
                    $"Không lấy được IFC worker {Version}: {result.Message} (có thể chép tay {ArchiveName} vào thư mục cài ObnoRix để chạy offline).");
            }
            // The store may report success with a directory that lacks the executable; that case
            // is an error, not a null result.
            return FindWorker(result.Directory) ?? throw new InvalidDataException("Payload IFC thiếu jaldatec-ifc-worker.exe.");
        }

        private static string ServerUrl()
        {
            try { return ObnoRix.Helps.LicenseCenter.Instance.ServerUri.ToString(); }
            catch { return "https://payload-host.example"; }
        }

        /// <summary>Sideloaded worker archive beside the installed .gha: a user copies
        /// ifc-worker-1.1.0.zip here for offline provisioning.</summary>
        private static string? LocateArchive()
        {
            var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
            return new[]
                {
                    Path.Combine(asmDir, "payloads", ArchiveName),
                    Path.Combine(asmDir, ArchiveName),
                    Path.Combine(AppContext.BaseDirectory, "payloads", ArchiveName),
                }
                .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Installs a user-provided worker archive: SHA-256 must match the pinned PayloadSha256 and the same
        /// allowlist/zip-slip rules + extract-to-part atomic swap as the shared installer apply as download.
        /// </summary>
        private static string ExtractSideloaded(string archive, CancellationToken cancellation)
        {
            if (!string.Equals(Sha256(archive), PayloadSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Gói IFC worker đặt cạnh ObnoRix.gha không khớp mã băm của bản {Version}: sai bản hoặc file đã hỏng.");

            var root = SharedRoot();
            var target = SharedTarget();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Extraction goes to a unique sibling directory so a half-written tree is never seen
            // at the target path; it is moved into place only after the worker is found in it.
            var dest = target + ".part-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(dest);
            try
            {
                using (var zip = ZipFile.OpenRead(archive))
                {
                    // The trailing separator keeps a sibling such as "x.part-abc2" from passing
                    // the prefix test for "x.part-abc".
                    var destRoot = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (var entry in zip.Entries)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var p = Path.GetFullPath(Path.Combine(dest, entry.FullName));
                        // Any entry whose resolved path leaves the part directory aborts the whole
                        // extraction, and the catch below removes what was written.
                        if (!p.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Payload IFC chứa đường dẫn không an toàn.");
                        // An entry with an empty Name is a directory entry in the archive.
                        if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(p);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                            // overwrite is false, so a duplicate entry name in the archive throws
                            // instead of silently replacing the first copy.
                            entry.ExtractToFile(p, overwrite: false);
                        }
                    }
                }
                if (FindWorker(dest) is null)
                    throw new InvalidDataException("Payload IFC thiếu jaldatec-ifc-worker.exe.");
                // An existing target without a worker is cleared so the move below does not fail
                // on an existing directory.
                if (Directory.Exists(target))
                    TryDeleteDirectory(target, root);
                Directory.Move(dest, target);
            }
            catch
            {
                // Cleanup is limited to paths under the shared root; the original exception is
                // rethrown unchanged.
                TryDeleteDirectory(dest, root);
                throw;
            }
            return FindWorker(target) ?? throw new InvalidDataException("Không hoàn tất giải nén IFC worker.");
        }

        private static string Sha256(string path)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            // Lowercase hex without dashes; the comparison above ignores case anyway.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static string? FindWorker(string? directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
            // Searches subdirectories too, so the executable may sit in a nested folder of the
            // archive.
            return Directory.EnumerateFiles(directory, "jaldatec-ifc-worker.exe", SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>Deletes a temp/part dir only when it resolves strictly under the allowed root (safety net).</summary>
        private static void TryDeleteDirectory(string directory, string allowedRoot)
        {
            try
            {
                // Both paths get one trailing separator so the prefix check matches whole
                // directory names only.
                var rootFull = Path.GetFullPath(allowedRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var dirFull = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (dirFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) && Directory.Exists(directory))
                    Directory.Delete(directory, recursive: true);
            }
            catch { /* best effort */ }
        }
    }
}
