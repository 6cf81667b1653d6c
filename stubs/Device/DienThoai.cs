// Phone stand-in: starts the app as the iOS AppDelegate does (MauiProgram.CreateMauiApp, the App's
// window) with stand-in handlers in place of a screen, answers alerts and prompts from queued
// answers, and lets a caller tap, type and read the controls as a person would.
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using TaoQRChuyenTien;

namespace DienThoaiGia;

/// <summary>An alert or prompt the screen showed.</summary>
public record HopThoai(string? TieuDe, string? NoiDung, string? Chap, string? Huy);

public sealed class DienThoai : IPlatformApplication
{
    public IServiceProvider Services { get; private set; } = null!;
    public IApplication Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public string ThuMuc { get; }

    // Những gì điện thoại đã được yêu cầu.
    public List<HopThoai> HopThoais { get; } = new();
    public Queue<object?> TraLoi { get; } = new();
    public List<ShareRequestBase> DaChiaSe { get; } = new();
    public List<string> DaMoTrinhDuyet { get; } = new();
    public List<EmailMessage> DaSoanMail { get; } = new();
    public List<string> DaGoi { get; } = new();
    public int SoLanMoCaiDat { get; set; }
    public string? AnhDeChon { get; set; }

    private DienThoai(string thuMuc) => ThuMuc = Directory.CreateDirectory(thuMuc).FullName;

    /// <summary>
    /// Installs the phone's services on the data folder, starts the app on the phone's main thread
    /// and runs the scenario there (a person's taps and reads). With a server address, the app's
    /// outside calls are pointed at it. Fails when the app crashed with an unhandled exception.
    /// </summary>
    public static async Task ChayAsync(string thuMuc, string? diaChiServer, Func<DienThoai, Task> kichBan)
    {
        var luong = new LuongChinh();
        try
        {
            await luong.ChayAsync(() => kichBan(KhoiDong(thuMuc, diaChiServer, luong)));
        }
        finally { luong.Dung(); }
        if (luong.LoiChuaXuLy.Count > 0) throw new AggregateException("App gặp lỗi không xử lý", luong.LoiChuaXuLy);
    }

