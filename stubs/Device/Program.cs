// Phone stand-in's start: opens the app on a data folder (and, when given, a server stand-in's
// address), prints the page it opened on and the tab titles, and exits 0.
using DienThoaiGia;

var thuMuc = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "TaoQRChuyenTien-dienthoai");
await DienThoai.ChayAsync(thuMuc, args.Length > 1 ? args[1] : null, async dt =>
{
    Console.WriteLine("Trang: " + dt.Window.Page!.GetType().Name);
    if (dt.Shell is { } shell)
        foreach (var tab in shell.Items.SelectMany(i => i.Items))
            Console.WriteLine("Tab: " + tab.Title);
    var trang = await dt.ChoTrangAsync(p => p.BindingContext != null);
    Console.WriteLine("Đang hiện: " + trang.GetType().Name);
});
return 0;
