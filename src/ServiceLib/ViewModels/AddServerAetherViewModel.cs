/*
 * Edits one Aether profile. The constructor copies a stored AetherItem into private fields,
 * turning each token into an index in a fixed (Label, Token) table, and the views bind to the
 * public properties. Setters that go through Set call SettingsChanged, which rebuilds the run
 * command from Options and raises each computed row property, so the rows shown and the options
 * passed stay in step. Scan and save first check for stored WARP keys through
 * KeysMissingInteraction, which the view answers. ScanAsync runs the core with the endpoint
 * options and writes the endpoints it finds back into the settings; SaveAsync copies the fields
 * back to the item and writes the config.
 */
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// One Psiphon CDN-IP set: its name and whether it is chosen.
/// </summary>
public class PsiphonCdnSetItem(string name) : ReactiveObject
{
    private bool _isSelected;

    public string Name { get; } = name;

    /// <summary>
    /// The editor subscribes to changes of this flag, so checking or unchecking a set rebuilds the
    /// command and the summary.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}

/// <summary>
/// The editor of one Aether profile: its settings, the rows they show, the <c>run</c> command they
/// build, the endpoint scan and the save.
/// </summary>
public class AddServerAetherViewModel : ReactiveObject
{
    /// <summary>
    /// Tokens that are compared in several places; Direct is a token in both the Layers and the
    /// PsiphonModes tables.
    /// </summary>
    private const string Masque = "masque";
    private const string Wiw = "wiw";
    private const string Direct = "direct";
    private const string Custom = "custom";

    /// <summary>
    /// Each table pairs the label shown with the token that is stored and passed to the core. A
    /// setting's index points into its table, and its label list is built in the same order, so
    /// reordering a table changes both the list and the stored meaning of each index.
    /// </summary>
    private static readonly (string Label, string Token)[] Protocols =
        [(ResUI.TbAetherWireGuard, "wg"), (ResUI.TbAetherMasque, Masque), (ResUI.TbAetherWiw, Wiw)];
    private static readonly (string Label, string Token)[] Transports = [(ResUI.TbAetherHttp3, "h3"), (ResUI.TbAetherHttp2, "h2")];
    private static readonly (string Label, string Token)[] ScanModes =
        [(ResUI.TbAetherOff, "off"), (ResUI.TbAetherQuick, "quick"), (ResUI.TbAetherFull, "full")];
    private static readonly (string Label, string Token)[] Obfuscations =
        [(ResUI.TbAetherOff, "off"), (ResUI.TbAetherLight, "light"), (ResUI.TbAetherHeavy, "heavy")];
    /// <summary>
    /// Each fingerprint is its own label.
    /// </summary>
    private static readonly (string Label, string Token)[] Fingerprints = AetherChoices.Fingerprints.Select(f => (f, f)).ToArray();
    /// <summary>
    /// Shared by Psiphon and Tor: the empty token means off and adds no option, and Direct runs
    /// that layer without WARP, which hides every WARP row.
    /// </summary>
    private static readonly (string Label, string Token)[] Layers =
        [(ResUI.TbAetherOff, string.Empty), (ResUI.TbAetherOn, "on"), (ResUI.TbAetherOnWithoutWarp, Direct)];
    private static readonly (string Label, string Token)[] PsiphonModes = [(ResUI.TbAetherDirect, Direct), (ResUI.TbAetherCdn, "cdn")];
    /// <summary>
    /// The empty None token leaves out the bridges option and shows the relays row; Custom shows
    /// the bridge-lines box.
    /// </summary>
    private static readonly (string Label, string Token)[] TorBridgeChoices =
    [
        (ResUI.TbAetherNone, string.Empty), ("obfs4", "obfs4"), ("snowflake", "snowflake"), ("meek", "meek"),
        ("webtunnel", "webtunnel"), (ResUI.TbAetherCustom, Custom)
    ];
    private static readonly (string Label, string Token)[] TorRelayChoices =
        [(ResUI.TbAetherAutomatic, "auto"), (ResUI.TbAetherFastest, "fastest"), (ResUI.TbAetherStable, "stable")];
    private static readonly (string Label, string Token)[] IpVersions =
        [(ResUI.TbAetherAutomatic, "auto"), (ResUI.TbAetherIpv4, "4"), (ResUI.TbAetherIpv6, "6")];
    private static readonly (string Label, string Token)[] TargetStrategies =
        [("AsIs", "AsIs"), ("UseIP", "UseIP"), ("UseIPv4", "UseIPv4"), ("UseIPv6", "UseIPv6")];

    /// <summary>The regions Psiphon can exit in, and the fewer its bundled server list knows.</summary>
    private static readonly string[] AllRegions =
        ["AT", "BE", "CA", "CH", "CZ", "DE", "DK", "ES", "FI", "FR", "GB", "IE", "IN", "IT", "JP", "NL", "NO", "PL", "RO", "SE", "SG", "US"];
    /// <summary>
    /// The region lists hold codes only; Regions puts an empty entry in front for automatic, so
    /// index 0 always means no region.
    /// </summary>
    private static readonly string[] BundledRegions = ["CA", "DE", "FR", "GB", "JP", "NL", "SG", "US"];

