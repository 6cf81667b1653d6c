/*
 * Shared base for view models that gives them an observable busy flag and title, plus static
 * dialog helpers that show alerts and confirmations through the UI.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Dispatching;

namespace TaoQRChuyenTien.ViewModels;

public partial class BaseViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _title;

    protected static IDispatcher Dispatcher => Application.Current!.Dispatcher;

    protected static Task AlertAsync(string title, string message, string cancel = "OK")
    {
        // If no Shell exists, the null-conditional yields null and the dialog goes to the first
        // window's page instead.
        return Shell.Current?.DisplayAlert(title, message, cancel) ??
               Application.Current!.Windows[0].Page!.DisplayAlert(title, message, cancel);
    }

    protected static Task<bool> ConfirmAsync(string title, string message, string accept = "Đồng ý", string cancel = "Hủy")
    {
        return Shell.Current?.DisplayAlert(title, message, accept, cancel) ??
               Application.Current!.Windows[0].Page!.DisplayAlert(title, message, accept, cancel);
    }
}
