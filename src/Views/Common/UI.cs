using System.Windows;
using v2rayN.Views;

namespace v2rayN.Common;

/// <summary>
/// Dialogs shown modally over the active window.
/// </summary>
public static class UI
{
    /// <summary>
    /// Shows <see cref="ChoiceDialog"/> and returns the index of the button clicked, or -1 when the window
    /// was closed without a click.
    /// </summary>
    /// <param name="cancelIndex">The button that Escape clicks; -1 for none.</param>
    public static int ShowChoice(string title, string message, IReadOnlyList<string> buttons, int cancelIndex)
    {
        var dialog = new ChoiceDialog(title, message, buttons, cancelIndex) { Owner = ActiveWindow() };
        dialog.ShowDialog();
        return dialog.Choice;
    }

    /// <summary>
    /// The program's window that has the focus, or null when none has.
    /// </summary>
    internal static Window? ActiveWindow() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
}
