using SQLite;
using TaoQRChuyenTien.Models;

namespace TaoQRChuyenTien.Data;

/// <summary>
/// Kho dữ liệu SQLite của app: ngân hàng, tài khoản, QR đã tạo và nội dung mẫu.
/// Tài khoản và QR được điền tên, BIN và logo ngân hàng lúc đọc ra.
/// </summary>
public class DatabaseService
{
    /// <summary>File dữ liệu chính; sao lưu gửi lên server bản chép của file này.</summary>
    public static string DbPath => Path.Combine(FileSystem.AppDataDirectory, "DBMain.db");

    /// <summary>
    /// Holds the opening task rather than the connection, so calls arriving during the first open
    /// share one open; CloseAsync sets it back to null.
    /// </summary>
    private Task<SQLiteAsyncConnection>? _mo;

    /// <summary>Mở kết nối (và tạo bảng) ở lần dùng đầu, hoặc lần dùng đầu sau CloseAsync.</summary>
    private Task<SQLiteAsyncConnection> DbAsync() => _mo ??= MoAsync();

    private static async Task<SQLiteAsyncConnection> MoAsync()
    {
        var conn = new SQLiteAsyncConnection(DbPath);
        // Runs on every open, including the first after CloseAsync, so a file put in place by a
        // restore gets any tables it lacks.
        await conn.CreateTablesAsync<NganHang, TaiKhoanNganHang, QrDaTao, NoiDungChuyenTienMau>();
        return conn;
    }

    /// <summary>Đóng kết nối để phục hồi có thể ghi đè file dữ liệu.</summary>
    public async Task CloseAsync()
    {
        if (_mo == null) return;
        // Awaits before clearing, so a close during a still-running first open waits for that open
        // to finish. The next DbAsync call opens again.
        var conn = await _mo;
        _mo = null;
        await conn.CloseAsync();
    }

    // ── Ngân hàng ───────────────────────────────────────────────────────────
    public async Task<int> CountNganHangAsync() => await (await DbAsync()).Table<NganHang>().CountAsync();

    public async Task<List<NganHang>> GetNganHangsAsync() =>
        await (await DbAsync()).Table<NganHang>().OrderBy(x => x.TenVietTat).ToListAsync();

    /// <summary>Ngân hàng đã có (cùng Bin) được cập nhật, giữ Id và logo đã lưu; ngân hàng mới được thêm.</summary>
    public async Task UpsertNganHangsAsync(List<NganHang> ds)
    {
        var db = await DbAsync();
        // Grouped by Bin so that duplicate Bins already stored don't make ToDictionary throw; the
        // first stored row for a Bin wins.
        var daCo = (await db.Table<NganHang>().ToListAsync())
            .GroupBy(x => x.Bin).ToDictionary(g => g.Key, g => g.First());
        await db.RunInTransactionAsync(conn =>
        {
            foreach (var nh in ds)
            {
                if (daCo.TryGetValue(nh.Bin, out var cu))
                {
                    // Keeps the stored Id so Update hits the same row, and the stored logo path so
                    // the incoming item's value doesn't replace it.
                    nh.Id = cu.Id;
                    nh.LogoLocalPath = cu.LogoLocalPath;
                    conn.Update(nh);
                }
                else
                {
                    conn.Insert(nh);
                    // Recorded so a Bin repeated later in ds updates the row just inserted instead
                    // of inserting a second one.
                    daCo[nh.Bin] = nh;
                }
            }
        });
    }

    private async Task<Dictionary<int, NganHang>> BangNganHangAsync() =>
        (await (await DbAsync()).Table<NganHang>().ToListAsync()).ToDictionary(x => x.Id);

    /// <summary>
    /// A local logo file, once set, wins over the URL; an empty path counts as unset.
    /// </summary>
    private static string? Logo(NganHang nh) => string.IsNullOrEmpty(nh.LogoLocalPath) ? nh.LogoUrl : nh.LogoLocalPath;

    private async Task<List<TaiKhoanNganHang>> DienNganHangAsync(List<TaiKhoanNganHang> ds)
    {
        var bang = await BangNganHangAsync();
        // An account whose IdNganHang has no bank row keeps its bank fields as they were loaded.
        foreach (var tk in ds)
            if (bang.TryGetValue(tk.IdNganHang, out var nh))
                (tk.TenNganHang, tk.BinNganHang, tk.LogoNganHang) = (nh.TenVietTat, nh.Bin, Logo(nh));
        return ds;
    }

    private async Task<List<QrDaTao>> DienNganHangAsync(List<QrDaTao> ds)
    {
        var bang = await BangNganHangAsync();
        foreach (var qr in ds)
            if (bang.TryGetValue(qr.IdNganHang, out var nh))
                (qr.TenNganHang, qr.BinNganHang, qr.LogoNganHang) = (nh.TenVietTat, nh.Bin, Logo(nh));
        return ds;
    }

    // ── Tài khoản ngân hàng ─────────────────────────────────────────────────
    public async Task<List<TaiKhoanNganHang>> GetTaiKhoansAsync() =>
        await DienNganHangAsync(await (await DbAsync()).Table<TaiKhoanNganHang>()
            .OrderByDescending(x => x.LaMacDinh).ThenBy(x => x.Id).ToListAsync());

