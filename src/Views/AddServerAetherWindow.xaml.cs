/*
 * Code-behind for a WPF window that edits an Aether server entry through AddServerAetherViewModel.
 * Once the window is activated, it binds the view model's values to the input controls in both
 * directions. It also drives row visibility and enabled states from the view model's boolean
 * flags, wires buttons to the view model's commands, and answers two view-model interactions with
 * dialogs. Every binding and handler created on activation is tied to one disposable set, so all
 * of them are released together when the view deactivates. The window has no state of its own
 * beyond what the controls hold.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using System.Windows;
using v2rayN.Base;
using v2rayN.Common;

namespace v2rayN.Views;

public partial class AddServerAetherWindow : WindowBase<AddServerAetherViewModel>
{
    /// <summary>
    /// Sets up event handlers and the activation block; nothing in the constructor reads view-model
    /// data directly.
    /// </summary>
    public AddServerAetherWindow()
    {
        // Must run first, because it creates the named controls (btnCancel, txtRemarks, the combo
        // boxes) that every later line references.
        InitializeComponent();

        Loaded += Window_Loaded;
        // The null-conditional call means closing a window that never got a view model does
        // nothing extra; otherwise the view model gets its OnClosed notice whichever way the
        // window is closed.
        Closed += (_, _) => ViewModel?.OnClosed();
        // Cancel just closes the window without running any command, so the Closed handler above
        // is the only view-model hook it triggers.
        btnCancel.Click += (_, _) => Close();

        // The title is fixed here and is reused as the caption of the keys-missing choice dialog
        // below.
        Title = "Aether";

        // Everything registered inside this block is added to disposables and torn down when the
        // view deactivates.
        this.WhenActivated(disposables =>
        {
            // These nested controls are views of their own and receive sub-view models rather than
            // plain values.
            this.OneWayBind(ViewModel, vm => vm.ExitNode, v => v.exitNodeField.ViewModel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.FinalMask, v => v.presetFinalMask.ViewModel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Log, v => v.logPanel.ViewModel).DisposeWith(disposables);

            // WhenAnyValue emits the current view model at once when it is already set, so the
            // lists are filled before the SelectedIndex bindings further down are created;
            // KeepNotNull skips the emission made while ViewModel is still null.
            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    cmbProtocol.ItemsSource = vm.ProtocolLabels;
                    cmbTransport.ItemsSource = vm.TransportLabels;
                    cmbEchDns.ItemsSource = vm.EchDnsOptions;
                    cmbEchDomain.ItemsSource = vm.EchDomainOptions;
                    cmbScanMode.ItemsSource = vm.ScanModeLabels;
                    cmbObfuscation.ItemsSource = vm.ObfuscationLabels;
                    cmbFingerprint.ItemsSource = vm.FingerprintLabels;
                    cmbPsiphon.ItemsSource = vm.PsiphonLabels;
                    cmbPsiphonMode.ItemsSource = vm.PsiphonModeLabels;
                    cmbTor.ItemsSource = vm.TorLabels;
                    cmbTorBridges.ItemsSource = vm.TorBridgesLabels;
                    cmbTorRelays.ItemsSource = vm.TorRelaysLabels;
                    cmbIpVersion.ItemsSource = vm.IpVersionLabels;
                    cmbTargetStrategy.ItemsSource = vm.TargetStrategyLabels;
                })
                .DisposeWith(disposables);

            // The CDN set options and region labels are observed continuously, unlike the one-time
            // lists above, so a new collection from the view model replaces the items shown.
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSetOptions, v => v.lstPsiphonCdnSets.ItemsSource).DisposeWith(disposables);
            this.WhenAnyValue(v => v.ViewModel.PsiphonRegionLabels)
                .Subscribe(labels => cmbPsiphonRegion.ItemsSource = labels)
                .DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.Remarks, v => v.txtRemarks.Text).DisposeWith(disposables);
            // Combo boxes bound by SelectedIndex exchange only a position; the view model maps
            // that position back through its matching label list.
            this.Bind(ViewModel, vm => vm.ProtocolIndex, v => v.cmbProtocol.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TransportIndex, v => v.cmbTransport.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.MasqueSni, v => v.txtMasqueSni.Text).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.Fragment, v => v.togFragment.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentSize, v => v.txtFragmentSize.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentDelay, v => v.txtFragmentDelay.Text).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.Ech, v => v.togEch.IsChecked).DisposeWith(disposables);

            // These two bind Text rather than SelectedIndex, so the view model receives the string
            // shown in the box rather than a position in EchDnsOptions or EchDomainOptions.
            this.Bind(ViewModel, vm => vm.EchDns, v => v.cmbEchDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EchDomain, v => v.cmbEchDomain.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ScanModeIndex, v => v.cmbScanMode.SelectedIndex).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.ObfuscationIndex, v => v.cmbObfuscation.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FingerprintIndex, v => v.cmbFingerprint.SelectedIndex).DisposeWith(disposables);

            // Like the exit node and final mask, dial mode is edited by a nested view that
            // receives a sub-view model.
            this.OneWayBind(ViewModel, vm => vm.DialMode, v => v.presetDialMode.ViewModel).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.PsiphonIndex, v => v.cmbPsiphon.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonModeIndex, v => v.cmbPsiphonMode.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnIps, v => v.txtPsiphonCdnIps.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnSni, v => v.txtPsiphonCdnSni.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnSetsExpanded, v => v.expPsiphonCdnSets.IsExpanded).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSetsSummary, v => v.txtPsiphonCdnSetsSummary.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonRegionIndex, v => v.cmbPsiphonRegion.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonBundledList, v => v.togPsiphonBundledList.IsChecked).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.TorIndex, v => v.cmbTor.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorBridgesIndex, v => v.cmbTorBridges.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorRelaysIndex, v => v.cmbTorRelays.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorBridgeLines, v => v.txtTorBridgeLines.Text).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.WiwOuter, v => v.txtWiwOuter.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.WiwInner, v => v.txtWiwInner.Text).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.Address, v => v.txtAddress.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Port, v => v.txtPort.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.IpVersionIndex, v => v.cmbIpVersion.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.OtherSettingsExpanded, v => v.expOtherSettings.IsExpanded).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Dns, v => v.txtDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ExitLoc, v => v.txtExitLoc.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TargetStrategyIndex, v => v.cmbTargetStrategy.SelectedIndex).DisposeWith(disposables);

            // The command text is two-way, so the view model gets any edit typed into txtCommand.
            this.Bind(ViewModel, vm => vm.CommandText, v => v.txtCommand.Text).DisposeWith(disposables);

            // Each row's visibility comes from a view-model flag passed through Shown; several
            // rows share one flag, for example ShowTransport drives the transport, MasqueSni and
            // fingerprint rows together.
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowProtocol.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowTransport.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowMasqueSni.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowFragment, v => v.rowFragment.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowFragmentSizes, v => v.rowFragmentSize.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowFragmentSizes, v => v.rowFragmentDelay.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEch, v => v.rowEch.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEchFields, v => v.rowEchDns.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEchFields, v => v.rowEchDomain.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowScanMode.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowObfuscation, v => v.rowObfuscation.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowFingerprint.Visibility, Shown).DisposeWith(disposables);

            // The final mask and dial mode editors stay enabled only while the exit node reports
            // IsFreedom; the binding follows the ExitNode.IsFreedom path.
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetFinalMask.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetDialMode.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowPsiphonUnavailable, v => v.rowPsiphonUnavailable.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonMode.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnShown, v => v.rowPsiphonCdnIps.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSniShown, v => v.rowPsiphonCdnSni.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnShown, v => v.rowPsiphonCdnSets.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonRegion.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonBundledList.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowClearPsiphon.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTorTransportsUnavailable, v => v.rowTorTransportsUnavailable.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorOn, v => v.rowTorBridges.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorRelaysShown, v => v.rowTorRelays.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorBridgeLinesShown, v => v.rowTorBridgeLines.Visibility, Shown).DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.ShowHops, v => v.rowOuterHop.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowHops, v => v.rowInnerHop.Visibility, Shown).DisposeWith(disposables);
            // The inner hop box's placeholder is a MaterialDesign hint, set through HintAssist
            // each time InnerHopHint changes.
            this.WhenAnyValue(v => v.ViewModel.InnerHopHint)
                .Subscribe(hint => HintAssist.SetHint(txtWiwInner, hint)).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEndpoint, v => v.rowAddress.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEndpoint, v => v.rowPort.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowIpVersion.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowDns.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowExitLoc.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowScan.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowScanBlocked, v => v.rowScanBlocked.Visibility, Shown).DisposeWith(disposables);
            // Inverted on purpose: the core-unavailable notice appears only when CoreAvailable is
            // false.
            this.OneWayBind(ViewModel, vm => vm.CoreAvailable, v => v.rowCoreUnavailable.Visibility, available => Shown(!available)).DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.ScanText, v => v.btnScan.Content).DisposeWith(disposables);
            // While a scan runs, the progress bar and the cancel-scan button appear.
            this.OneWayBind(ViewModel, vm => vm.IsScanning, v => v.barScanning.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsScanning, v => v.btnCancelScan.Visibility, Shown).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CommandIsCustom, v => v.panelCommandCustom.Visibility, Shown).DisposeWith(disposables);
            // Protocol, Psiphon and Tor choices are disabled during a scan so they cannot change
            // while it is in progress.
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbProtocol.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbPsiphon.IsEnabled).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbTor.IsEnabled).DisposeWith(disposables);

            // BindCommand runs each command on click and ties the button's enabled state to the
            // command's CanExecute.
            this.BindCommand(ViewModel, vm => vm.OpenKeysCmd, v => v.btnRenewKey).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ClearPsiphonCmd, v => v.btnClearPsiphon).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ScanCmd, v => v.btnScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelScanCmd, v => v.btnCancelScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UseSettingsCmd, v => v.btnUseSettings).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.SaveCmd, v => v.btnSave).DisposeWith(disposables);

            // The handler is registered on the view model present at activation and returns the
            // user's choice as an EAetherKeysChoice.
            this.ViewModel!.KeysMissingInteraction.RegisterHandler(interaction =>
            {
                var q = interaction.Input;
                // The list grows to two or three entries: the proceed option first, its wording
                // depending on whether a scan or a save is pending.
                var labels = new List<string>(1)
                {
                    q.Scan ? ResUI.TbAetherScanAnyway : ResUI.TbAetherSaveAnyway
                };
                // A renew-key option is offered only when the view model says keys can be fetched.
                if (q.CanGetKeys)
                {
                    labels.Add(ResUI.TbAetherRenewKey);
                }
                // Cancel is always last, and labels.Count - 1 makes it the default choice.
                labels.Add(ResUI.TbCancel);

                // Worked mapping: with CanGetKeys the labels are [proceed, renew, cancel], so
                // index 1 gives RenewKeys; without it the labels are [proceed, cancel], so index 1
                // fails the CanGetKeys test and gives Cancel. Any index other than 0 or the renew
                // slot maps to Cancel.
                var index = Common.UI.ShowChoice(Title, ResUI.MsgAetherKeysMissing, labels, labels.Count - 1);
                interaction.SetOutput(
                    index == 0 ? EAetherKeysChoice.Proceed :
                    q.CanGetKeys && index == 1 ? EAetherKeysChoice.RenewKeys :
                    EAetherKeysChoice.Cancel);
            }).DisposeWith(disposables);
            // Shows the keys dialog with a new AetherKeysViewModel and waits for it, so the view
            // model awaiting this interaction resumes only after the dialog is closed.
            this.ViewModel!.OpenKeysInteraction.RegisterHandler(async interaction =>
            {
                await AppManager.Instance.WindowDialog.ShowDialogAsync(new AetherKeysViewModel());
                // The interaction carries no result, so RxVoid.Default only signals completion.
                interaction.SetOutput(RxVoid.Default);
            }).DisposeWith(disposables);
        });

        // The border theme is applied once, using the theme configured when the window is built.
        WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
    }

    /// <summary>
    /// Converter used by the visibility bindings: true gives Visible and false gives Collapsed, so
    /// hidden rows take no layout space.
    /// </summary>
    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Puts the cursor in the remarks box once the window has loaded, since focus cannot be set
    /// reliably before then.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        txtRemarks.Focus();
    }
}
