// Phone stand-in: the phone's own services (Essentials) for the app running headless. Each one keeps
// its data under the data folder or records what the app asked of it, so tests can read it back.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace DienThoaiGia;

/// <summary>Preferences kept in a JSON file in the data folder.</summary>
sealed class PreferencesGia(string file) : IPreferences
{
    private readonly Dictionary<string, string> _data =
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))! : new();

    private static string Khoa(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    private void Luu()
    {
        lock (_data) File.WriteAllText(file, JsonSerializer.Serialize(_data));
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_data) return _data.ContainsKey(Khoa(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_data) _data.Remove(Khoa(key, sharedName));
        Luu();
    }

    public void Clear(string? sharedName = null)
    {
        // sharedName is ignored here and every key is cleared, unlike MAUI, which clears only the
        // named shared set.
        lock (_data) _data.Clear();
        Luu();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_data)
        {
            if (value is null) _data.Remove(Khoa(key, sharedName));
            else _data[Khoa(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
        Luu();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_data)
        {
            if (!_data.TryGetValue(Khoa(key, sharedName), out var s)) return defaultValue;
            var kieu = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(s, kieu, CultureInfo.InvariantCulture);
        }
    }
}

sealed class FileSystemGia(string thuMuc) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(thuMuc, "Cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(thuMuc, "AppData")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

sealed class ShareGia(DienThoai dt) : IShare
{
    public Task RequestAsync(ShareTextRequest request) { dt.DaChiaSe.Add(request); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { dt.DaChiaSe.Add(request); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) { dt.DaChiaSe.Add(request); return Task.CompletedTask; }
}

sealed class BrowserGia(DienThoai dt) : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        dt.DaMoTrinhDuyet.Add(uri.ToString());
        return Task.FromResult(true);
    }
}

sealed class EmailGia(DienThoai dt) : IEmail
{
    /// <summary>
    /// Always true here; MAUI reports whether the device can compose mail.
    /// </summary>
    public bool IsComposeSupported => true;
    public Task ComposeAsync(EmailMessage? message) { dt.DaSoanMail.Add(message!); return Task.CompletedTask; }
}

sealed class PhoneDialerGia(DienThoai dt) : IPhoneDialer
{
    public bool IsSupported => true;
    public void Open(string number) => dt.DaGoi.Add(number);
}

sealed class ClipboardGia : IClipboard
{
    private string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>Hands back the photo that was put in front of it (DienThoai.AnhDeChon), or null (cancel).</summary>
sealed class MediaPickerGia(DienThoai dt) : IMediaPicker
{
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) =>
        Task.FromResult(dt.AnhDeChon is { } p ? new FileResult(p) : null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
        Task.FromResult(dt.AnhDeChon is { } p ? new List<FileResult> { new(p) } : new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

sealed class AppInfoGia(DienThoai dt) : IAppInfo
{
    public string PackageName => "com.nornetro.taoqrchuyentien";
    public string Name => "Tạo QR Chuyển tiền";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public void ShowSettingsUI() => dt.SoLanMoCaiDat++;
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class DeviceInfoGia : IDeviceInfo
{
    /// <summary>A platform of its own, not iOS: the restore's Environment.Exit must not end a run.</summary>
    public static readonly DevicePlatform NenTang = DevicePlatform.Create("DienThoaiGia");
    public string Model => "DienThoaiGia";
    public string Manufacturer => "DienThoaiGia";
    public string Name => "Điện thoại giả";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public DevicePlatform Platform => NenTang;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>
/// The phone's main (UI) thread: one thread that runs posted work in order. The app, its awaits and
/// the dispatcher all come back to it, as on a phone.
/// </summary>
sealed class LuongChinh : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _hang = new();
    private readonly Thread _luong;
    public List<Exception> LoiChuaXuLy { get; } = new();

    public LuongChinh()
    {
        _luong = new Thread(Chay) { IsBackground = true, Name = "DienThoaiGia-UI" };
        _luong.Start();
    }

    private void Chay()
    {
        SetSynchronizationContext(this);
        foreach (var (viec, trangThai) in _hang.GetConsumingEnumerable())
        {
            try { viec(trangThai); }
            catch (Exception ex) { LoiChuaXuLy.Add(ex); Console.Error.WriteLine(ex); }
        }
    }

    public void Dung() => _hang.CompleteAdding();

    /// <summary>Work posted after the run ended is dropped, as on a closed app.</summary>
    public override void Post(SendOrPostCallback d, object? state)
    {
        try { _hang.Add((d, state)); }
        catch (InvalidOperationException) { }
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired) { d(state); return; }
        using var xong = new ManualResetEventSlim();
        Post(_ => { try { d(state); } finally { xong.Set(); } }, null);
        xong.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs an async piece of work on the main thread and ends when it ends.</summary>
    public Task ChayAsync(Func<Task> viec)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await viec(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _luong;
    public bool Dispatch(Action action) { Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    /// <summary>
    /// Throws here, unlike MAUI dispatchers, which return a working timer, so app code that makes
    /// timers fails under this stub.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    public IDispatcher GetForCurrentThread() => this;
}

/// <summary>
/// The phone's file reading: on plain net10.0, FileBase.OpenReadAsync (the picked photo's stream)
/// has no platform part, so the stand-in supplies it as a file read.
/// </summary>
static class DocFileGia
{
    private static bool _daCai;

    public static void CaiDat()
    {
        if (_daCai) return;
        _daCai = true;
        var goc = typeof(FileBase).GetMethod("PlatformOpenReadAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        new HarmonyLib.Harmony("DienThoaiGia").Patch(goc, prefix: new HarmonyLib.HarmonyMethod(typeof(DocFileGia), nameof(Doc)));
    }

    private static bool Doc(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
