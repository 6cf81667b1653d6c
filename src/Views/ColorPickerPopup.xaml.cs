/*
 * A popup for choosing an RGB color, with a row of quick-pick swatches, three channel values R, G
 * and B bound to the view, and a hex string kept in step with them. Changing a channel raises its
 * notification and redraws the preview, which rewrites the hex. Setting the hex parses it and
 * pushes the values back into the channels, with the _updating flag stopping the echo. Choose
 * stores the hex in MauDaChon before closing, and Cancel leaves it null.
 */
using System.ComponentModel;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;

namespace TaoQRChuyenTien.Views;

public partial class ColorPickerPopup : Popup, INotifyPropertyChanged
{
    private static readonly string[] MauNhanh = new[]
    {
        "#000000", "#FFFFFF", "#FF0000", "#28A745", "#1B7A3D", "#558ED5",
        "#F0AD4E", "#DC3545", "#6F42C1", "#17A2B8", "#FD7E14", "#20C997"
    };

    /// <summary>
    /// Channels are held on a 0–255 scale, converted from Color's 0–1 components.
    /// </summary>
    private double _r, _g, _b;
    private bool _updating; // tránh đệ quy RGB ↔ Hex
    private string _hexMau = "#000000";

    public ColorPickerPopup(string mauBanDau)
    {
        InitializeComponent();
        TaoBangMau();

        // Khởi tạo từ màu bắt đầu, trước khi gắn binding để các thanh trượt đọc đúng giá trị
        var m = ParseColor(mauBanDau ?? "#000000");
        // For example, "#FF8000" gives components 1, 0.502 and 0, which become 255, 128 and 0.
        _r = m.Red * 255; _g = m.Green * 255; _b = m.Blue * 255;
        CapNhatXemTruoc();
        BindingContext = this;
    }

    public double R { get => _r; set { _r = value; OnChanged(); } }
    public double G { get => _g; set { _g = value; OnChanged(); } }
    public double B { get => _b; set { _b = value; OnChanged(); } }

    public string HexMau
    {
        get => _hexMau;
        set
        {
            _hexMau = value;
            // Values pushed back by the binding while the preview rewrites the hex stop here, so
            // they are not parsed again.
            if (_updating) return;
            try
            {
                // Text that cannot be parsed becomes black through ParseColor, so the channels
                // reset to 0.
                var m = ParseColor(value);
                _updating = true;
                // With the flag set, OnChanged only raises notifications, and the preview is
                // redrawn once afterwards.
                R = m.Red * 255; G = m.Green * 255; B = m.Blue * 255;
                _updating = false;
                CapNhatXemTruoc();
            }
            catch { }
        }
    }

    private void TaoBangMau()
    {
        foreach (var hex in MauNhanh)
        {
            var vien = new Border
            {
                BackgroundColor = Color.FromArgb(hex),
                WidthRequest = 36,
                HeightRequest = 36,
                Margin = 4,
                Stroke = Color.FromArgb("#cccccc"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 6 }
            };

            var bamVao = new TapGestureRecognizer();
            // The swatch goes through the HexMau setter, so the channels and the preview follow
            // it.
            bamVao.Tapped += (_, _) => HexMau = hex;
            vien.GestureRecognizers.Add(bamVao);
            BangMau.Children.Add(vien);
        }
    }

    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (!_updating) CapNhatXemTruoc();
    }

    private void CapNhatXemTruoc()
    {
        // The casts truncate, so 127.9 becomes 127.
        var c = Color.FromRgb((int)_r, (int)_g, (int)_b);
        XemTruoc.Color = c;
        // Cập nhật hex không kích hoạt đệ quy
        _updating = true;
        _hexMau = ToHex(c);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HexMau)));
        _updating = false;
    }

    private static Color ParseColor(string hex)
    {
        try { return Color.FromArgb(hex); } catch { return Colors.Black; }
    }

    /// <summary>
    /// Alpha is dropped. Components 1, 0.5 and 0 give "#FF7F00".
    /// </summary>
    private static string ToHex(Color c) =>
        $"#{(int)(c.Red * 255):X2}{(int)(c.Green * 255):X2}{(int)(c.Blue * 255):X2}";

    // ===== Kết quả =====
    public string? MauDaChon { get; private set; }

    private async void OnChon(object? sender, EventArgs e)
    {
        MauDaChon = ToHex(Color.FromRgb((int)_r, (int)_g, (int)_b));
        await CloseAsync();
    }

    private async void OnHuy(object? sender, EventArgs e)
    {
        MauDaChon = null;
        await CloseAsync();
    }

    /// <summary>
    /// Hides the inherited event and is the one this class raises.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
}
