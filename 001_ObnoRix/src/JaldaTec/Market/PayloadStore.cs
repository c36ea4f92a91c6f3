/*
 * Keeps versioned module data under a local root, with one folder per version at
 * <root>/<id>/<version>, fetched from the server's /api/payloads endpoints. Ensure picks the
 * highest installed version. It asks the server once per id per store instance whether a newer one
 * exists, and downloads it if so. EnsurePinned fetches one exact version and checks it against a
 * hash the caller supplies. Both download paths write a .zip.part file, compare its SHA-256 before
 * anything is unpacked, extract into a .part staging folder, and only then move that folder to the
 * version name. InstalledDirectory skips .part folders and empty ones, so an interrupted run is
 * never picked up as installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market;

/// <summary>
/// Tải và bung gói dữ liệu module từ máy chủ <c>/api/payloads</c>, kiểm tra SHA256 trước
/// khi giải nén. Mỗi phiên bản nằm trong thư mục riêng.
/// </summary>
public sealed class PayloadStore : IModulePayload
{
    /// <summary>
    /// Base folder: payload ids become subfolders holding one folder per version, while the
    /// .zip.part downloads sit directly in it.
    /// </summary>
    private readonly string _root;
    private readonly string _server;
    /// <summary>
    /// Called at the start of each network operation; the returned client is disposed in a using
    /// block when that operation ends.
    /// </summary>
    private readonly Func<HttpClient> _http;

    public PayloadStore(string root, string server, Func<HttpClient>? http = null)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("root is required", nameof(root));
        if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("server is required", nameof(server));
        _root = root;
        // Trailing slashes are dropped so the '/api/...' paths appended later do not produce a
        // double slash.
        _server = server.TrimEnd('/');
        // Without a factory, each operation gets a fresh HttpClient with a ten-minute timeout; the
        // version probe adds its own four-second limit on top.
        _http = http ?? (() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });
    }

    public bool IsReady(string payloadId)
    {
        // Looks only at the disk, never the network; any exception from building paths for an odd
        // id reports not ready instead of throwing.
        try { return InstalledDirectory(payloadId) is not null; }
        catch { return false; }
    }

    /// <summary>
    /// Dùng bản cài sẵn, và khi đã có bản, đi hỏi máy chủ xem có phiên bản mới hơn
    /// không — có thì tải về và dùng luôn. Máy chủ không tới được thì
    /// dùng luôn bản đang cài, không chặn model đang mở.
    /// </summary>
    public PayloadResult Ensure(string payloadId, IProgress<double>? progress, System.Threading.CancellationToken cancel)
    {
        // The id becomes both a folder name and a URL segment, so it is checked before any disk or
        // network access.
        if (!SafeSegment(payloadId)) return PayloadResult.Failed(UiText.L("Tên gói không hợp lệ."));
        try
        {
            var installed = InstalledDirectory(payloadId);
            // Nothing is installed yet, so the server's latest version is fetched, and there is no
            // fallback if that fails.
            if (installed is null) return Download(payloadId, progress, cancel);
            var current = Path.GetFileName(installed);
            // Only the first call per id on this instance actually probes; later calls get null
            // and keep the installed folder.
            if (NewerVersion(payloadId, current, cancel) is not null)
            {
                // Download asks the server for latest again rather than reusing the probed
                // version. Any failure other than cancellation falls back to the installed folder,
                // while cancellation reaches the outer catch and yields the cancelled failure.
                try { return Download(payloadId, progress, cancel); }
                catch (OperationCanceledException) { throw; }
                catch { return PayloadResult.Ready(installed); }
            }
            return PayloadResult.Ready(installed);
        }
        catch (OperationCanceledException) { return PayloadResult.Failed(UiText.L("Đã huỷ.")); }
        catch (Exception exception) { return PayloadResult.Failed(exception.Message); }
    }

    /// <summary>
    /// Ids already probed by this instance, compared case-insensitively so 'Abc' and 'abc' share
    /// one probe; the lock below keeps concurrent calls from racing on the set.
    /// </summary>
    private readonly HashSet<string> _probed = new(StringComparer.OrdinalIgnoreCase);

    // 4 giây là quá đủ cho máy chủ trả lời — quá rồi thì xem như không có,
    // dùng bản đang có.
    private const int ProbeSeconds = 4;

    /// <summary>
    /// Có phiên bản mới hơn trên máy chủ không. So từng phần theo số (2 nhỏ hơn 10),
    /// trả về phiên bản mới nếu có, null nếu không — máy chủ hỏng hay mạng rớt đều
    /// cho null, không được làm model đang mở bị chậm.
    /// </summary>
    private string? NewerVersion(string payloadId, string installed, System.Threading.CancellationToken cancel)
    {
        // Add returns false for an id seen before, so an id is marked probed even if the request
        // below fails, and it is not asked again later.
        lock (_probed)
        {
            // Một phiên làm việc chỉ hỏi máy chủ một lần cho mỗi gói.
            if (!_probed.Add(payloadId)) return null;
        }
        try
        {
            using var http = _http();
            // Linking to the caller's token means either a user cancel or the four-second limit
            // stops the request.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(ProbeSeconds));
            var url = $"{_server}/api/payloads/{Uri.EscapeDataString(payloadId)}/latest";
            using var response = http.GetAsync(url, timeout.Token).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return null;
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(body);
            var version = document.RootElement.GetProperty("version").GetString() ?? "";
            // A version that could not serve as a folder name is treated the same as no update.
            if (!SafeSegment(version)) return null;
            // Example: installed '1.9' and server '1.10' compare 9 < 10, so the server version
            // counts as newer; server '1.9.0' compares equal and returns null.
            if (CompareVersions(version, installed) <= 0) return null;
            // Có bản đó rồi thì không cần tải lại.
            return Directory.Exists(Path.Combine(_root, payloadId, version)) ? null : version;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch
        {
            // Covers timeouts, HTTP failures and JSON errors such as a missing 'version' property;
            // only a cancel from the caller's own token propagates, via the filter above.
            return null;
        }
    }

    /// <summary>
    /// Compares dot-separated parts as integers, treating a missing part as 0: '1.2' vs '1.10'
    /// gives -1, and '1.2' vs '1.2.0' gives 0. If any part on either side is not an integer, the
    /// whole strings are compared ordinally instead, as for '1.x' vs '1.2'.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var l = left.Split('.');
        var r = right.Split('.');
        for (var i = 0; i < Math.Max(l.Length, r.Length); i++)
        {
            int a = 0, b = 0;
            if (i < l.Length && !int.TryParse(l[i], out a)) return string.CompareOrdinal(left, right);
            if (i < r.Length && !int.TryParse(r[i], out b)) return string.CompareOrdinal(left, right);
            if (a != b) return a < b ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Fetches the server's latest metadata, then downloads, verifies and installs that version;
    /// errors are thrown rather than returned, and the callers turn them into a Failed result.
    /// Progress is reported only at 0.5 after the hash matches and at 1.0 once installed, with
    /// nothing during the transfer.
    /// </summary>
    private PayloadResult Download(string payloadId, IProgress<double>? progress, System.Threading.CancellationToken cancel)
    {
        using var http = _http();
        var metaUrl = $"{_server}/api/payloads/{Uri.EscapeDataString(payloadId)}/latest";
        string body;
        using (var metaResponse = http.GetAsync(metaUrl, cancel).GetAwaiter().GetResult())
        {
            metaResponse.EnsureSuccessStatusCode();
            body = metaResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var version = root.GetProperty("version").GetString() ?? "";
        // Lowercased so it compares with Sha256's lowercase output; only the length is checked
        // here, so a non-hex value simply never matches.
        var expected = (root.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
        if (!SafeSegment(version)) throw new InvalidOperationException(UiText.L("Máy chủ trả về phiên bản không hợp lệ."));
        if (expected.Length != 64) throw new InvalidOperationException(UiText.L("Máy chủ không kèm mã băm."));

        Directory.CreateDirectory(_root);
        // Written beside the payload folders as '<id>-<version>.zip.part'; FileMode.Create below
        // overwrites any leftover from an earlier interrupted attempt.
        var zipPath = Path.Combine(_root, $"{payloadId}-{version}.zip.part");
        var downloadUrl = $"{_server}/api/payloads/{Uri.EscapeDataString(payloadId)}/{Uri.EscapeDataString(version)}/download";
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using (var response = http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
        {
            response.EnsureSuccessStatusCode();
            using var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var destination = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
            source.CopyTo(destination, 81920);
        }

        // Verification happens before extraction, so a mismatched archive is deleted and never
        // unpacked.
        if (!Sha256(zipPath).Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(zipPath);
            throw new InvalidOperationException(UiText.L("Gói tải về không khớp mã băm — có thể hỏng đường truyền. Hãy thử lại."));
        }
        progress?.Report(0.5);

        var target = Path.Combine(_root, payloadId, version);
        var staging = target + ".part";
        // A staging folder left by an earlier failed extraction is wiped so its files do not mix
        // with this one.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Extract(zipPath, staging, cancel);
        // An existing folder of the same version is replaced; the move below puts new content
        // under the version name only after extraction fully succeeded.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        // Ensures <root>/<id> exists, since Directory.Move needs the destination's parent.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(staging, target);
        TryDelete(zipPath);
        progress?.Report(1.0);
        return PayloadResult.Ready(target);
    }

    /// <summary>
    /// Cùng cơ chế Download, nhưng không hỏi máy chủ phiên bản nào. Mã băm ghim và
    /// SHA-256 của gói tải về phải bằng nhau trước khi giải nén; bản đã có thì dùng luôn.
    /// </summary>
    public PayloadResult EnsurePinned(
        string payloadId,
        string version,
        string expectedSha256,
        IProgress<double>? progress,
        System.Threading.CancellationToken cancel)
    {
        // Both id and version become path segments, so both are checked before anything else.
        if (!SafeSegment(payloadId)) return PayloadResult.Failed(UiText.L("Tên gói không hợp lệ."));
        if (!SafeSegment(version)) return PayloadResult.Failed(UiText.L("Phiên bản gói không hợp lệ."));
        // Trimmed and lowercased first because IsSha256Hex accepts lowercase hex only; a value in
        // uppercase with surrounding spaces passes after this.
        var expected = (expectedSha256 ?? "").Trim().ToLowerInvariant();
        if (!IsSha256Hex(expected)) return PayloadResult.Failed(UiText.L("Mã băm ghim không hợp lệ."));
        try
        {
            var pinned = Path.Combine(_root, payloadId, version);
            // A non-empty folder for that exact version is returned as is: there is no network
            // access, and the unpacked files are not hashed again.
            if (HasContent(pinned)) return PayloadResult.Ready(pinned);
            return DownloadPinned(payloadId, version, expected, pinned, progress, cancel);
        }
        catch (OperationCanceledException) { return PayloadResult.Failed(UiText.L("Đã huỷ.")); }
        catch (Exception exception) { return PayloadResult.Failed(exception.Message); }
    }

    /// <summary>
    /// Runs the same sequence as Download minus the metadata request, but HTTP errors and a hash
    /// mismatch come back as Failed results instead of exceptions. Progress runs from 0 to 0.85
    /// during the transfer when Content-Length is known, reaches 0.90 after the hash check and 1.0
    /// once installed.
    /// </summary>
    private PayloadResult DownloadPinned(
        string payloadId,
        string version,
        string expected,
        string target,
        IProgress<double>? progress,
        System.Threading.CancellationToken cancel)
    {
        using var http = _http();
        Directory.CreateDirectory(_root);
        var zipPath = Path.Combine(_root, $"{payloadId}-{version}.zip.part");
        var downloadUrl = $"{_server}/api/payloads/{Uri.EscapeDataString(payloadId)}/{Uri.EscapeDataString(version)}/download";
        using (var response = http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
        {
            // Reports the status code, for example 404 for a version the server lacks, without
            // creating the .zip.part file.
            if (!response.IsSuccessStatusCode)
                return PayloadResult.Failed(string.Format(UiText.L("Máy chủ không có gói {0} bản {1} (HTTP {2})."), payloadId, version, (int)response.StatusCode));
            // This is null when the server sends no Content-Length; CopyWithProgress then copies
            // without reporting.
            var total = response.Content.Headers.ContentLength;
            using var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var destination = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
            CopyWithProgress(source, destination, total, progress, cancel);
        }
        if (!Sha256(zipPath).Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(zipPath);
            return PayloadResult.Failed(UiText.L("Gói tải về không khớp mã băm đã ghim — hỏng đường truyền, hoặc gói trên máy chủ đã bị đổi. Không giải nén."));
        }
        progress?.Report(0.90);
        var staging = target + ".part";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Extract(zipPath, staging, cancel);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(staging, target);
        TryDelete(zipPath);
        progress?.Report(1.0);
        return PayloadResult.Ready(target);
    }

    /// <summary>
    /// Copies in 80 KB chunks, checking the token before each read so a cancel stops mid-transfer
    /// and leaves a partial file for the next attempt to overwrite. The transfer maps onto 0..0.85
    /// of overall progress: with a total of 1,000,000 bytes, it reports 0.425 after 500,000 bytes.
    /// </summary>
    private static void CopyWithProgress(Stream source, Stream destination, long? total, IProgress<double>? progress, System.Threading.CancellationToken cancel)
    {
        var buffer = new byte[81920];
        long done = 0;
        double lastReported = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var read = source.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            destination.Write(buffer, 0, read);
            done += read;
            if (progress is null || !total.HasValue || total.Value <= 0) continue;
            var fraction = Math.Min(0.85, (double)done / total.Value * 0.85);
            // Reports only after at least one percentage point of movement, so a large file yields
            // about 85 reports rather than one per chunk.
            if (fraction - lastReported < 0.01) continue;
            lastReported = fraction;
            progress.Report(fraction);
        }
    }

    /// <summary>
    /// Counts files in any subfolder; a folder holding only empty subfolders counts as not
    /// installed.
    /// </summary>
    private static bool HasContent(string directory)
    {
        return Directory.Exists(directory) && Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length > 0;
    }

    /// <summary>
    /// Requires exactly 64 characters, digits and lowercase a–f only; uppercase input fails, which
    /// is why EnsurePinned lowercases first.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (value.Length != 64) return false;
        foreach (var c in value)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// Unpacks every entry into destination, resolving each entry's full path and throwing if it
    /// lands outside; a throw leaves a partial staging folder, which the callers delete before
    /// their next extraction.
    /// </summary>
    private static void Extract(string zipPath, string destination, System.Threading.CancellationToken cancel)
    {
        Directory.CreateDirectory(destination);
        var fullDestination = Path.GetFullPath(destination);
        // The trailing separator makes the prefix test exact: without it, a sibling folder such as
        // '1.0.partX' would still start with '…/1.0.part'.
        if (!fullDestination.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            fullDestination += Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            // Directory entries have an empty Name because their FullName ends in a slash; they
            // are created so that empty folders in the archive survive.
            if (string.IsNullOrEmpty(entry.Name)) // thư mục
            {
                var folder = Path.GetFullPath(Path.Combine(fullDestination, entry.FullName));
                if (!folder.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(UiText.L("Gói chứa đường dẫn ra ngoài thư mục đích."));
                Directory.CreateDirectory(folder);
                continue;
            }
            var path = Path.GetFullPath(Path.Combine(fullDestination, entry.FullName));
            // This is the same containment test used for folders: an entry such as '../x.dat'
            // resolves above the destination and aborts the whole extraction.
            if (!path.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(UiText.L("Gói chứa đường dẫn ra ngoài thư mục đích."));
            // Archives may list files without separate folder entries, so the parent folder is
            // created for each file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: true);
        }
    }

    /// <summary>
    /// Returns the full path of the highest-version subfolder of &lt;root&gt;/&lt;id&gt;, skipping
    /// '.part' staging folders and folders with no files, or null when none qualify. For example,
    /// '2', '10' and '10.part' give '10', because CompareVersions orders them numerically.
    /// </summary>
    private string? InstalledDirectory(string payloadId)
    {
        var family = Path.Combine(_root, payloadId);
        if (!Directory.Exists(family)) return null;
        string? best = null;
        foreach (var directory in Directory.GetDirectories(family))
        {
            if (directory.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
            if (Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length == 0) continue;
            if (best is null || CompareVersions(Path.GetFileName(directory), Path.GetFileName(best)) > 0)
                best = directory;
        }
        return best;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex digits without dashes, the
    /// form both download paths compare against.
    /// </summary>
    private static string Sha256(string path)
    {
        using var hash = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Accepts a value only if it can be a single folder name. It must not be blank, must contain
    /// no characters from GetInvalidFileNameChars (which include the path separators), and must
    /// contain no '..' anywhere, so '1.0..2' is rejected as well as '..'.
    /// </summary>
    private static bool SafeSegment(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && value != "." && value != ".." && !value.Contains("..", StringComparison.Ordinal);
    }

    /// <summary>
    /// Failures to delete are ignored; a leftover .zip.part is overwritten by FileMode.Create on
    /// the next download of the same id and version.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