    /// <summary>
    /// This order sets the order of the check boxes and of the names in the cdn-sets value.
    /// </summary>
    private static readonly string[] CdnSetNames = ["Cloudflare", "Fastly", "Gcore", "Akamai"];

    /// <summary>The options of the run command that concern finding an endpoint, passed to a scan.</summary>
    private static readonly HashSet<string> ScanOptions =
        ["protocol", "transport", "sni", "fragment", "fragment-delay", "ech", "ech-dns", "ech-domain", "fingerprint", "scan", "obfuscation", "endpoint", "ip"];

    /// <summary>
    /// The profile being edited. When it came from the config list, SaveAsync writes into that same
    /// object before putting it back by id.
    /// </summary>
    private readonly AetherItem _item;
    /// <summary>
    /// One core per editor, logging into Log; it throws if a second run starts while one is still
    /// going.
    /// </summary>
    private readonly AetherCore _core;
    /// <summary>
    /// Null until LoadFeaturesAsync finishes, and both unavailable warnings stay hidden until then.
    /// </summary>
    private IReadOnlySet<string>? _features;
    /// <summary>
    /// The command the current settings build; comparing it with _commandText tells whether the
    /// command was edited by hand.
    /// </summary>
    private string _builtCommand = string.Empty;

    private string _remarks = string.Empty;
    private int _protocolIndex;
    private int _transportIndex;
    private string _masqueSni = string.Empty;
    private bool _fragment;
    private string _fragmentSize = string.Empty;
    private string _fragmentDelay = string.Empty;
    private bool _ech;
    private string _echDns = string.Empty;
    private string _echDomain = string.Empty;
    private int _scanModeIndex;
    private int _obfuscationIndex;
    private int _fingerprintIndex;
    private int _psiphonIndex;
    private int _psiphonModeIndex;
    private string _psiphonCdnIps = string.Empty;
    private string _psiphonCdnSni = string.Empty;
    private bool _psiphonCdnSetsExpanded;
    private int _psiphonRegionIndex;
    private bool _psiphonBundledList;
    private int _torIndex;
    private int _torBridgesIndex;
    private int _torRelaysIndex;
    private string _torBridgeLines = string.Empty;
    private string _wiwOuter = string.Empty;
    private string _wiwInner = string.Empty;
    private string _address = string.Empty;
    /// <summary>
    /// Kept as text so that anything can be typed; SaveAsync checks it.
    /// </summary>
    private string _port = string.Empty;
    private int _ipVersionIndex;
    private bool _otherSettingsExpanded;
    private string _dns = string.Empty;
    private string _exitLoc = string.Empty;
    private int _targetStrategyIndex;
    private string _commandText = string.Empty;
    private bool _isScanning;
    private bool _showScanBlocked;