    private static DienThoai KhoiDong(string thuMuc, string? diaChiServer, LuongChinh luong)
    {
        var dt = new DienThoai(thuMuc);
        CaiDat(typeof(Preferences), "SetDefault", new PreferencesGia(Path.Combine(dt.ThuMuc, "preferences.json")));
        CaiDat(typeof(FileSystem), "SetCurrent", new FileSystemGia(dt.ThuMuc));
        CaiDat(typeof(Share), "SetDefault", new ShareGia(dt));
        CaiDat(typeof(Browser), "SetDefault", new BrowserGia(dt));
        CaiDat(typeof(Email), "SetDefault", new EmailGia(dt));
        CaiDat(typeof(PhoneDialer), "SetDefault", new PhoneDialerGia(dt));
        CaiDat(typeof(Clipboard), "SetDefault", new ClipboardGia());
        CaiDat(typeof(MediaPicker), "SetDefault", new MediaPickerGia(dt));
        CaiDat(typeof(AppInfo), "SetCurrent", new AppInfoGia(dt));
        CaiDat(typeof(DeviceInfo), "SetCurrent", new DeviceInfoGia());
        DispatcherProvider.SetCurrent(luong);
        DocFileGia.CaiDat();

        if (diaChiServer != null)
        {
            var goc = diaChiServer.TrimEnd('/');
            TaoQRChuyenTien.Services.ApiService.BanksUrl = goc + "/v2/banks";
            TaoQRChuyenTien.Helpers.ApiConfig.BaseUrl = goc + "/api/";
        }

        // Như AppDelegate: MauiProgram.CreateMauiApp(), IPlatformApplication.Current, cửa sổ của App.
        var mauiApp = MauiProgram.CreateMauiApp();
        dt.Services = new DichVuGia(mauiApp.Services, dt);
        IPlatformApplication.Current = dt;
        var context = new MauiContext(dt.Services);
        dt.Application = dt.Services.GetRequiredService<IApplication>();
        dt.Window = (Window)dt.Application.CreateWindow(new ActivationState(context));
        dt.Window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page p and not NavigationPage && p.Handler is null) GanHandler(p, context);
        };
        var cuaSo = new CuaSoHandler();
        cuaSo.SetMauiContext(context);
        dt.Window.Handler = cuaSo;
        if (dt.Window.Page is { Handler: null } goc2 && goc2 is not NavigationPage) GanHandler(goc2, context);
        if (dt.Window.Page is Shell shell)
            shell.Navigated += (_, _) => HienTab(shell);
        ((IWindow)dt.Window).Created();
        ((IWindow)dt.Window).Activated();
        if (dt.Window.Page is Shell s) HienTab(s);
        return dt;
    }

    private static void CaiDat(Type lop, string tenHam, object giaTri) =>
        lop.GetMethod(tenHam, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, new[] { giaTri });

    private static void GanHandler(Page p, IMauiContext context)
    {
        var h = new TrangHandler();
        h.SetMauiContext(context);
        p.Handler = h;
    }

    /// <summary>A tab's page is built only when shown: build it for the current tab.</summary>
    private static void HienTab(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController c) c.GetOrCreateContent();
    }

    // ── Màn hình ─────────────────────────────────────────────────────────────

    public Shell? Shell => Window.Page as Shell;

    /// <summary>The page on top: the last modal, else the top of the navigation stack, else the root.</summary>
    public Page TrangHienTai
    {
        get
        {
            var nav = Window.Page!.Navigation;
            Page trang = nav.ModalStack.Count > 0 ? nav.ModalStack[^1] : Window.Page!;
            if (trang is Shell sh) trang = sh.CurrentPage;
            while (trang is NavigationPage np) trang = np.CurrentPage;
            return trang;
        }
    }

    /// <summary>Opens a tab by its title, as a tap on the tab bar does.</summary>
    public async Task<Page> MoTabAsync(string tieuDe)
    {
        var tab = Shell!.Items.SelectMany(i => i.Items).First(t => t.Title == tieuDe);
        Shell.CurrentItem = tab;
        HienTab(Shell);
        return await ChoTrangAsync(p => p.Title == tieuDe || ((IShellSectionController)tab).PresentedPage == p);
    }

    public async Task<T> ChoTrangAsync<T>() where T : Page => (T)await ChoTrangAsync(p => p is T);

    public async Task<Page> ChoTrangAsync(Func<Page, bool> dk)
    {
        await ChoAsync(() => dk(TrangHienTai));
        return TrangHienTai;
    }

    /// <summary>Waits until the condition holds (async work of the app goes on meanwhile).</summary>
    public static async Task ChoAsync(Func<bool> dk, int giay = 15)
    {
        var het = DateTime.UtcNow.AddSeconds(giay);
        while (!dk())
        {
            if (DateTime.UtcNow > het) throw new TimeoutException("Điện thoại giả: hết giờ chờ.");
            await Task.Delay(20);
        }
    }

    public Task ChoHopThoaiAsync(int soLuong) => ChoAsync(() => HopThoais.Count >= soLuong);

    // ── Tìm và chạm ──────────────────────────────────────────────────────────

    public static IEnumerable<T> Tim<T>(Element goc) where T : Element =>
        ((IVisualTreeElement)goc).GetVisualTreeDescendants().OfType<T>();

    /// <summary>The button with this text, else the first whose text holds it.</summary>
    public static Button Nut(Element goc, string chu) =>
        Tim<Button>(goc).FirstOrDefault(b => b.Text == chu) ?? Tim<Button>(goc).First(b => b.Text?.Contains(chu) == true);

    public static Label Nhan(Element goc, string chu) =>
        Tim<Label>(goc).First(l => l.Text != null && l.Text.Contains(chu));

    /// <summary>Taps a button: its Clicked and its Command, as a finger does.</summary>
    public static void Bam(Button nut) => nut.SendClicked();

    public static void Bam(Element goc, string chu) => Nut(goc, chu).SendClicked();

    /// <summary>Taps a view through its TapGestureRecognizer.</summary>
    public static void Cham(View v)
    {
        foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>())
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(g, new object?[] { v, null });
    }

    /// <summary>Taps a toolbar item by its text.</summary>
    public static void BamToolbar(Page trang, string chu) =>
        ((IMenuItemController)trang.ToolbarItems.First(t => t.Text.Contains(chu))).Activate();

    /// <summary>Builds the row a CollectionView shows for an item, as the screen would.</summary>
    public static View Dong(CollectionView cv, object item)
    {
        var v = (View)cv.ItemTemplate.CreateContent();
        v.BindingContext = item;
        v.Parent = cv;
        return v;
    }

    // ── Hộp thoại ───────────────────────────────────────────────────────────

    internal void TraLoiCanhBao(AlertArguments a)
    {
        lock (HopThoais) HopThoais.Add(new HopThoai(a.Title, a.Message, a.Accept, a.Cancel));
        object? tl;
        lock (TraLoi) tl = TraLoi.Count > 0 ? TraLoi.Dequeue() : true;
        a.SetResult(tl is true);
    }

    internal void TraLoiNhapLieu(PromptArguments a)
    {
        lock (HopThoais) HopThoais.Add(new HopThoai(a.Title, a.Message, a.Accept, a.Cancel));
        object? tl;
        lock (TraLoi) tl = TraLoi.Count > 0 ? TraLoi.Dequeue() : a.InitialValue;
        a.SetResult(tl as string);
    }
}

/// <summary>The app's services, with the screen's alert manager added.</summary>
sealed class DichVuGia(IServiceProvider goc, DienThoai dt) : IServiceProvider
{
    private static readonly Type KieuAlertManager =
        typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManager")!;
    private object? _alert;

    public object? GetService(Type serviceType)
    {
        if (serviceType == KieuAlertManager)
        {
            if (_alert == null)
            {
                _alert = DispatchProxy.Create(KieuAlertManager, typeof(AlertManagerGia));
                ((AlertManagerGia)_alert).DienThoai = dt;
            }
            return _alert;
        }
        return goc.GetService(serviceType);
    }
}

/// <summary>The screen's answer to alerts and prompts.</summary>
public class AlertManagerGia : DispatchProxy
{
    internal DienThoai DienThoai = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        switch (targetMethod?.Name)
        {
            case "RequestAlert": DienThoai.TraLoiCanhBao((AlertArguments)args![1]!); break;
            case "RequestPrompt": DienThoai.TraLoiNhapLieu((PromptArguments)args![1]!); break;
            case "RequestActionSheet": ((ActionSheetArguments)args![1]!).SetResult(((ActionSheetArguments)args[1]!).Cancel); break;
        }
        return null;
    }
}

sealed class CuaSoHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, CuaSoHandler>())
{
    protected override object CreatePlatformElement() => new();
}

sealed class TrangHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, TrangHandler>())
{
    protected override object CreatePlatformView() => new();
}
