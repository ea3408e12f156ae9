/*
 * Avalonia code-behind for the Aether server editor, joining its named controls to an
 * AddServerAetherViewModel through ReactiveUI. The constructor loads the markup, sets up the
 * CDN-set item template and the window events, then registers every binding inside WhenActivated
 * so all of them are dropped together when the view deactivates. Option lists flow from the
 * ViewModel into the combo boxes, chosen indexes, text and toggles flow both ways, and ViewModel
 * flags decide which rows are visible or enabled. Buttons run ViewModel commands, and the two
 * interaction handlers let the ViewModel ask the user a question or open the keys dialog and wait
 * for the answer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using ReactiveUI;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Base;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Editor for an Aether server entry. Rows are shown or hidden as the chosen settings require.
/// </summary>
public partial class AddServerAetherWindow : WindowBase<AddServerAetherViewModel>
{
    /// <summary>
    /// Order matters here: every control referenced below is a named field that only exists once
    /// InitializeComponent has run, so it must stay first.
    /// </summary>
    public AddServerAetherWindow()
    {
        // Builds the control tree from the markup and assigns the named fields such as
        // cmbPsiphonRegion and lstPsiphonCdnSets.
        InitializeComponent();

        // Fit the Psiphon region drop-down to its entries.
        DropDownFit.Attach(cmbPsiphonRegion);
        // The template ignores the item and its scope and returns a fresh check box, whose
        // bindings resolve against the item it ends up showing.
        lstPsiphonCdnSets.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOptionCheckBox());

        // The handler only moves focus to the remarks box once the window is on screen.
        Loaded += Window_Loaded;
        // The null-conditional means nothing is called when the window closes without a ViewModel.
        Closed += (_, _) => ViewModel?.OnClosed();
        // Cancel closes without running SaveCmd, but the Closed handler above still calls
        // OnClosed.
        btnCancel.Click += (s, e) => Close();

        // The same title is reused as the caption of the missing-keys choice dialog further down.
        Title = "Aether";

        // Each binding and handler below is added to the disposables, so it lives only while the
        // view is active and is removed when it deactivates.
        this.WhenActivated(disposables =>
        {
            // Child panel bindings first (exit node, final mask, log).
            this.OneWayBind(ViewModel, vm => vm.ExitNode, v => v.exitNodeField.ViewModel)
                .DisposeWith(disposables);
            // These child panels get the ViewModel's sub-objects as their own ViewModels; if the
            // parent replaces one of them, the panel receives the new object.
            this.OneWayBind(ViewModel, vm => vm.FinalMask, v => v.presetFinalMask.ViewModel)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Log, v => v.logPanel.ViewModel)
                .DisposeWith(disposables);

            // The option lists, populated once the ViewModel is available.
            this.WhenAnyValue(v => v.ViewModel)
                .KeepNotNull()
                .Subscribe(vm =>
                {
                    // The lists are assigned directly rather than bound, and only once for each
                    // non-null ViewModel. Because the subscription is set up before the index
                    // bindings, a ViewModel that is already present fills the combo boxes before
                    // any SelectedIndex arrives.
                    cmbProtocol.ItemsSource = vm.ProtocolLabels;
                    cmbTransport.ItemsSource = vm.TransportLabels;
                    // The ECH pickers get their suggestions here, but their values are bound
                    // through Text further down, not through SelectedIndex.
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

            // The CDN-IP sets list, filled from the ViewModel.
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSetOptions, v => v.lstPsiphonCdnSets.ItemsSource)
                .DisposeWith(disposables);

            // The region labels can change, so keep the picker in step with the ViewModel.
            this.WhenAnyValue(v => v.ViewModel.PsiphonRegionLabels)
                .Subscribe(labels => cmbPsiphonRegion.ItemsSource = labels)
                .DisposeWith(disposables);

            // Two-way bindings for the text boxes, combo boxes and toggles.
            this.Bind(ViewModel, vm => vm.Remarks, v => v.txtRemarks.Text).DisposeWith(disposables);
            // Each SelectedIndex is a position in the matching label list assigned above, so a
            // label list and its index must stay aligned in the ViewModel.
            this.Bind(ViewModel, vm => vm.ProtocolIndex, v => v.cmbProtocol.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TransportIndex, v => v.cmbTransport.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.MasqueSni, v => v.txtMasqueSni.Text).DisposeWith(disposables);
            // Toggle IsChecked is a nullable bool, and ReactiveUI converts it to and from the
            // ViewModel property.
            this.Bind(ViewModel, vm => vm.Fragment, v => v.togFragment.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentSize, v => v.txtFragmentSize.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FragmentDelay, v => v.txtFragmentDelay.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Ech, v => v.togEch.IsChecked).DisposeWith(disposables);
            // Binding Text rather than an index stores the string itself, so a value typed by the
            // user or kept from an older entry survives even if it is not among the EchDnsOptions.
            this.Bind(ViewModel, vm => vm.EchDns, v => v.cmbEchDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EchDomain, v => v.cmbEchDomain.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ScanModeIndex, v => v.cmbScanMode.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ObfuscationIndex, v => v.cmbObfuscation.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FingerprintIndex, v => v.cmbFingerprint.SelectedIndex)
                .DisposeWith(disposables);
            // The dial-mode preset editor.
            this.OneWayBind(ViewModel, vm => vm.DialMode, v => v.presetDialMode.ViewModel)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonIndex, v => v.cmbPsiphon.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonModeIndex, v => v.cmbPsiphonMode.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnIps, v => v.txtPsiphonCdnIps.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonCdnSni, v => v.txtPsiphonCdnSni.Text).DisposeWith(disposables);
            // The expander's open or closed state is kept in the ViewModel instead of only in the
            // control.
            this.Bind(ViewModel, vm => vm.PsiphonCdnSetsExpanded, v => v.expPsiphonCdnSets.IsExpanded)
                .DisposeWith(disposables);
            // One-way, because the summary is computed by the ViewModel from the selected CDN sets
            // and never edited here.
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSetsSummary, v => v.txtPsiphonCdnSetsSummary.Text)
                .DisposeWith(disposables);
            // The region index binds to a list that can be swapped by the subscription above, so
            // the ViewModel must keep the index valid for the current labels.
            this.Bind(ViewModel, vm => vm.PsiphonRegionIndex, v => v.cmbPsiphonRegion.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.PsiphonBundledList, v => v.togPsiphonBundledList.IsChecked)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorIndex, v => v.cmbTor.SelectedIndex).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorBridgesIndex, v => v.cmbTorBridges.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TorRelaysIndex, v => v.cmbTorRelays.SelectedIndex)
                .DisposeWith(disposables);
            // Bridge lines, the hop fields, address and port all bind as raw text, and any parsing
            // is left to the ViewModel.
            this.Bind(ViewModel, vm => vm.TorBridgeLines, v => v.txtTorBridgeLines.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.WiwOuter, v => v.txtWiwOuter.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.WiwInner, v => v.txtWiwInner.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Address, v => v.txtAddress.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Port, v => v.txtPort.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.IpVersionIndex, v => v.cmbIpVersion.SelectedIndex).DisposeWith(disposables);
            // Like the CDN-set expander, this section's expanded state round-trips through the
            // ViewModel.
            this.Bind(ViewModel, vm => vm.OtherSettingsExpanded, v => v.expOtherSettings.IsExpanded)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Dns, v => v.txtDns.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.ExitLoc, v => v.txtExitLoc.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.TargetStrategyIndex, v => v.cmbTargetStrategy.SelectedIndex)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.CommandText, v => v.txtCommand.Text).DisposeWith(disposables);

            // Stream setting rows, shown as the chosen settings require.
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowProtocol.IsVisible).DisposeWith(disposables);
            // ShowTransport controls three rows together: transport, MASQUE SNI and fingerprint.
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowTransport.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowMasqueSni.IsVisible).DisposeWith(disposables);
            // The size and delay rows depend on their own ShowFragmentSizes flag, separate from
            // ShowFragment, which covers only the toggle row.
            this.OneWayBind(ViewModel, vm => vm.ShowFragment, v => v.rowFragment.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowFragmentSizes, v => v.rowFragmentSize.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowFragmentSizes, v => v.rowFragmentDelay.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEch, v => v.rowEch.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEchFields, v => v.rowEchDns.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowEchFields, v => v.rowEchDomain.IsVisible).DisposeWith(disposables);
            // WarpUsed controls six rows in total: protocol, scan mode, IP version, DNS, exit
            // location and scan.
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowScanMode.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowObfuscation, v => v.rowObfuscation.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowTransport, v => v.rowFingerprint.IsVisible)
                .DisposeWith(disposables);
            // The preset editors are enabled only for a freedom exit.
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetFinalMask.IsEnabled)
                .DisposeWith(disposables);
            // The path runs through ExitNode, so replacing the exit node object re-evaluates
            // IsFreedom for both preset editors.
            this.OneWayBind(ViewModel, vm => vm.ExitNode.IsFreedom, v => v.presetDialMode.IsEnabled)
                .DisposeWith(disposables);

            // Psiphon and Tor rows.
            this.OneWayBind(
                    ViewModel,
                    vm => vm.ShowPsiphonUnavailable,
                    v => v.rowPsiphonUnavailable.IsVisible)
                .DisposeWith(disposables);
            // PsiphonOn controls four rows: mode, region, bundled list and the clear button.
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonMode.IsVisible)
                .DisposeWith(disposables);
            // The CDN IPs and CDN sets rows share PsiphonCdnShown, while the SNI row has its own
            // flag and can be hidden even when the other two are shown.
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnShown, v => v.rowPsiphonCdnIps.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnSniShown, v => v.rowPsiphonCdnSni.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonCdnShown, v => v.rowPsiphonCdnSets.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonRegion.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowPsiphonBundledList.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PsiphonOn, v => v.rowClearPsiphon.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.ShowTorTransportsUnavailable,
                    v => v.rowTorTransportsUnavailable.IsVisible)
                .DisposeWith(disposables);
            // The bridges picker follows TorOn, but the relays and bridge-lines rows each have
            // their own flags derived in the ViewModel.
            this.OneWayBind(ViewModel, vm => vm.TorOn, v => v.rowTorBridges.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorRelaysShown, v => v.rowTorRelays.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.TorBridgeLinesShown, v => v.rowTorBridgeLines.IsVisible)
                .DisposeWith(disposables);

            // Outer and inner hop rows.
            this.OneWayBind(ViewModel, vm => vm.ShowHops, v => v.rowOuterHop.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ShowHops, v => v.rowInnerHop.IsVisible).DisposeWith(disposables);
            // The inner-hop placeholder text comes from the ViewModel, so the hint can change with
            // the other settings.
            this.OneWayBind(ViewModel, vm => vm.InnerHopHint, v => v.txtWiwInner.PlaceholderText)
                .DisposeWith(disposables);

            // Server endpoint rows.
            this.OneWayBind(ViewModel, vm => vm.ShowEndpoint, v => v.rowAddress.IsVisible).DisposeWith(disposables);
            // Address and port appear and disappear together under ShowEndpoint.
            this.OneWayBind(ViewModel, vm => vm.ShowEndpoint, v => v.rowPort.IsVisible).DisposeWith(disposables);

            // The WARP network fields show only when WARP is used.
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowIpVersion.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowDns.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowExitLoc.IsVisible).DisposeWith(disposables);

            // The scan row and its blocked notice.
            this.OneWayBind(ViewModel, vm => vm.WarpUsed, v => v.rowScan.IsVisible).DisposeWith(disposables);
            // The blocked notice is independent of WarpUsed, so its visibility rests entirely on
            // ShowScanBlocked.
            this.OneWayBind(ViewModel, vm => vm.ShowScanBlocked, v => v.rowScanBlocked.IsVisible)
                .DisposeWith(disposables);

            // Notice shown while the core is unavailable.
            this.OneWayBind(ViewModel, vm => vm.CoreAvailable, v => v.rowCoreUnavailable.IsVisible,
                    available => !available)
                .DisposeWith(disposables);

            // The button's label comes from ScanText, so it can change while a scan is running.
            this.OneWayBind(ViewModel, vm => vm.ScanText, v => v.btnScan.Content)
                .DisposeWith(disposables);
            // The progress bar and the cancel button both appear only while IsScanning is true.
            this.OneWayBind(ViewModel, vm => vm.IsScanning, v => v.barScanning.IsVisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsScanning, v => v.btnCancelScan.IsVisible)
                .DisposeWith(disposables);
            // The custom-command panel is shown only when CommandIsCustom is true, yet CommandText
            // stays bound while the panel is hidden.
            this.OneWayBind(ViewModel, vm => vm.CommandIsCustom, v => v.panelCommandCustom.IsVisible)
                .DisposeWith(disposables);

            // While a scan runs, the protocol, Psiphon and Tor pickers are disabled, so their
            // indexes cannot change under the scan.
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbProtocol.IsEnabled)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbPsiphon.IsEnabled)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.NotScanning, v => v.cmbTor.IsEnabled)
                .DisposeWith(disposables);

            // ---- commands ----------------------------------------------------

            this.BindCommand(ViewModel, vm => vm.OpenKeysCmd, v => v.btnRenewKey)
                .DisposeWith(disposables);
            // BindCommand sets each button's Command, so a button is disabled whenever its command
            // reports it cannot execute.
            this.BindCommand(ViewModel, vm => vm.ClearPsiphonCmd, v => v.btnClearPsiphon)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ScanCmd, v => v.btnScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CancelScanCmd, v => v.btnCancelScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UseSettingsCmd, v => v.btnUseSettings).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.SaveCmd, v => v.btnSave).DisposeWith(disposables);

            // ---- dialog interactions -------------------------------------------

            // Ask how to go on when keys are missing before a save or scan.
            ViewModel.KeysMissingInteraction
                .RegisterHandler(async interaction =>
                {
                    // The input tells whether the action is a scan or a save, and whether a key
                    // can be fetched.
                    var question = interaction.Input;
                    // Button order fixes the meaning of each index: proceed is always 0, renew is
                    // 1 when present, and Cancel is always last.
                    List<string> buttons = [
                        question.Scan ? ResUI.TbAetherScanAnyway : ResUI.TbAetherSaveAnyway
                    ];
                    if (question.CanGetKeys)
                    {
                        buttons.Add(ResUI.TbAetherRenewKey);
                    }

                    buttons.Add(ResUI.TbCancel);

                    // The final argument, buttons.Count - 1, is the index of Cancel.
                    var choice = await UI.ShowChoice(Title, ResUI.MsgAetherKeysMissing, buttons, buttons.Count - 1);
                    // With keys obtainable the buttons are [proceed, renew, cancel], so 0 maps to
                    // Proceed, 1 to RenewKeys and 2 to Cancel. Without them the buttons are
                    // [proceed, cancel], so 1 fails the CanGetKeys test and maps to Cancel. Any
                    // other returned value also maps to Cancel.
                    interaction.SetOutput(
                        choice == 0
                            ? EAetherKeysChoice.Proceed
                            : question.CanGetKeys && choice == 1
                                ? EAetherKeysChoice.RenewKeys
                                : EAetherKeysChoice.Cancel);
                })
                .DisposeWith(disposables);

            // Open the keys dialog.
            ViewModel.OpenKeysInteraction
                .RegisterHandler(async interaction =>
                {
                    // Each request opens a new AetherKeysViewModel, and the dialog's result is
                    // discarded; only finishing the await matters.
                    _ = await AppManager.Instance.WindowDialog.ShowDialogAsync(new AetherKeysViewModel());
                    // The ViewModel's await continues only once this output is set, which happens
                    // after the keys dialog has closed.
                    interaction.SetOutput(RxVoid.Default);
                })
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Builds one entry of the CDN-set list: a check box bound to the Name and IsSelected
    /// properties of its item.
    /// </summary>
    private CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        // If the Margin4 resource is missing or is not a Thickness, the check box keeps its
        // default margin.
        if (this.TryFindResource("Margin4", out var margin) && margin is Thickness thickness)
        {
            checkBox.Margin = thickness;
        }
        // These paths resolve against the check box's DataContext, which is the list item it
        // displays.
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // IsChecked binds two-way by default in Avalonia, so ticking a box writes back to that
        // item's IsSelected.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return checkBox;
    }

    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        // Focus starts on the remarks box, the first editable field.
        txtRemarks.Focus();
    }
}
