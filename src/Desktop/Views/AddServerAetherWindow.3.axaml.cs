using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Base;

namespace v2rayN.Desktop.Views;

public partial class AddServerAetherWindow : WindowBase<AddServerAetherViewModel>
{
    /// <summary>
    /// Builds one option check box; bindings have no explicit source, so they resolve against the
    /// box's DataContext, which must supply Name and IsSelected.
    /// </summary>
    private CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        // A missing or non-Thickness "Margin4" resource leaves the default margin instead of
        // failing.
        if (this.TryFindResource("Margin4", out var margin) && margin is Thickness thickness)
        {
            checkBox.Margin = thickness;
        }
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return checkBox;
    }
}
