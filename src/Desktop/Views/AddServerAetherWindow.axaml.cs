using ReactiveUI;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Base;

namespace v2rayN.Desktop.Views;

public partial class AddServerAetherWindow : WindowBase<AddServerAetherViewModel>
{
    /// <summary>
    /// Binds each control to the view model; every binding is made inside WhenActivated, so all are
    /// dropped when the window deactivates.
    /// </summary>
    public AddServerAetherWindow()
    {
        InitializeComponent();

        // Each binding is added to the activation disposables so none keeps the view model alive
        // after the window closes.
        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.SelectedSource.Remarks, v => v.txtRemarks.Text).DisposeWith(disposables);

            // Protocol and transport selectors.
            this.Bind(ViewModel, vm => vm.Protocol, v => v.cmbProtocol.SelectedItem).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Transport, v => v.cmbTransport.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HasProtocols, v => v.rowProtocol.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TransportVisible, v => v.rowTransport.IsVisible).DisposeWith(disposables);

            // MASQUE SNI.
            this.Bind(ViewModel, vm => vm.SelectedSource.MasqueSni, v => v.txtMasqueSni.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MasqueVisible, v => v.rowMasqueSni.IsVisible).DisposeWith(disposables);

            // Fragmentation.
            this.Bind(ViewModel, vm => vm.Fragment, v => v.togFragment.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.FragmentSize, v => v.txtFragmentSize.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.FragmentDelay, v => v.txtFragmentDelay.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.FragmentVisible, v => v.rowFragment.IsVisible).DisposeWith(disposables);
            // Size and delay rows share one flag and so always show or hide together.
            this.OneWayBind(ViewModel, vm => vm.FragmentOptionsVisible, v => v.rowFragmentSize.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.FragmentOptionsVisible, v => v.rowFragmentDelay.IsVisible).DisposeWith(disposables);

            // Encrypted ClientHello controls.
            this.Bind(ViewModel, vm => vm.SelectedSource.EnableEch, v => v.togEch.IsChecked).DisposeWith(disposables);
            // This is a two-way binding through a nested path, so editing the combo text writes
            // into the Remarks of the object held by EchConfigDns.
            this.Bind(ViewModel, vm => vm.SelectedSource.EchConfigDns.Remarks, v => v.cmbEchDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.EchConfigDomain, v => v.cmbEchDomain.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.EchVisible, v => v.rowEch.IsVisible).DisposeWith(disposables);
            // All three encrypted handshake rows follow the same EchVisible flag.
            this.OneWayBind(ViewModel, vm => vm.EchVisible, v => v.rowEchDns.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.EchVisible, v => v.rowEchDomain.IsVisible).DisposeWith(disposables);

            // Scan mode and the outer and inner hops.
            this.Bind(ViewModel, vm => vm.SelectedSource.ScanMode, v => v.cmbScanMode.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ScanVisible, v => v.rowScanMode.IsVisible).DisposeWith(disposables);
            // Both hop rows show only while WoW is true.
            this.OneWayBind(ViewModel, vm => vm.WoW, v => v.rowOuterHop.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WoW, v => v.rowInnerHop.IsVisible).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.OuterHop, v => v.txtWiwOuter.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.InnerHop, v => v.txtWiwInner.Text).DisposeWith(disposables);

            // Obfuscation.
            this.Bind(ViewModel, vm => vm.SelectedSource.Obfuscation, v => v.cmbObfuscation.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ObfuscationNonEmpty, v => v.rowObfuscation.IsVisible).DisposeWith(disposables);

            // uTLS fingerprint.
            this.Bind(ViewModel, vm => vm.SelectedSource.Fingerprint, v => v.cmbFingerprint.Text).DisposeWith(disposables);

            // Exit node token.
            this.Bind(ViewModel, vm => vm.SelectedSource.RuleSetUrl, v => v.exitNodeField.Token).DisposeWith(disposables);

            // Per-profile finalmask preset token.
            this.Bind(ViewModel, vm => vm.SelectedSource.KcpPresetToken, v => v.presetFinalMask.Token).DisposeWith(disposables);

            // Per-profile dial-mode preset token.
            this.Bind(ViewModel, vm => vm.SelectedSource.QuicDialMode, v => v.presetDialMode.Token).DisposeWith(disposables);

            // Psiphon.
            this.Bind(ViewModel, vm => vm.Psiphon, v => v.cmbPsiphon.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonAvailable, v => v.rowClearPsiphon.IsVisible).DisposeWith(disposables);
            // The converter inverts the flag, so the unavailable notice and the clear button never
            // show together.
            this.OneWayBind(ViewModel, vm => vm.PsiphonAvailable, v => v.rowPsiphonUnavailable.IsVisible, available => !available).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonAvailable, v => v.rowPsiphonMode.IsVisible).DisposeWith(disposables);

            // CDN mode and its region packs.
            this.Bind(ViewModel, vm => vm.PsiphonMode, v => v.cmbPsiphonMode.SelectedItem).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnIps, v => v.txtPsiphonCdnIps.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnSni, v => v.txtPsiphonCdnSni.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSets, v => v.lstPsiphonCdnSets.ItemsSource).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CdnSelectionSummary, v => v.txtPsiphonCdnSetsSummary.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonRegionVisible, v => v.rowPsiphonRegion.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnVisible, v => v.rowPsiphonCdnIps.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnVisible, v => v.rowPsiphonCdnSni.IsVisible).DisposeWith(disposables);
            // The region pack list is shown by the PsiphonCdnUnsupported flag, not by
            // PsiphonCdnVisible, so it can show apart from the address and SNI rows.
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnUnsupported, v => v.rowPsiphonCdnSets.IsVisible).DisposeWith(disposables);

            // Tor: a dropdown and an unavailable notice.
            this.Bind(ViewModel, vm => vm.Tor, v => v.cmbTor.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorUnavailable, v => v.rowTorTransportsUnavailable.IsVisible).DisposeWith(disposables);

            // Bridge picker.
            this.Bind(ViewModel, vm => vm.TorBridges, v => v.cmbTorBridges.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorBridgesVisible, v => v.rowTorBridges.IsVisible).DisposeWith(disposables);

            // Relay picker.
            this.Bind(ViewModel, vm => vm.TorRelays, v => v.cmbTorRelays.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorRelaysVisible, v => v.rowTorRelays.IsVisible).DisposeWith(disposables);

            // Custom bridge lines.
            this.Bind(ViewModel, vm => vm.SelectedSource.BridgeLines, v => v.txtTorBridgeLines.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorCustomBridgesVisible, v => v.rowTorBridgeLines.IsVisible).DisposeWith(disposables);

            // Address-family preference.
            this.Bind(ViewModel, vm => vm.IpVersion, v => v.cmbIpVersion.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IpVersionVisible, v => v.rowIpVersion.IsVisible).DisposeWith(disposables);

            // Address, port, other settings, and scanning.
            this.Bind(ViewModel, vm => vm.SelectedSource.Address, v => v.txtAddress.Text).DisposeWith(disposables);
            // Port is bound two-way to the text box, so typed text flows back into
            // SelectedSource.Port.
            this.Bind(ViewModel, vm => vm.SelectedSource.Port, v => v.txtPort.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.FakeDomain, v => v.txtDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedSource.ExitLocation, v => v.txtExitLoc.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TargetStrategy, v => v.cmbTargetStrategy.SelectedItem).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ScanCommand, v => v.btnScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelScanCommand, v => v.btnCancelScan).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Command, v => v.txtCommand.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UseSettingsCommand, v => v.btnUseSettings).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ClearPsiphonCommand, v => v.btnClearPsiphon).DisposeWith(disposables);

            // Save and cancel.
            this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.btnSave).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.btnCancel).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RenewWarpKeyCommand, v => v.btnRenewKey).DisposeWith(disposables);
            // The renew key button is hidden unless RenewWarpKeyVisible is true; the command
            // binding holds either way.
            this.OneWayBind(ViewModel, vm => vm.RenewWarpKeyVisible, v => v.btnRenewKey.IsVisible).DisposeWith(disposables);

            // Tunnel log, progress, and scan outcome.
            this.OneWayBind(ViewModel, vm => vm.LogText, v => v.logPanel.Text).DisposeWith(disposables);
            // Scroll the log to the end when its text changes.
            this.WhenAnyValue(x => x.ViewModel!.LogText)
                .Subscribe(logText => logPanel.RequestScrollToEnd())
                .DisposeWith(disposables);
            // Working drives both the progress bar and the cancel button, so cancel is offered
            // only while a scan runs.
            this.OneWayBind(ViewModel, vm => vm.Working, v => v.barScanning.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Working, v => v.btnCancelScan.IsVisible).DisposeWith(disposables);
            // Scan-blocked and core-unavailable notices each follow their own flag and may show at
            // once.
            this.OneWayBind(ViewModel, vm => vm.ShowScanBlocked, v => v.rowScanBlocked.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NeedsCore, v => v.rowCoreUnavailable.IsVisible).DisposeWith(disposables);
        });
    }
}