    public AddServerAetherViewModel(AetherItem? item)
    {
        // A null item starts a new profile with AetherItem's defaults and a fresh id.
        _item = item ?? new AetherItem();
        // Log is set by its property initializer before the constructor body runs, so the core
        // gets the editor's live log.
        _core = new AetherCore(Log);
        // A set starts checked when the item lists its name.
        PsiphonCdnSetOptions = CdnSetNames.Select(n => new PsiphonCdnSetItem(n) { IsSelected = _item.PsiphonCdnSets.Contains(n) }).ToList();

        // The fields are set directly rather than through the properties, so SettingsChanged does
        // not run once per setting while loading; the command is built once after all of them are
        // set.
        _remarks = _item.Remarks;
        // IndexOf falls back to 0 for an unknown token, so a stored protocol of "xyz" opens as the
        // first protocol, wg.
        _protocolIndex = IndexOf(Protocols, _item.Protocol);
        _transportIndex = IndexOf(Transports, _item.Transport);
        _masqueSni = _item.MasqueSni;
        _fragment = _item.Fragment;
        _fragmentSize = _item.FragmentSize;
        _fragmentDelay = _item.FragmentDelay;
        _ech = _item.Ech;
        _echDns = _item.EchDns;
        _echDomain = _item.EchDomain;
        _scanModeIndex = IndexOf(ScanModes, _item.ScanMode);
        _obfuscationIndex = IndexOf(Obfuscations, _item.Obfuscation);
        _fingerprintIndex = IndexOf(Fingerprints, _item.Fingerprint);
        // These three go through their field view models; the subscriptions that react to their
        // text are added below.
        ExitNode.Text = _item.ExitNode;
        FinalMask.Text = _item.FinalMask;
        DialMode.Text = _item.DialMode;
        _psiphonIndex = IndexOf(Layers, _item.Psiphon);
        _psiphonModeIndex = IndexOf(PsiphonModes, _item.PsiphonMode);
        _psiphonCdnIps = _item.PsiphonCdnIps;
        _psiphonCdnSni = _item.PsiphonCdnSni;
        _psiphonBundledList = _item.PsiphonBundledList;
        // Regions depends on _psiphonBundledList, so that flag is set first. An empty region, or
        // one missing from the list in use, gives 0 (automatic); with the bundled list, a stored
        // "AT" opens as automatic.
        _psiphonRegionIndex = Math.Max(0, Regions.IndexOf(_item.PsiphonRegion));
        _torIndex = IndexOf(Layers, _item.Tor);
        _torBridgesIndex = IndexOf(TorBridgeChoices, _item.TorBridges);
        _torRelaysIndex = IndexOf(TorRelayChoices, _item.TorRelays);
        _torBridgeLines = _item.TorBridgeLines;
        _wiwOuter = _item.WiwOuter;
        _wiwInner = _item.WiwInner;
        _address = _item.Address;
        // A port of 0 shows as an empty box.
        _port = _item.Port == 0 ? string.Empty : _item.Port.ToString();
        _ipVersionIndex = IndexOf(IpVersions, _item.IpVersion);
        _dns = _item.Dns;
        _exitLoc = _item.ExitLoc;
        _targetStrategyIndex = IndexOf(TargetStrategies, _item.TargetStrategy);
        // Built after every field is set, because Options reads the fields and the row flags
        // derived from them.
        _builtCommand = BuildRunCommand();
        // A stored hand-edited command takes precedence, and an empty one means the command
        // follows the settings. If the stored text equals the built command, CommandIsCustom is
        // false.
        _commandText = _item.Command.Length > 0 ? _item.Command : _builtCommand;

        // Edits in the three preset fields and the set check boxes do not pass through Set, so
        // they are wired to SettingsChanged here.
        foreach (var field in new[] { ExitNode, FinalMask, DialMode })
        {
            field.WhenAnyValue(x => x.Text).Subscribe(_ => SettingsChanged());
        }
        foreach (var set in PsiphonCdnSetOptions)
        {
            set.WhenAnyValue(x => x.IsSelected).Subscribe(_ => SettingsChanged());
        }

        SaveCmd = ReactiveCommand.CreateFromTask(SaveAsync);
        // Scan can run while no scan is going and the core file exists. CoreAvailable is checked
        // again each time IsScanning changes; it is not watched itself.
        ScanCmd = ReactiveCommand.CreateFromTask(ScanAsync, this.WhenAnyValue(x => x.IsScanning).Select(s => !s && CoreAvailable));
        // Stopping kills the core, so the running ScanAsync gets a stopped result and its finally
        // clears IsScanning.
        CancelScanCmd = ReactiveCommand.Create(_core.Stop);
        // Completes once the handler of OpenKeysInteraction returns.
        OpenKeysCmd = ReactiveCommand.CreateFromTask(async () => await OpenKeysInteraction.Handle(RxVoid.Default));
        ClearPsiphonCmd = ReactiveCommand.Create(ClearPsiphon);
        UseSettingsCmd = ReactiveCommand.Create(UseSettings);

        // Runs in the background; when the features arrive, the two warnings are raised.
        // GetFeaturesAsync caches the set, so later editors do not start the core again.
        _ = LoadFeaturesAsync();
    }

    /// <summary>
    /// Built once from the tables, so each list's positions match the index properties.
    /// </summary>
    public IReadOnlyList<string> ProtocolLabels { get; } = Labels(Protocols);
    public IReadOnlyList<string> TransportLabels { get; } = Labels(Transports);
    public IReadOnlyList<string> ScanModeLabels { get; } = Labels(ScanModes);
    public IReadOnlyList<string> ObfuscationLabels { get; } = Labels(Obfuscations);
    public IReadOnlyList<string> FingerprintLabels { get; } = Labels(Fingerprints);
    public IReadOnlyList<string> PsiphonLabels { get; } = Labels(Layers);
    public IReadOnlyList<string> PsiphonModeLabels { get; } = Labels(PsiphonModes);
    public IReadOnlyList<string> TorLabels { get; } = Labels(Layers);
    public IReadOnlyList<string> TorBridgesLabels { get; } = Labels(TorBridgeChoices);
    public IReadOnlyList<string> TorRelaysLabels { get; } = Labels(TorRelayChoices);
    public IReadOnlyList<string> IpVersionLabels { get; } = Labels(IpVersions);
    public IReadOnlyList<string> TargetStrategyLabels { get; } = Labels(TargetStrategies);
    public IReadOnlyList<string> EchDnsOptions => AetherChoices.EchDnsOptions;
    public IReadOnlyList<string> EchDomainOptions => AetherChoices.EchDomainOptions;

    /// <summary>Automatic, then the regions of the server list in use: all, or the bundled list's.</summary>
    public IReadOnlyList<string> PsiphonRegionLabels => [ResUI.TbAetherAutomatic, .. Regions.Skip(1)];

    public IReadOnlyList<PsiphonCdnSetItem> PsiphonCdnSetOptions { get; }

