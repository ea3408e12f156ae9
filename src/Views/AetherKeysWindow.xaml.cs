/*
 * Code-behind for a WPF ReactiveUI window that connects an AetherKeysViewModel to its named
 * controls. The constructor builds the XAML tree and routes the window's Closed event to the view
 * model's OnClosed. It then registers all bindings inside WhenActivated, so they are created on
 * activation and disposed together on deactivation. Most bindings are one-way: view-model flags
 * drive control visibility and enabled state through the Shown helper. Text fields, toggles and
 * the fingerprint picker bind two-way, and three buttons bind to view-model commands.
 */
using System.Windows;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using ServiceLib.ViewModels;
using v2rayN.Base;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// The Aether keys window: key kinds, connection settings, renewal state, command line and log.
/// </summary>
public partial class AetherKeysWindow : WindowBase<AetherKeysViewModel>
{
    /// <summary>
    /// InitializeComponent has to run first because it creates the named controls, such as
    /// exitNodeField and cmbApiSni, that the activation block binds to.
    /// </summary>
    public AetherKeysWindow()
    {
        InitializeComponent();

        // The null-conditional call skips OnClosed if no ViewModel was ever assigned.
        Closed += (_, _) => ViewModel?.OnClosed();

        // Every binding is added to disposables, so all of them are torn down when the window
        // deactivates and rebuilt on the next activation.
        this.WhenActivated(disposables =>
        {
            // field rows
            this.OneWayBind(ViewModel, vm => vm.ExitNode, v => v.exitNodeField.ViewModel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.FinalMask, v => v.presetFinalMask.ViewModel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Log, v => v.logPanel.ViewModel).DisposeWith(disposables);

            // the kind toggles
            this.OneWayBind(ViewModel, vm => vm.KindOptions, v => v.lstKinds.ItemsSource).DisposeWith(disposables);

            // The picker item sources are assigned in code rather than bound, and are reassigned
            // each time a non-null ViewModel arrives. The single ApiNameOptions collection feeds
            // three combo boxes.
            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    //pickers
                    cmbApiAddress.ItemsSource = vm.ApiNameOptions;
                    cmbApiSni.ItemsSource = vm.ApiNameOptions;
                    cmbApiHost.ItemsSource = vm.ApiNameOptions;
                    cmbEchDns.ItemsSource = vm.EchDnsOptions;
                    cmbEchDomain.ItemsSource = vm.EchDomainOptions;
                    cmbFingerprint.ItemsSource = vm.FingerprintLabels;
                })
                .DisposeWith(disposables);

            // the editable address and host fields
            this.Bind(ViewModel, vm => vm.ApiAddress, v => v.cmbApiAddress.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ApiSni, v => v.cmbApiSni.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ApiHost, v => v.cmbApiHost.Text).DisposeWith(disposables);

            // held-name warnings
            this.OneWayBind(ViewModel, vm => vm.ApiAddressHeldName, v => v.txtApiAddressHeld.Text).DisposeWith(disposables);
            // An empty or null held name collapses the warning. Any non-empty name, for example
            // "a", shows it alongside the text bound on the line above.
            this.OneWayBind(ViewModel, vm => vm.ApiAddressHeldName, v => v.txtApiAddressHeld.Visibility, name => Shown(!string.IsNullOrEmpty(name))).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ApiSniHeldName, v => v.txtApiSniHeld.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ApiSniHeldName, v => v.txtApiSniHeld.Visibility, name => Shown(!string.IsNullOrEmpty(name))).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ApiHostHeldName, v => v.txtApiHostHeld.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ApiHostHeldName, v => v.txtApiHostHeld.Visibility, name => Shown(!string.IsNullOrEmpty(name))).DisposeWith(disposables);

            // Fragment and ECH
            this.Bind(ViewModel, vm => vm.Fragment, v => v.togFragment.IsChecked).DisposeWith(disposables);
            // When Fragment is false, the size and delay rows collapse, but their text bindings
            // remain active, so the values are kept.
            this.OneWayBind(ViewModel, vm => vm.Fragment, v => v.rowFragmentSize.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Fragment, v => v.rowFragmentDelay.Visibility, Shown).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentSize, v => v.txtFragmentSize.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentDelay, v => v.txtFragmentDelay.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Ech, v => v.togEch.IsChecked).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Ech, v => v.rowEchDns.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Ech, v => v.rowEchDomain.Visibility, Shown).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EchDns, v => v.cmbEchDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EchDomain, v => v.cmbEchDomain.Text).DisposeWith(disposables);
            // The selected index is bound two-way. It points into FingerprintLabels, which is
            // assigned as the picker's items above.
            this.Bind(ViewModel, vm => vm.FingerprintIndex, v => v.cmbFingerprint.SelectedIndex).DisposeWith(disposables);
            // The binding follows the nested path ExitNode.IsFreedom, so both the final-mask and
            // dial-mode presets are disabled whenever the exit node is not freedom.
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetFinalMask.IsEnabled)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.DialMode, v => v.presetDialMode.ViewModel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetDialMode.IsEnabled)
                .DisposeWith(disposables);

            // Get keys and its label
            this.OneWayBind(ViewModel, vm => vm.NotRenewing, v => v.panelSettings.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NotRenewing, v => v.txtCommand.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.GetKeysText, v => v.btnGetKeys.Content).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsRenewing, v => v.barRenewing.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsRenewing, v => v.btnCancelRenew.Visibility, Shown).DisposeWith(disposables);

            // the core-not-found banner, blocked row and custom-command panel
            this.OneWayBind(ViewModel, vm => vm.Blocked, v => v.rowBlocked.Visibility, Shown).DisposeWith(disposables);
            // The condition is inverted, so this banner appears only when CoreAvailable is false.
            this.OneWayBind(ViewModel, vm => vm.CoreAvailable, v => v.rowCoreUnavailable.Visibility, available => Shown(!available)).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.CommandText, v => v.txtCommand.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CommandIsCustom, v => v.panelCommandCustom.Visibility, Shown).DisposeWith(disposables);

            // buttons
            this.BindCommand(ViewModel, vm => vm.GetKeysCmd, v => v.btnGetKeys).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelCmd, v => v.btnCancelRenew).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UseSettingsCmd, v => v.btnUseSettings).DisposeWith(disposables);
        });

        // The dark border is applied once at construction, using the theme read from the app
        // config at that moment.
        WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
    }

    /// <summary>
    /// Collapsed is used rather than Hidden, so a hidden row gives up its layout space. For
    /// example, Shown(false) on rowFragmentSize removes the row entirely.
    /// </summary>
    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
