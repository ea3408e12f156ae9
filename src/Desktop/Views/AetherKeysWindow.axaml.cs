/*
 * Connects an AetherKeysViewModel to the controls of an Avalonia window through ReactiveUI
 * bindings. The bindings are made each time the window is activated and are disposed when it is
 * deactivated. Child preset and log controls receive sub-view-models, combo boxes get their option
 * lists from the current view model, and text, toggles and selection are bound both ways.
 * Visibility and enabled state follow the flags Fragment, Ech, IsRenewing, NotRenewing, Blocked,
 * CoreAvailable, CommandIsCustom and ExitNode.IsFreedom. Closing the window calls OnClosed on the
 * view model, and three buttons run view-model commands.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Base;

namespace v2rayN.Desktop.Views;

public partial class AetherKeysWindow : WindowBase<AetherKeysViewModel>
{
    public AetherKeysWindow()
    {
        InitializeComponent();

        // This handler is attached once in the constructor, outside the activation scope, so
        // deactivation does not remove it; the null-conditional skips OnClosed when no view model
        // is set.
        Closed += (_, _) => ViewModel?.OnClosed();

        // The close button closes the window directly without a command; the view model learns of
        // the close only through the Closed handler above.
        btnClose.Click += (s, e) => Close();

        // Everything added to disposables is released on deactivation, so a later activation does
        // not stack duplicate bindings.
        this.WhenActivated((disposables) =>
        {
            // This is one-way, so replacing the ExitNode object on the view model hands the new
            // instance to the child control.
            this.OneWayBind(ViewModel,
                vm => vm.ExitNode,
                v => v.exitNodeField.ViewModel)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.FinalMask,
                v => v.presetFinalMask.ViewModel)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Log,
                v => v.logPanel.ViewModel)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.KindOptions,
                v => v.lstKinds.ItemsSource)
                .DisposeWith(disposables);

            // This fires only when the ViewModel property itself changes; KeepNotNull drops nulls,
            // so the option lists are read once for each assigned view model.
            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    foreach (var cmb in new[] { cmbApiAddress, cmbApiSni, cmbApiHost })
                    {
                        // The list shows each item's Display, while TextSearch matches typed text
                        // against Value.
                        cmb.DisplayMemberBinding = new Binding("Display");
                        TextSearch.SetTextBinding(cmb, new Binding("Value"));
                        cmb.ItemsSource = vm.ApiNameOptions;
                    }
                    cmbEchDns.ItemsSource = vm.EchDnsOptions;
                    cmbEchDomain.ItemsSource = vm.EchDomainOptions;
                    cmbFingerprint.ItemsSource = vm.FingerprintLabels;
                })
                .DisposeWith(disposables);

            // This binding is two-way, so the typed or chosen text is written back to ApiAddress,
            // and view-model changes refresh the box.
            this.Bind(ViewModel,
                vm => vm.ApiAddress,
                v => v.cmbApiAddress.Text)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.ApiSni,
                v => v.cmbApiSni.Text)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.ApiHost,
                v => v.cmbApiHost.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ApiAddressHeldName,
                v => v.txtApiAddressHeld.Text)
                .DisposeWith(disposables);

            // The same property drives both the label text and its visibility, so the label hides
            // when the name is null or empty.
            this.OneWayBind(ViewModel,
                vm => vm.ApiAddressHeldName,
                v => v.txtApiAddressHeld.IsVisible,
                name => !string.IsNullOrEmpty(name))
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ApiSniHeldName,
                v => v.txtApiSniHeld.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ApiSniHeldName,
                v => v.txtApiSniHeld.IsVisible,
                name => !string.IsNullOrEmpty(name))
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ApiHostHeldName,
                v => v.txtApiHostHeld.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ApiHostHeldName,
                v => v.txtApiHostHeld.IsVisible,
                name => !string.IsNullOrEmpty(name))
                .DisposeWith(disposables);

            // The size and delay rows further down are shown only while this toggle's Fragment
            // value is true.
            this.Bind(ViewModel,
                vm => vm.Fragment,
                v => v.togFragment.IsChecked)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.FragmentSize,
                v => v.txtFragmentSize.Text)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.FragmentDelay,
                v => v.txtFragmentDelay.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Fragment,
                v => v.rowFragmentSize.IsVisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Fragment,
                v => v.rowFragmentDelay.IsVisible)
                .DisposeWith(disposables);

            // As with Fragment, the ECH DNS and domain rows appear only while Ech is true.
            this.Bind(ViewModel,
                vm => vm.Ech,
                v => v.togEch.IsChecked)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Ech,
                v => v.rowEchDns.IsVisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Ech,
                v => v.rowEchDomain.IsVisible)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.EchDns,
                v => v.cmbEchDns.Text)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.EchDomain,
                v => v.cmbEchDomain.Text)
                .DisposeWith(disposables);

            // The selection is stored as a position in FingerprintLabels, so the index means
            // nothing without that list's order.
            this.Bind(ViewModel,
                vm => vm.FingerprintIndex,
                v => v.cmbFingerprint.SelectedIndex)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.DialMode,
                v => v.presetDialMode.ViewModel)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                vm => vm.CommandText,
                v => v.txtCommand.Text)
                .DisposeWith(disposables);

            // The chained expression refreshes when ExitNode is replaced or when its IsFreedom
            // changes; the final-mask and dial-mode presets are editable only while it is true.
            this.OneWayBind(ViewModel,
                vm => vm.ExitNode.IsFreedom,
                v => v.presetFinalMask.IsEnabled)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.ExitNode.IsFreedom,
                v => v.presetDialMode.IsEnabled)
                .DisposeWith(disposables);

            // The settings panel and the command box are disabled while NotRenewing is false.
            this.OneWayBind(ViewModel,
                vm => vm.NotRenewing,
                v => v.panelSettings.IsEnabled)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.NotRenewing,
                v => v.txtCommand.IsEnabled)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.GetKeysText,
                v => v.btnGetKeys.Content)
                .DisposeWith(disposables);

            // The progress bar and the cancel button appear together, driven by IsRenewing rather
            // than NotRenewing.
            this.OneWayBind(ViewModel,
                vm => vm.IsRenewing,
                v => v.barRenewing.IsVisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.IsRenewing,
                v => v.btnCancelRenew.IsVisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.Blocked,
                v => v.rowBlocked.IsVisible)
                .DisposeWith(disposables);

            // The converter inverts the flag, so the warning row appears only when the core is not
            // available.
            this.OneWayBind(ViewModel,
                vm => vm.CoreAvailable,
                v => v.rowCoreUnavailable.IsVisible,
                available => !available)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                vm => vm.CommandIsCustom,
                v => v.panelCommandCustom.IsVisible)
                .DisposeWith(disposables);

            // BindCommand ties each button's click to the command, and the command's CanExecute
            // state also controls whether the button is enabled.
            this.BindCommand(ViewModel, vm => vm.GetKeysCmd, v => v.btnGetKeys)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelCmd, v => v.btnCancelRenew)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UseSettingsCmd, v => v.btnUseSettings)
                .DisposeWith(disposables);
        });
    }
}
