using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives.Disposables;
using ServiceLib.Resx;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// One preset fill-in cell: an editable text entry wrapped by PresetFieldViewModel, with a button
/// that opens a menu of candidates to pick one from (replacing a held item asks first).
/// </summary>
public partial class PresetField : ReactiveUserControl<PresetFieldViewModel>
{
    private bool _isMultiline;

    public PresetField()
    {
        InitializeComponent();

        btnChoose.Click += (_, _) => OpenMenu();

        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.Text, v => v.txtValue.Text).DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.HeldName, v => v.txtHeld.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HeldName, v => v.txtHeld.IsVisible,
                name => !string.IsNullOrEmpty(name)).DisposeWith(disposables);

            var handler = new SingleReplaceableDisposable();
            handler.DisposeWith(disposables);

            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    ToolTip.SetTip(btnChoose, vm.ChooseTip);
                    AutomationProperties.SetName(btnChoose, vm.ChooseTip);

                    handler.Create(vm.ReplaceInteraction.RegisterHandler(async interaction =>
                    {
                        var (oldName, newName) = interaction.Input;
                        var index = await UI.ShowChoice(string.Format(ResUI.TbPresetReplaceTitle, oldName),
                            string.Format(ResUI.TbPresetReplaceMessage, oldName, newName),
                            [ResUI.TbPresetReplace, ResUI.TbCancel], 1);
                        // Only the first button, Replace, confirms.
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
            // Lines never wrap; in multi-line mode long lines scroll sideways instead.
            txtValue.TextWrapping = TextWrapping.NoWrap;
            txtValue.MinLines = value ? 3 : 1;
            txtValue.MaxLines = value ? 8 : 1;
            txtValue.Classes.Set("TextArea", value);
            ScrollViewer.SetVerticalScrollBarVisibility(txtValue, value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(txtValue, value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden);
        }
    }

    /// <summary>
    /// The pick button's menu: one item per candidate name, with a separator after the first;
    /// clicking an item picks that candidate.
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
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };
        for (var i = 0; i < vm.PickNames.Count; i++)
        {
            if (i == 1)
            {
                menu.Items.Add(new Separator());
            }

            // Each handler keeps its own index.
            var pick = i;
            var item = new MenuItem
            {
                Header = vm.PickNames[i]
            };
            item.Click += async (_, _) => await vm.ChooseAtAsync(pick);
            menu.Items.Add(item);
        }

        menu.Open(btnChoose);
    }
}
