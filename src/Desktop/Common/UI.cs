using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Dialogs shown over the window the user works in.
/// </summary>
public static class UI
{
    /// <summary>The active window, else the main window.</summary>
    public static Window? ActiveWindow =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow
            : null;

    /// <summary>
    /// Shows a choice modally and returns the index of the button clicked, or -1 when the window
    /// was closed without a click.
    /// </summary>
    public static async Task<int> ShowChoice(string title, string message, IReadOnlyList<string> buttons, int cancelIndex)
    {
        var dialog = new ChoiceDialog(title, message, buttons, cancelIndex);
        return await dialog.ShowDialog<int?>(ActiveWindow!) ?? -1;
    }
}