    public ExitNodeFieldViewModel ExitNode { get; } = new();
    public PresetFieldViewModel FinalMask { get; } = PresetFieldViewModel.FinalMask();
    public PresetFieldViewModel DialMode { get; } = PresetFieldViewModel.DialMode();
    public AetherLogViewModel Log { get; } = new();

    /// <summary>
    /// Setting properties go through Set, so a real change rebuilds the command and the rows shown;
    /// null text is stored as empty.
    /// </summary>
    public string Remarks { get => _remarks; set => Set(ref _remarks, value ?? string.Empty); }
    public int ProtocolIndex { get => _protocolIndex; set => Set(ref _protocolIndex, value); }
    public int TransportIndex { get => _transportIndex; set => Set(ref _transportIndex, value); }
    public string MasqueSni { get => _masqueSni; set => Set(ref _masqueSni, value ?? string.Empty); }
    public bool Fragment { get => _fragment; set => Set(ref _fragment, value); }
    public string FragmentSize { get => _fragmentSize; set => Set(ref _fragmentSize, value ?? string.Empty); }
    public string FragmentDelay { get => _fragmentDelay; set => Set(ref _fragmentDelay, value ?? string.Empty); }
    public bool Ech { get => _ech; set => Set(ref _ech, value); }
    public string EchDns { get => _echDns; set => Set(ref _echDns, value ?? string.Empty); }
    public string EchDomain { get => _echDomain; set => Set(ref _echDomain, value ?? string.Empty); }
    public int ScanModeIndex { get => _scanModeIndex; set => Set(ref _scanModeIndex, value); }
    public int ObfuscationIndex { get => _obfuscationIndex; set => Set(ref _obfuscationIndex, value); }
    public int FingerprintIndex { get => _fingerprintIndex; set => Set(ref _fingerprintIndex, value); }
    public int PsiphonIndex { get => _psiphonIndex; set => Set(ref _psiphonIndex, value); }
    public int PsiphonModeIndex { get => _psiphonModeIndex; set => Set(ref _psiphonModeIndex, value); }
    public string PsiphonCdnIps { get => _psiphonCdnIps; set => Set(ref _psiphonCdnIps, value ?? string.Empty); }
    public string PsiphonCdnSni { get => _psiphonCdnSni; set => Set(ref _psiphonCdnSni, value ?? string.Empty); }
    public int PsiphonRegionIndex { get => _psiphonRegionIndex; set => Set(ref _psiphonRegionIndex, value); }

    /// <summary>Whether Psiphon uses its bundled server list; switching it changes the region list.</summary>
    public bool PsiphonBundledList
    {
        get => _psiphonBundledList;
        set
        {
            if (_psiphonBundledList == value)
            {
                return;
            }
            // The region code is read before the switch and looked up again in the new list, so
            // the same region stays chosen. For example, FR is index 10 in the full list and index
            // 3 in the bundled one, while AT, which the bundled list lacks, falls back to 0
            // (automatic).
            var region = PsiphonRegion;
            Set(ref _psiphonBundledList, value);
            // The label list depends on this flag but is not a settings property, so its change is
            // raised by hand before the index is moved.
            this.RaisePropertyChanged(nameof(PsiphonRegionLabels));
            // Going through the property raises the index change and rebuilds the command for the
            // new region list.
            PsiphonRegionIndex = Math.Max(0, Regions.IndexOf(region));
        }
    }

    public int TorIndex { get => _torIndex; set => Set(ref _torIndex, value); }
    public int TorBridgesIndex { get => _torBridgesIndex; set => Set(ref _torBridgesIndex, value); }
    public int TorRelaysIndex { get => _torRelaysIndex; set => Set(ref _torRelaysIndex, value); }
    public string TorBridgeLines { get => _torBridgeLines; set => Set(ref _torBridgeLines, value ?? string.Empty); }
    public string WiwOuter { get => _wiwOuter; set => Set(ref _wiwOuter, value ?? string.Empty); }
    public string WiwInner { get => _wiwInner; set => Set(ref _wiwInner, value ?? string.Empty); }
    public string Address { get => _address; set => Set(ref _address, value ?? string.Empty); }
    public string Port { get => _port; set => Set(ref _port, value ?? string.Empty); }
    public int IpVersionIndex { get => _ipVersionIndex; set => Set(ref _ipVersionIndex, value); }
    public string Dns { get => _dns; set => Set(ref _dns, value ?? string.Empty); }
    public string ExitLoc { get => _exitLoc; set => Set(ref _exitLoc, value ?? string.Empty); }
    public int TargetStrategyIndex { get => _targetStrategyIndex; set => Set(ref _targetStrategyIndex, value); }

    /// <summary>
    /// The expanded state affects only the view, so it uses RaiseAndSetIfChanged directly and does
    /// not rebuild the command.
    /// </summary>
    public bool PsiphonCdnSetsExpanded
    {
        get => _psiphonCdnSetsExpanded;
        set => this.RaiseAndSetIfChanged(ref _psiphonCdnSetsExpanded, value);
    }