    public async Task<List<TaiKhoanNganHang>> TimTaiKhoanAsync(string tuKhoa)
    {
        // A null tuKhoa throws. A blank keyword matches every account because Contains("") is
        // true. Matching runs in memory after the fill, so bank names are searchable too.
        var kw = tuKhoa.Trim().ToLower();
        return (await GetTaiKhoansAsync()).Where(x =>
            x.SoTaiKhoan.ToLower().Contains(kw) ||
            x.ChuTaiKhoan.ToLower().Contains(kw) ||
            (x.GhiChu ?? "").ToLower().Contains(kw) ||
            (x.TenNganHang ?? "").ToLower().Contains(kw)).ToList();
    }

    public async Task<TaiKhoanNganHang?> GetTaiKhoanByIdAsync(int id) =>
        (await DienNganHangAsync(await (await DbAsync()).Table<TaiKhoanNganHang>()
            .Where(x => x.Id == id).ToListAsync())).FirstOrDefault();

    /// <summary>
    /// Id 0 means a new row; any other Id updates, and the count of changed rows is 0 if that row
    /// is gone.
    /// </summary>
    public async Task<int> SaveTaiKhoanAsync(TaiKhoanNganHang tk) =>
        tk.Id == 0 ? await (await DbAsync()).InsertAsync(tk) : await (await DbAsync()).UpdateAsync(tk);

    public async Task<int> DeleteTaiKhoanAsync(TaiKhoanNganHang tk) => await (await DbAsync()).DeleteAsync(tk);

    // ── QR đã tạo ───────────────────────────────────────────────────────────
    public async Task<List<QrDaTao>> GetQrDaTaosAsync() =>
        await DienNganHangAsync(await (await DbAsync()).Table<QrDaTao>()
            .OrderByDescending(x => x.NgayTao).ToListAsync());

    public async Task<List<QrDaTao>> TimQrAsync(string tuKhoa)
    {
        var kw = tuKhoa.Trim().ToLower();
        return (await GetQrDaTaosAsync()).Where(x =>
            x.SoTaiKhoan.ToLower().Contains(kw) ||
            (x.ChuTaiKhoan ?? "").ToLower().Contains(kw) ||
            (x.NoiDungChuyenTien ?? "").ToLower().Contains(kw) ||
            (x.MoTa ?? "").ToLower().Contains(kw) ||
            (x.Nhan ?? "").ToLower().Contains(kw) ||
            (x.TenNganHang ?? "").ToLower().Contains(kw)).ToList();
    }

    /// <summary>QR mẫu theo thứ tự SoThuTuMau.</summary>
    public async Task<List<QrDaTao>> GetQrMauAsync() =>
        await DienNganHangAsync(await (await DbAsync()).Table<QrDaTao>()
            .Where(x => x.LaMau).OrderBy(x => x.SoThuTuMau).ToListAsync());

    public async Task<QrDaTao?> GetQrByIdAsync(int id) =>
        (await DienNganHangAsync(await (await DbAsync()).Table<QrDaTao>()
            .Where(x => x.Id == id).ToListAsync())).FirstOrDefault();

    public async Task<int> SaveQrAsync(QrDaTao qr) =>
        qr.Id == 0 ? await (await DbAsync()).InsertAsync(qr) : await (await DbAsync()).UpdateAsync(qr);

    public async Task<int> DeleteQrAsync(QrDaTao qr) => await (await DbAsync()).DeleteAsync(qr);

    /// <summary>Ghi lại thời điểm chia sẻ QR lần cuối.</summary>
    public async Task UpdateLanShareAsync(int id)
    {
        var db = await DbAsync();
        // An id that no longer exists is ignored without error.
        var qr = await db.FindAsync<QrDaTao>(id);
        if (qr == null) return;
        // Local time, not UTC.
        qr.LanShareCuoi = DateTime.Now;
        await db.UpdateAsync(qr);
    }

    // ── Nội dung chuyển tiền mẫu ────────────────────────────────────────────
    public async Task<List<NoiDungChuyenTienMau>> GetNoiDungMauAsync() =>
        await (await DbAsync()).Table<NoiDungChuyenTienMau>().OrderBy(x => x.SoThuTu).ToListAsync();

    /// <summary>
    /// A soLuong of 0 gives an empty list.
    /// </summary>
    public async Task<List<NoiDungChuyenTienMau>> GetNoiDungMauTopAsync(int soLuong) =>
        await (await DbAsync()).Table<NoiDungChuyenTienMau>().OrderBy(x => x.SoThuTu).Take(soLuong).ToListAsync();

    public async Task<int> SaveNoiDungMauAsync(NoiDungChuyenTienMau m) =>
        m.Id == 0 ? await (await DbAsync()).InsertAsync(m) : await (await DbAsync()).UpdateAsync(m);

    public async Task<int> DeleteNoiDungMauAsync(NoiDungChuyenTienMau m) => await (await DbAsync()).DeleteAsync(m);
}
