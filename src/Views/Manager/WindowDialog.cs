using System.Windows;
using ServiceLib.Base;
using ServiceLib.ViewModels;
using v2rayN.Common;
using v2rayN.Views;

namespace v2rayN.Manager;

/// <summary>
/// Opens the window that belongs to a view model modally over the active window: AetherKeysWindow for
/// AetherKeysViewModel.
/// </summary>
public class WindowDialog : IWindowDialog
{
    public Task<bool> ShowDialogAsync<TViewModel>(TViewModel vm)
    {
        Window window = vm switch
        {
            AetherKeysViewModel keys => new AetherKeysWindow { ViewModel = keys },
            _ => throw new NotSupportedException($"No window shows {typeof(TViewModel).Name}.")
        };
        window.Owner = UI.ActiveWindow();
        return Task.FromResult(window.ShowDialog() == true);
    }
}