    public bool OtherSettingsExpanded
    {
        get => _otherSettingsExpanded;
        set => this.RaiseAndSetIfChanged(ref _otherSettingsExpanded, value);
    }

    /// <summary>The <c>run</c> command: built from the settings until edited by hand.</summary>
    public string CommandText
    {
        get => _commandText;
        set
        {
            // Not routed through Set, because a hand edit must not rebuild the command;
            // CommandIsCustom is raised with it.
            this.RaiseAndSetIfChanged(ref _commandText, value ?? string.Empty);
            this.RaisePropertyChanged(nameof(CommandIsCustom));
        }
    }

    /// <summary>True while CommandText differs from the command the settings build.</summary>
    public bool CommandIsCustom => _commandText != _builtCommand;

    /// <summary>The count and names of the chosen CDN-IP sets.</summary>
    public string PsiphonCdnSetsSummary => SelectedCdnSets.ToList() is { Count: > 0 } names
        ? string.Format(ResUI.TbAetherCdnSetsSummary, names.Count, string.Join(", ", names))
        : ResUI.TbAetherCdnSetsNone;

    /// <summary>WARP carries the traffic: neither Psiphon nor Tor runs without it.</summary>
    public bool WarpUsed => Token(Layers, _psiphonIndex) != Direct && Token(Layers, _torIndex) != Direct;
    public bool ShowTransport => WarpUsed && Protocol == Masque;
    public bool ShowFragment => ShowTransport && Token(Transports, _transportIndex) == "h2";
    public bool ShowFragmentSizes => ShowFragment && _fragment;
    public bool ShowEch => ShowTransport;
    public bool ShowEchFields => ShowEch && _ech;
    public bool ShowObfuscation => WarpUsed && Protocol != Masque;
    /// <summary>
    /// Hops and endpoint never show together: wiw shows the outer and inner hops, and the other
    /// protocols show the endpoint.
    /// </summary>
    public bool ShowHops => WarpUsed && Protocol == Wiw;
    public bool ShowEndpoint => WarpUsed && Protocol != Wiw;

    /// <summary>What an empty inner hop means: taken from the scan, or the outer hop when scanning is off.</summary>
    public string InnerHopHint => Token(ScanModes, _scanModeIndex) == "off" ? ResUI.TbAetherInnerHopSameAsOuter : ResUI.TbAetherInnerHopFromScan;

    /// <summary>
    /// Any non-empty token counts as on: both on and direct.
    /// </summary>
    public bool PsiphonOn => Token(Layers, _psiphonIndex).Length > 0;
    public bool PsiphonCdnShown => PsiphonOn && Token(PsiphonModes, _psiphonModeIndex) == "cdn";
    /// <summary>
    /// The SNI row appears once CDN IPs have been typed.
    /// </summary>
    public bool PsiphonCdnSniShown => PsiphonCdnShown && !string.IsNullOrWhiteSpace(_psiphonCdnIps);
    /// <summary>
    /// Hidden while the features are unknown. When the core is missing, GetFeaturesAsync returns an
    /// empty set, so this warning shows then too.
    /// </summary>
    public bool ShowPsiphonUnavailable => PsiphonOn && _features is { } f && !f.Contains("psiphon");
    public bool TorOn => Token(Layers, _torIndex).Length > 0;
    public bool TorRelaysShown => TorOn && TorBridges.Length == 0;
    public bool TorBridgeLinesShown => TorOn && TorBridges == Custom;
    /// <summary>
    /// The named bridge transports need the pt feature; none and custom do not show this warning.
    /// </summary>
    public bool ShowTorTransportsUnavailable => TorOn && TorBridges is not ("" or Custom) && _features is { } f && !f.Contains("pt");

    /// <summary>
    /// Checks again on each read whether the core file exists.
    /// </summary>
    public bool CoreAvailable => AetherCore.CoreAvailable;

    /// <summary>The last scan ended with the core's blocked exit code: no endpoint answered.</summary>
    public bool ShowScanBlocked
    {
        get => _showScanBlocked;
        private set => this.RaiseAndSetIfChanged(ref _showScanBlocked, value);
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // NotScanning and ScanText derive from this flag, so they are raised with it.
            this.RaiseAndSetIfChanged(ref _isScanning, value);
            this.RaisePropertyChanged(nameof(NotScanning));
            this.RaisePropertyChanged(nameof(ScanText));
        }
    }

    public bool NotScanning => !_isScanning;

    public string ScanText => _isScanning ? ResUI.TbAetherScanning : ResUI.TbAetherScan;

    public ReactiveCommand<RxVoid, RxVoid> SaveCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ScanCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelScanCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenKeysCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearPsiphonCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> UseSettingsCmd { get; }

    /// <summary>Asks how to go on when no WARP keys of the protocol's kind are stored.</summary>
    public Interaction<AetherKeysQuestion, EAetherKeysChoice> KeysMissingInteraction { get; } = new();

