using System;
using System.Threading;

namespace JaldaTec.Contracts;

/// <summary>
/// Nguồn dữ liệu tác vụ của một module trên máy chủ. Hub chỉ nhìn thấy tiến độ và
/// bản đặt ở đâu — dữ liệu xếp theo thư mục phiên bản.
/// </summary>
public interface IModulePayload
{
    /// <summary>Dữ liệu đã sẵn sàng trên máy này hay chưa.</summary>
    bool IsReady(string payloadId);

    /// <summary>
    /// Tải nếu thiếu; trả về thư mục dữ liệu sẵn dùng. Gọi từ nền, không mở cửa sổ.
    /// </summary>
    PayloadResult Ensure(string payloadId, IProgress<double>? progress, CancellationToken cancel);

    /// <summary>
    /// Tải bản đã ghim, khớp <paramref name="expectedSha256"/> của đúng bản
    /// <paramref name="version"/>. Khác Ensure() — vốn tự lấy bản mới nhất của máy chủ
    /// rồi tự xác minh. Trả về thư mục dữ liệu sẵn dùng giống Ensure().
    /// </summary>
    PayloadResult EnsurePinned(
        string payloadId,
        string version,
        string expectedSha256,
        IProgress<double>? progress,
        CancellationToken cancel);
}

/// <summary>Kết quả bảo đảm dữ liệu cho một module.</summary>
public sealed class PayloadResult
{
    private PayloadResult(bool ok, string directory, string message)
    {
        Ok = ok;
        // Null is stored as an empty string, so callers never see null in Directory or Message.
        Directory = directory ?? "";
        Message = message ?? "";
    }

    /// <summary>Thành công; khi đó <see cref="Directory"/> là thư mục dữ liệu.</summary>
    public bool Ok { get; }

    /// <summary>Thư mục dữ liệu sẵn sàng (khi <see cref="Ok"/> là đúng).</summary>
    public string Directory { get; }

    /// <summary>Lý do thất bại, hiển thị cho người dùng.</summary>
    public string Message { get; }

    public static PayloadResult Ready(string directory) => new(true, directory, "");
    public static PayloadResult Failed(string message) => new(false, "", message);
}
