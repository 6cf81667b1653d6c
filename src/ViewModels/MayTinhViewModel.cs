/*
 * A keypad calculator for entering an amount. Each key press is appended to the expression string,
 * which is evaluated with DataTable.Compute and shown in KetQua formatted with N0. SoTienCuoi
 * evaluates the expression again and multiplies it by 1000 when NhanNghin is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaoQRChuyenTien.ViewModels;

public partial class MayTinhViewModel : BaseViewModel
{
    [ObservableProperty] string bieuThuc = "";
    [ObservableProperty] string ketQua = "0";
    [ObservableProperty] bool nhanNghin = true;

    public MayTinhViewModel()
    {
        Title = "Máy tính";
    }

    /// <summary>
    /// Giá trị số tiền cuối cùng trả vào tạo QR
    /// </summary>
    public long SoTienCuoi
    {
        get
        {
            var val = TinhGiaTri();
            // For example, the expression "12.5" with NhanNghin true gives 12500.
            if (NhanNghin)
                val *= 1000;
            return (long)Math.Round(val);
        }
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    [RelayCommand]
    void Nhan(string ky)
    {
        BieuThuc += ky;
        TinhLai();
    }

    [RelayCommand]
    void Xoa()
    {
        if (BieuThuc.Length > 0)
            BieuThuc = BieuThuc[..^1];
        TinhLai();
    }

    [RelayCommand]
    void XoaHet()
    {
        // TinhLai is not called here because an empty expression would evaluate to 0 anyway.
        BieuThuc = "";
        KetQua   = "0";
    }

    // ── Tính toán ─────────────────────────────────────────────────────────────

    private void TinhLai()
    {
        var val = TinhGiaTri();
        // The "N0" format rounds to a whole number and adds the current culture's group
        // separators.
        KetQua = val.ToString("N0");
    }

    private double TinhGiaTri()
    {
        if (string.IsNullOrWhiteSpace(BieuThuc)) return 0;
        try
        {
            // Dùng DataTable.Compute cho biểu thức đơn giản: +, -, *, /
            var expr = BieuThuc.TrimEnd('+', '-', '*', '/', '.');
            if (string.IsNullOrEmpty(expr)) return 0;
            var dt = new System.Data.DataTable();
            var result = dt.Compute(expr, null);
            return Convert.ToDouble(result);
        }
        catch
        {
            // Any expression that Compute cannot evaluate gives 0.
            return 0;
        }
    }

    public void Bieuthuc_Set(string s)
    {
        BieuThuc = s;
        KetQua   = TinhGiaTri().ToString("N0");
    }
}
