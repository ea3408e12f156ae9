using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// One preset fill-in cell: an editable text entry wrapped by PresetFieldViewModel,
/// with a button that opens a menu of candidates to pick one from (replacing a held
/// item asks for confirmation first). <br />
/// XAML: PresetField.xaml
/// </summary>
public partial class PresetField
{
    private bool _showsText = true;
    private bool _isMultiline;

    public PresetField()
    {
        InitializeComponent();

        btnChoose.Click += (_, _) => OpenMenu();

        this.WhenActivated(disposables =>
        {
            // the typed value flows back to the view model
            this.Bind(ViewModel, vm => vm.Text, v => v.txtValue.Text).DisposeWith(disposables);

            // label for the picked item
            this.OneWayBind(ViewModel, vm => vm.HeldName, v => v.txtHeld.Text).DisposeWith(disposables);
            // An empty or null name collapses the marker so it takes no space.
            this.OneWayBind(ViewModel, vm => vm.HeldName, v => v.txtHeld.Visibility,
                name => string.IsNullOrEmpty(name) ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposables);

            // tooltip + confirm dialog for the pick button
            var handler = new SingleReplaceableDisposable();
            handler.DisposeWith(disposables);

            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    // These are set again on every ViewModel change, so the tooltip and accessible
                    // name follow the current view model.
                    btnChoose.ToolTip = vm.ChooseTip;
                    AutomationProperties.SetName(btnChoose, vm.ChooseTip);

                    // This registration is held by handler, which is disposed with the activation.
                    handler.Create(vm.ReplaceInteraction.RegisterHandler(interaction =>
                    {
                        var (oldName, newName) = interaction.Input;
                        var index = UI.ShowChoice(string.Format(ResUI.TbPresetReplaceTitle, oldName),
                            string.Format(ResUI.TbPresetReplaceMessage, oldName, newName),
                            [ResUI.TbPresetReplace, ResUI.TbCancel], 1);
                        // Only the first button, Replace, confirms. Any other index gives false.
                        interaction.SetOutput(index == 0);
                    }));
                })
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Whether the field is a multi-line entry rather than a single-line one.
    /// </summary>
    public bool IsMultiline
    {
        get => _isMultiline;
        set
        {
            _isMultiline = value;
            txtValue.AcceptsReturn = value;
            // Lines never wrap in either mode. In multi-line mode long lines scroll sideways
            // instead.
            txtValue.TextWrapping = TextWrapping.NoWrap;
            txtValue.MinLines = value ? 3 : 1;
            txtValue.MaxLines = value ? 8 : 1;
            txtValue.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            txtValue.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
            // FindResource throws if the style key cannot be found from this control.
            txtValue.Style = (Style)FindResource(value ? "MyOutlinedTextBox" : "DefTextBox");
        }
    }

    /// <summary>
    /// Whether the editable text entry is shown. Default true.
    /// </summary>
    public bool ShowsText
    {
        get => _showsText;
        set
        {
            _showsText = value;
            txtValue.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(txtHeld, value ? 1 : 0);
            // textless: the held-item marker moves up into the first row
            Grid.SetColumn(txtHeld, value ? 0 : 2);
            Grid.SetColumnSpan(txtHeld, value ? 3 : 1);
            txtHeld.VerticalAlignment = value ? VerticalAlignment.Top : VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// The pick button's dropdown: one item per candidate name, with a separator
    /// after the first; clicking an item picks that candidate.
    /// </summary>
    private void OpenMenu()
    {
        var vm = ViewModel;
        if (vm == null)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = btnChoose,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Style = (Style)FindResource("DefContextMenu")
        };
        // An empty PickNames list still opens a menu, just with no items.
        for (var i = 0; i < vm.PickNames.Count; i++)
        {
            // The separator goes before the second item, so it sits after the first. With zero or
            // one name, no separator is added.
            if (i == 1)
            {
                menu.Items.Add(new Separator());
            }

            // Copy the index so that each click handler keeps its own candidate. A C# for loop
            // shares one variable across iterations, so capturing i would make every item pick the
            // same index.
            var pick = i;
            var item = new MenuItem
            {
                Header = vm.PickNames[i]
            };
            item.Click += async (_, _) => await vm.ChooseAtAsync(pick);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }
}
