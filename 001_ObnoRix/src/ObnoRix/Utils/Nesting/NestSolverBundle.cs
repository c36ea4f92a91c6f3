/*
 * Resolves the path of the nesting solver executable through a fallback chain: an explicit path or
 * environment variable, then an already-extracted copy under the per-user payload root, then a
 * hash-checked zip beside the plugin assembly, and finally a pinned download through PayloadStore.
 * Locate drives the chain. Root and Target derive the versioned install folder, LocateArchive
 * finds the sideloaded zip, ExtractSideloaded verifies and unpacks it, and FindExe accepts the
 * executable either at a folder's top level or under a nestsolver subfolder. Extraction and
 * download run under one shared lock with a re-check, so callers in this process do not install
 * twice.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using JaldaTec.Contracts;
using JaldaTec.Market;

namespace ObnoRix.Utils.Nesting
{
    /// <summary>
    /// Tìm lõi xếp phôi nestsolver.exe: theo đường chỉ tay, bản đã giải nén, gói zip
    /// đặt cạnh plugin, hoặc tải bản đã ghim mã băm.
    /// </summary>
    public static class NestSolverBundle
    {
        public const string PayloadId = "nestsolver-20260927";
        public const string Version = "1.0.0";
        /// <summary>
        /// Lowercase hex SHA-256 that both the sideloaded zip and the downloaded payload must
        /// match; ExtractSideloaded compares it case-insensitively.
        /// </summary>
        public const string PayloadSha256 = "6754c6b9a584adc2747a1cd08b49e15d31ca186afeb288c176fbdb8f5fad2d9d";
        public const string ExecutableName = "nestsolver.exe";
        /// <summary>
        /// Built from the id and version, so a zip made for another version is never picked up by
        /// LocateArchive.
        /// </summary>
        private const string ArchiveName = PayloadId + "-" + Version + ".zip";
        /// <summary>
        /// One lock shared by every Locate call; it serialises extraction and download.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// When set, replaces the local application data root for every derived path: Root, Target
        /// and the PayloadStore root.
        /// </summary>
        public static string RootOverride;

        /// <summary>
        /// Returns the executable path or null, and sets note on every return to name the source
        /// used or the reason for null.
        /// </summary>
        public static string Locate(string explicitPath, bool allowDownload, IProgress<double> progress,
                                    CancellationToken cancel, out string note)
        {
            note = "";
            // An explicit path beats the environment variable; once either is given, no other
            // source is tried, even if the file is missing.
            string hint = string.IsNullOrWhiteSpace(explicitPath) ? Environment.GetEnvironmentVariable("OBNORIX_NESTSOLVER_EXE") : explicitPath;
            if (!string.IsNullOrWhiteSpace(hint))
            {
                // Strips whitespace, then surrounding double quotes, so a pasted quoted path
                // works.
                string chosen = hint.Trim().Trim('"');
                // A folder hint is searched with FindExe; if nothing is found, the default file
                // name is appended only so that the note shows where it looked.
                if (Directory.Exists(chosen)) chosen = FindExe(chosen) ?? Path.Combine(chosen, ExecutableName);
                if (!File.Exists(chosen)) { note = "Không thấy lõi ở '" + chosen + "'."; return null; }
                note = "lõi chỉ tay: " + chosen;
                return chosen;
            }

            // Fast path without the lock: an installed copy is used if the executable exists, and
            // its hash is not checked again.
            string target = Target();
            var found = FindExe(target);
            if (found != null) { note = "lõi " + PayloadId + " " + Version; return found; }
            lock (Gate)
            {
                // Re-check under the lock, because another thread may have finished extracting or
                // downloading while this one waited.
                found = FindExe(target);
                if (found != null) { note = "lõi " + PayloadId + " " + Version; return found; }
                try
                {
                    // A sideloaded zip wins over a download and is used even when allowDownload is
                    // false.
                    string archive = LocateArchive();
                    if (archive != null)
                    {
                        // Throws rather than returning null on a bad hash or a missing executable;
                        // the catch below turns IO and invalid-data errors into the note.
                        found = ExtractSideloaded(archive, cancel);
                        note = "lõi " + PayloadId + " " + Version + " (zip cạnh ObnoRix.gha)";
                        return found;
                    }
                    if (!allowDownload)
                    {
                        note = "Lõi xếp phôi chưa có trên máy — bật Run để tải "
                            + PayloadId + " " + Version + " (~27 MB, một lần), "
                            + "hoặc chép " + PayloadId + "-" + Version + ".zip vào thư mục cài ObnoRix, "
                            + "hoặc chỉ đường nestsolver.exe ở input Solver.";
                        return null;
                    }
                    // Reached only when downloads are allowed; the download is pinned to the same
                    // hash, and r.Directory, not Target, is then searched.
                    var store = new PayloadStore(Root(), ServerUrl());
                    var r = store.EnsurePinned(PayloadId, Version, PayloadSha256, progress, cancel);
                    if (!r.Ok) { note = "Không lấy được lõi " + PayloadId + ": " + r.Message; return null; }
                    found = FindExe(r.Directory);
                    note = found == null
                        ? "Gói " + PayloadId + " thiếu " + ExecutableName + "."
                        : "lõi " + PayloadId + " " + Version + " (vừa tải)";
                    return found;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    // Only I/O, invalid-data and access errors become a null result carrying their
                    // message; cancellation and other exceptions reach the caller.
                    note = ex.Message;
                    return null;
                }
            }
        }

        private static string Root() =>
            RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaTec", "payloads");

        /// <summary>
        /// Install layout is root, then PayloadId, then Version.
        /// </summary>
        private static string Target() => Path.Combine(Root(), PayloadId, Version);

        private static string ServerUrl()
        {
            // Any failure while reading the license server address falls back to a fixed default
            // address.
            try { return ObnoRix.Helps.LicenseCenter.Instance.ServerUri.ToString(); }
            catch { return "https://activation.example"; }
        }

        private static string LocateArchive()
        {
            // Uses the folder of the executing assembly, or the app base directory if the location
            // has no folder part.
            var dlls = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
            // Checks a payloads subfolder first, then the assembly folder itself; the first file
            // that exists wins.
            return new[]
            {
                Path.Combine(dlls, "payloads", ArchiveName),
                Path.Combine(dlls, ArchiveName),
            }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Checks the zip hash before writing anything, unpacks into a unique staging folder, and
        /// requires the executable to be present before moving staging into Target. On any failure
        /// the staging folder is removed and the exception rethrown.
        /// </summary>
        public static string ExtractSideloaded(string archive, CancellationToken cancel)
        {
            using (var sha = SHA256.Create())
            using (var hashStream = File.OpenRead(archive))
            {
                // BitConverter gives upper-case hex pairs joined by dashes, such as "AB-CD".
                // Stripping the dashes and lowering the case gives "abcd", the same form as
                // PayloadSha256.
                string actual = BitConverter.ToString(sha.ComputeHash(hashStream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, PayloadSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Gói lõi xếp phôi '" + Path.GetFileName(archive)
                        + "' không khớp mã băm của " + PayloadId + " " + Version + ": sai bản hoặc file hỏng.");
            }
            string target = Target();
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A random suffix keeps staging folders from concurrent or earlier failed attempts
            // apart, and placing staging beside target keeps the final move on the same volume.
            string staging = target + ".part-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            try
            {
                // Zip Slip: so với tiền tố có dấu phân cách ở cuối, để thư mục anh em
                // trùng phần đầu tên không lọt qua StartsWith.
                string prefix = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
                using (var zip = ZipFile.OpenRead(archive))
                    foreach (var entry in zip.Entries)
                    {
                        // Cancellation is checked once per entry; throwing here lands in the
                        // catch, which deletes the partial staging folder.
                        cancel.ThrowIfCancellationRequested();
                        // Resolving to a full path collapses any ".." segments before the prefix
                        // check.
                        string dst = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!dst.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Gói lõi xếp phôi chứa đường dẫn không an toàn.");
                        // An entry with an empty Name is a folder entry, since its FullName ends
                        // in a separator, so it only creates the folder.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(dst);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // With overwrite false, a name repeated in the zip throws IOException
                        // instead of silently replacing the first file.
                        entry.ExtractToFile(dst, overwrite: false);
                    }
                // Lõi có thể nằm ngay gốc gói hoặc trong thư mục con nestsolver/.
                if (FindExe(staging) == null)
                    throw new InvalidDataException("Gói lõi xếp phôi thiếu " + ExecutableName + ".");
                // An existing target, such as an install lacking the executable, is deleted first
                // because Directory.Move fails when the destination exists.
                if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
                Directory.Move(staging, target);
            }
            catch
            {
                // An IOException during cleanup is ignored, so the original exception is the one
                // rethrown.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
                catch (IOException) { }
                throw;
            }
            // Resolves the path again inside the moved folder, since the executable may sit at the
            // top level or under nestsolver.
            return FindExe(target) ?? throw new InvalidDataException("Không hoàn tất giải nén lõi xếp phôi.");
        }

        /// <summary>
        /// Returns null for a null, empty or missing folder; otherwise returns the top-level
        /// executable, else the one under a nestsolver subfolder, else null.
        /// </summary>
        private static string FindExe(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
            string direct = Path.Combine(directory, ExecutableName);
            return File.Exists(direct)
                ? direct
                : (File.Exists(Path.Combine(directory, "nestsolver", ExecutableName))
                    ? Path.Combine(directory, "nestsolver", ExecutableName) : null);
        }
    }
}
