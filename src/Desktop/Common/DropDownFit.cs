using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Lets a combo box's drop-down grow to its widest entry.
/// </summary>
public static class DropDownFit
{
    /// <summary>
    /// The drop-down is as wide as its measured entries, but the default panel measures only the
    /// entries in view; a plain stack panel measures them all.
    /// </summary>
    public static void Attach(ComboBox comboBox)
    {
        comboBox.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel());
    }
}
