using ServiceLib.Base;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop.Manager;

/// <summary>
/// Opens the window of a view model modally over the active window.
/// </summary>
public class WindowDialog : IWindowDialog
{
    public async Task<bool> ShowDialogAsync<TViewModel>(TViewModel vm)
    {
        var window = vm switch
        {
            AetherKeysViewModel keys => new AetherKeysWindow { ViewModel = keys },
            _ => throw new ArgumentException($"No window for {typeof(TViewModel).Name}", nameof(vm))
        };
        return await window.ShowDialog<bool?>(UI.ActiveWindow!) ?? false;
    }
}