    /// <summary>Opens the keys window; returns once it is closed.</summary>
    public Interaction<RxVoid, RxVoid> OpenKeysInteraction { get; } = new();

    /// <summary>Called when the window closes: stops a running scan.</summary>
    public void OnClosed() => _core.Stop();

    /// <summary>
    /// The chosen protocol's token, or empty when the index is out of range.
    /// </summary>
    private string Protocol => Token(Protocols, _protocolIndex);
    private IEnumerable<string> SelectedCdnSets => PsiphonCdnSetOptions.Where(s => s.IsSelected).Select(s => s.Name);
    private string TorBridges => Token(TorBridgeChoices, _torBridgesIndex);
    /// <summary>
    /// Rebuilt on each read: an empty entry for automatic, then the list in use, so index i here
    /// matches index i of PsiphonRegionLabels.
    /// </summary>
    private List<string> Regions => [string.Empty, .. _psiphonBundledList ? BundledRegions : AllRegions];
    /// <summary>
    /// An index outside the list in use gives no region.
    /// </summary>
    private string PsiphonRegion => _psiphonRegionIndex >= 0 && _psiphonRegionIndex < Regions.Count ? Regions[_psiphonRegionIndex] : string.Empty;

    private static IReadOnlyList<string> Labels((string Label, string Token)[] choices) => choices.Select(c => c.Label).ToList();

    /// <summary>
    /// An index out of range, such as -1, gives the empty token, which adds no option to the
    /// command.
    /// </summary>
    private static string Token((string Label, string Token)[] choices, int index) =>
        index >= 0 && index < choices.Length ? choices[index].Token : string.Empty;

    /// <summary>
    /// FindIndex gives -1 for an unknown token, and Math.Max turns that into 0, the first choice.
    /// </summary>
    private static int IndexOf((string Label, string Token)[] choices, string token) =>
        Math.Max(0, Array.FindIndex(choices, c => c.Token == token));

    /// <summary>
    /// An equal value returns early, so nothing is raised or rebuilt; otherwise the change is
    /// raised under the calling property's name and the settings are applied again.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        this.RaiseAndSetIfChanged(ref field, value, propertyName);
        SettingsChanged();
    }

    /// <summary>Updates the rows, the summary and, while it follows the settings, the command.</summary>
    private void SettingsChanged()
    {
        // Read before the rebuild because it compares with the old built command; a command that
        // matched the old settings is therefore replaced and keeps following the settings.
        var custom = CommandIsCustom;
        _builtCommand = BuildRunCommand();
        if (custom)
        {
            // A hand-edited command is kept, but it may now match or stop matching the new built
            // command, so the flag is raised again.
            this.RaisePropertyChanged(nameof(CommandIsCustom));
        }
        else
        {
            // Set through CommandText so that the view and CommandIsCustom update.
            CommandText = _builtCommand;
        }

        // These computed properties do not notify on their own, so each is raised here; a new
        // computed row property must be added to this list or the view will not update it.
        foreach (var name in (string[])[nameof(WarpUsed), nameof(ShowTransport), nameof(ShowFragment), nameof(ShowFragmentSizes), nameof(ShowEch),
                     nameof(ShowEchFields), nameof(ShowObfuscation), nameof(ShowHops), nameof(ShowEndpoint), nameof(InnerHopHint), nameof(PsiphonOn),
                     nameof(PsiphonCdnShown), nameof(PsiphonCdnSniShown), nameof(ShowPsiphonUnavailable), nameof(TorOn), nameof(TorRelaysShown),
                     nameof(TorBridgeLinesShown), nameof(ShowTorTransportsUnavailable), nameof(PsiphonCdnSetsSummary)])
        {
            this.RaisePropertyChanged(name);
        }
    }

    /// <summary>The core's options for the settings in use, in the order of the form.</summary>
    private List<(string Name, string? Value)> Options()
    {
        // A hidden row gives an empty value, which BuildCommand drops.
        string If(bool shown, string value) => shown ? value : string.Empty;
        // final-mask and dial-mode are passed only when the exit node field reports freedom.
        var freedom = ExitNode.IsFreedom;
        return
        [
            ("protocol", If(WarpUsed, Protocol)),
            ("transport", If(ShowTransport, Token(Transports, _transportIndex))),
            ("sni", If(ShowTransport, _masqueSni)),
            ("fragment", If(ShowFragmentSizes, string.IsNullOrWhiteSpace(_fragmentSize) ? bool.TrueString : _fragmentSize)),
            ("fragment-delay", If(ShowFragmentSizes, _fragmentDelay)),
            ("ech", If(ShowEchFields, bool.TrueString)),
            ("ech-dns", If(ShowEchFields, _echDns)),
            ("ech-domain", If(ShowEchFields, _echDomain)),
            ("fingerprint", If(ShowTransport, Token(Fingerprints, _fingerprintIndex))),
            ("exit", ExitNode.Text),
            ("final-mask", If(freedom, FinalMask.Text)),
            ("dial-mode", If(freedom, DialMode.Text)),
            ("scan", If(WarpUsed, Token(ScanModes, _scanModeIndex))),
            ("obfuscation", If(ShowObfuscation, Token(Obfuscations, _obfuscationIndex))),
            ("psiphon", Token(Layers, _psiphonIndex)),
            ("psiphon-mode", If(PsiphonOn, Token(PsiphonModes, _psiphonModeIndex))),
            ("cdn-ips", If(PsiphonCdnShown, _psiphonCdnIps)),
            ("cdn-sni", If(PsiphonCdnSniShown, _psiphonCdnSni)),
            ("cdn-sets", If(PsiphonCdnShown, string.Join(",", SelectedCdnSets))),
            ("region", If(PsiphonOn, PsiphonRegion)),
            ("bundled-list", If(PsiphonOn && _psiphonBundledList, bool.TrueString)),
            ("tor", Token(Layers, _torIndex)),
            ("bridges", If(TorOn, TorBridges)),
            ("bridge-lines", If(TorBridgeLinesShown, _torBridgeLines)),
            ("relays", If(TorRelaysShown, Token(TorRelayChoices, _torRelaysIndex))),
            ("outer", If(ShowHops, _wiwOuter)),
            ("inner", If(ShowHops, _wiwInner)),
            ("endpoint", If(ShowEndpoint && _address.Length > 0, _port.Length > 0 ? $"{_address}:{_port}" : _address)),
            ("ip", If(WarpUsed, Token(IpVersions, _ipVersionIndex))),
            ("dns", If(WarpUsed, _dns)),
            ("exit-location", If(WarpUsed, _exitLoc)),
            ("target-strategy", Token(TargetStrategies, _targetStrategyIndex))
        ];
    }

    /// <summary>
    /// Drops a hand-edited command and goes back to following the settings.
    /// </summary>
    private void UseSettings() => CommandText = _builtCommand;

    /// <summary>
    /// BuildCommand skips empty values and turns True into a bare flag.
    /// </summary>
    private string BuildRunCommand() => AetherCore.BuildCommand("run", Options());

    private async Task LoadFeaturesAsync()
    {
        _features = await AetherCore.GetFeaturesAsync();
        // _features is read by these two properties alone, so they are the only ones raised.
        this.RaisePropertyChanged(nameof(ShowPsiphonUnavailable));
        this.RaisePropertyChanged(nameof(ShowTorTransportsUnavailable));
    }

    private void ClearPsiphon()
    {
        // Resets through the properties, so each step rebuilds the command and the rows.
        var defaults = new AetherItem();
        PsiphonIndex = IndexOf(Layers, defaults.Psiphon);
        PsiphonModeIndex = IndexOf(PsiphonModes, defaults.PsiphonMode);
        PsiphonCdnIps = defaults.PsiphonCdnIps;
        PsiphonCdnSni = defaults.PsiphonCdnSni;
        foreach (var set in PsiphonCdnSetOptions)
        {
            // Each unchecked set triggers its own rebuild through the constructor's subscription.
            set.IsSelected = false;
        }
        // The region is zeroed after the list switch because switching the list keeps the current
        // region.
        PsiphonBundledList = defaults.PsiphonBundledList;
        PsiphonRegionIndex = 0;
    }

    /// <summary>
    /// True when WARP keys of the protocol's kind are stored, WARP is not used, or the user chose to
    /// go on without them or fetched them in the keys window.
    /// </summary>
    private async Task<bool> KeysReadyAsync(bool scan)
    {
        // Keys are stored by kind: masque uses masque keys, and wg and wiw both use wg keys.
        var kind = Protocol == Masque ? Masque : "wg";
        // A local function so that the check runs again after the keys window closes.
        bool HasKeys() => AppManager.Instance.Config.AetherKeys.Keys.ContainsKey(kind);
        // Without WARP, no keys are needed.
        if (!WarpUsed || HasKeys())
        {
            return true;
        }

        // The view answers this question; CanGetKeys is passed as whether the core file exists.
        switch (await KeysMissingInteraction.Handle(new AetherKeysQuestion(scan, CoreAvailable)))
        {
            case EAetherKeysChoice.Proceed:
                return true;

            case EAetherKeysChoice.RenewKeys:
                await OpenKeysInteraction.Handle(RxVoid.Default);
                // Renewing counts as ready only when keys of this kind exist after the window
                // closes.
                return HasKeys();

            // Cancel, or any other answer, stops the save or scan.
            default:
                return false;
        }
    }

    private async Task SaveAsync()
    {
        // Checks run in order, and the first that fails ends the save; nothing is written to the
        // item until all of them pass.
        if (string.IsNullOrWhiteSpace(_remarks))
        {
            NoticeManager.Instance.Enqueue(ResUI.FillRemarks);
            return;
        }
        // The port is parsed even when the endpoint row is hidden. There, an invalid port is not
        // reported but is saved as 0; for example, 70000 fails the range check and, with wiw, is
        // saved as 0.
        var portValid = int.TryParse(_port, out var port) && port is >= 1 and <= 65535;
        if (ShowEndpoint && !portValid)
        {
            NoticeManager.Instance.Enqueue(ResUI.MsgAetherInvalidPort);
            return;
        }
        // May ask the user and open the keys window; a declined answer ends the save without a
        // notice.
        if (!await KeysReadyAsync(false))
        {
            return;
        }

        // Hidden settings are written back too, so switching protocol and switching back later
        // restores their values.
        _item.Remarks = _remarks;
        _item.Protocol = Protocol;
        _item.Transport = Token(Transports, _transportIndex);
        _item.MasqueSni = _masqueSni;
        _item.Fragment = _fragment;
        _item.FragmentSize = _fragmentSize;
        _item.FragmentDelay = _fragmentDelay;
        _item.Ech = _ech;
        _item.EchDns = _echDns;
        _item.EchDomain = _echDomain;
        _item.ScanMode = Token(ScanModes, _scanModeIndex);
        _item.Obfuscation = Token(Obfuscations, _obfuscationIndex);
        _item.Fingerprint = Token(Fingerprints, _fingerprintIndex);
        _item.ExitNode = ExitNode.Text;
        _item.FinalMask = FinalMask.Text;
        _item.DialMode = DialMode.Text;
        _item.Psiphon = Token(Layers, _psiphonIndex);
        _item.PsiphonMode = Token(PsiphonModes, _psiphonModeIndex);
        _item.PsiphonCdnIps = _psiphonCdnIps;
        _item.PsiphonCdnSni = _psiphonCdnSni;
        // The names are stored in the order of CdnSetNames.
        _item.PsiphonCdnSets = SelectedCdnSets.ToList();
        _item.PsiphonRegion = PsiphonRegion;
        _item.PsiphonBundledList = _psiphonBundledList;
        _item.Tor = Token(Layers, _torIndex);
        _item.TorBridges = TorBridges;
        _item.TorRelays = Token(TorRelayChoices, _torRelaysIndex);
        _item.TorBridgeLines = _torBridgeLines;
        _item.WiwOuter = _wiwOuter;
        _item.WiwInner = _wiwInner;
        _item.Address = _address;
        // Zero when the text is not a valid port.
        _item.Port = portValid ? port : 0;
        _item.IpVersion = Token(IpVersions, _ipVersionIndex);
        _item.Dns = _dns;
        _item.ExitLoc = _exitLoc;
        _item.TargetStrategy = Token(TargetStrategies, _targetStrategyIndex);
        // An empty command means the profile follows its settings when it is next opened.
        _item.Command = CommandIsCustom ? _commandText : string.Empty;

        // Matched by IndexId: an existing profile is replaced at the first position with that id,
        // and a new one is appended.
        var items = AppManager.Instance.Config.AetherItems;
        var index = items.FindIndex(i => i.IndexId == _item.IndexId);
        if (index >= 0)
        {
            items[index] = _item;
        }
        else
        {
            items.Add(_item);
        }
        // SaveConfig writes the whole config file, not only this profile.
        AppManager.Instance.SaveConfig();
        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
    }

    /// <summary>Scans for endpoints; the best fills the endpoint, or with WARP in WARP the best two fill the hops.</summary>
    private async Task ScanAsync()
    {
        // A scan also needs keys unless WARP is unused; the question tells the view that it comes
        // from a scan.
        if (!await KeysReadyAsync(true))
        {
            return;
        }

        // The blocked notice from an earlier scan is cleared before the new run.
        ShowScanBlocked = false;
        IsScanning = true;
        try
        {
            var result = await _core.RunAsync(AetherCore.BuildCommand("scan", Options().Where(o => ScanOptions.Contains(o.Name))));
            // Blocked is false when the user stopped the run.
            ShowScanBlocked = result.Blocked;
            // Collects the values of every result named endpoint, in the order the core printed
            // them; the first is used as the best.
            var endpoints = result.Results.Where(r => r.Key == "endpoint").Select(r => r.Value).ToList();
            if (Protocol == Wiw)
            {
                // wiw needs two endpoints: the first becomes the outer hop and the second the
                // inner. With fewer than two, both hops stay as they were.
                if (endpoints.Count >= 2)
                {
                    WiwOuter = endpoints[0];
                    WiwInner = endpoints[1];
                }
            }
            else if (endpoints.Count > 0 && endpoints[0].LastIndexOf(':') is var colon and > 0)
            {
                // Splits at the last colon so that an address with colons of its own keeps them;
                // for example a.b.c.d:2408 gives address a.b.c.d and port 2408. An endpoint with
                // no colon, or with one only at the start, is ignored.
                Address = endpoints[0][..colon];
                // Setting Address and Port through their properties rebuilds the command with the
                // new endpoint.
                Port = endpoints[0][(colon + 1)..];
            }
        }
        finally
        {
            // Runs after a stop or a thrown error too, so the scan command becomes available
            // again.
            IsScanning = false;
        }
    }
}
