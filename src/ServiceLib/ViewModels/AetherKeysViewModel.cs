/*
 * Backs the keys window: it loads the saved key-fetch settings, keeps a command line in step with
 * them, runs that command through the core and writes the settings back when the window closes.
 * Each setting setter goes through SetSetting, which calls SettingsChanged. SettingsChanged
 * rebuilds CommandText with BuildCommand unless the user has edited the command, and the
 * CommandText setter then recomputes CommandIsCustom by comparing against a fresh build. Selecting
 * a kind option deselects the others through SelectKind. GetKeysCmd runs the command and stores
 * the returned pairs under the selected kind, with IsRenewing set for the whole run.
 */
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// A key kind of the keys window; one kind is selected at a time.
/// </summary>
public class AetherKeyKindOption(string label, string kind) : ReactiveObject
{
    private bool _isSelected;

    public string Label { get; } = label;

    internal string Kind { get; } = kind;

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}

/// <summary>
/// A WARP API host name offered for the API address, SNI and host: a short name and the host.
/// </summary>
public record AetherApiNameOption(string Display, string Value);

/// <summary>
/// The keys window: the settings of the <c>keys</c> command, the command built from them, and the
/// run of the core that fetches WARP keys of the chosen kind into the config.
/// </summary>
public class AetherKeysViewModel : ReactiveObject
{
    private readonly AetherCore _core;
    /// <summary>
    /// The constructor replaces this value when it selects the saved kind, or the first option,
    /// through SelectKind.
    /// </summary>
    private string _kind = "wg";
    private string _apiAddress;
    private string _apiSni;
    private string _apiHost;
    private bool _fragment;
    private string _fragmentSize;
    private string _fragmentDelay;
    private bool _ech;
    private string _echDns;
    private string _echDomain;
    private int _fingerprintIndex;
    private string _commandText = string.Empty;
    private bool _commandIsCustom;
    private bool _isRenewing;
    private bool _blocked;

    public AetherKeysViewModel()
    {
        _core = new AetherCore(Log);
        var keys = AppManager.Instance.Config.AetherKeys;
        // Fields are assigned directly rather than through the setters, so no command is rebuilt
        // until every setting has been loaded.
        _apiAddress = keys.ApiAddress;
        _apiSni = keys.ApiSni;
        _apiHost = keys.ApiHost;
        _fragment = keys.Fragment;
        _fragmentSize = keys.FragmentSize;
        _fragmentDelay = keys.FragmentDelay;
        _ech = keys.Ech;
        _echDns = keys.EchDns;
        _echDomain = keys.EchDomain;
        // IndexOf returns -1 for a saved fingerprint that is not in the list, and Math.Max turns
        // that into 0, the first label.
        _fingerprintIndex = Math.Max(0, FingerprintLabels.ToList().IndexOf(keys.Fingerprint));
        ExitNode.Text = keys.ExitNode;
        FinalMask.Text = keys.FinalMask;
        DialMode.Text = keys.DialMode;

        // The subscriptions must exist before the saved kind is selected below, so that setting
        // IsSelected reaches SelectKind. Each subscription first emits the current false value,
        // which is ignored.
        foreach (var option in KindOptions)
        {
            option.WhenAnyValue(o => o.IsSelected).Subscribe(selected =>
            {
                if (selected)
                {
                    SelectKind(option.Kind);
                }
            });
        }
        (KindOptions.FirstOrDefault(o => o.Kind == keys.Kind) ?? KindOptions[0]).IsSelected = true;

        // Each subscription fires at once with the current text and again on every edit,
        // rebuilding the command while it is not custom.
        ExitNode.WhenAnyValue(x => x.Text).Subscribe(_ => SettingsChanged());
        FinalMask.WhenAnyValue(x => x.Text).Subscribe(_ => SettingsChanged());
        DialMode.WhenAnyValue(x => x.Text).Subscribe(_ => SettingsChanged());
        // An empty saved command means none was custom, so one is built from the settings. A saved
        // command that equals the built one is treated as not custom by the CommandText setter.
        CommandText = keys.Command.Length > 0 ? keys.Command : BuildCommand();

        GetKeysCmd = ReactiveCommand.CreateFromTask(GetKeysAsync,
            this.WhenAnyValue(x => x.IsRenewing).Select(renewing => CoreAvailable && !renewing));
        CancelCmd = ReactiveCommand.Create(_core.Stop);
        // Assigning the built command makes CommandIsCustom false, so later setting changes
        // rebuild the command again.
        UseSettingsCmd = ReactiveCommand.Create(() => { CommandText = BuildCommand(); });
    }

    public IReadOnlyList<AetherKeyKindOption> KindOptions { get; } =
        [new(ResUI.TbAetherWireGuard, "wg"), new(ResUI.TbAetherMasque, "masque")];

    public IReadOnlyList<AetherApiNameOption> ApiNameOptions { get; } =
    [
        new(ResUI.TbAetherApiWarp, "api.cloudflareclient.com"),
        new(ResUI.TbAetherApiZeroTrust, "zero-trust-client.cloudflareclient.com"),
        new(ResUI.TbAetherApiConnectivity, "connectivity.cloudflareclient.com")
    ];

    public IReadOnlyList<string> EchDnsOptions => AetherChoices.EchDnsOptions;

    public IReadOnlyList<string> EchDomainOptions => AetherChoices.EchDomainOptions;

    public IReadOnlyList<string> FingerprintLabels => AetherChoices.Fingerprints;

    public string ApiAddress
    {
        get => _apiAddress;
        // Null is stored as empty. Passing the held-name property makes the shown option name
        // follow the new address.
        set => SetSetting(ref _apiAddress, value ?? string.Empty, nameof(ApiAddressHeldName));
    }

    public string ApiSni
    {
        get => _apiSni;
        set => SetSetting(ref _apiSni, value ?? string.Empty, nameof(ApiSniHeldName));
    }

    public string ApiHost
    {
        get => _apiHost;
        set => SetSetting(ref _apiHost, value ?? string.Empty, nameof(ApiHostHeldName));
    }

    /// <summary>The Display of the API name option whose Value equals ApiAddress, else empty.</summary>
    public string ApiAddressHeldName => HeldName(ApiAddress);

    public string ApiSniHeldName => HeldName(ApiSni);

    public string ApiHostHeldName => HeldName(ApiHost);

    public bool Fragment
    {
        get => _fragment;
        set => SetSetting(ref _fragment, value);
    }

    public string FragmentSize
    {
        get => _fragmentSize;
        set => SetSetting(ref _fragmentSize, value ?? string.Empty);
    }

    public string FragmentDelay
    {
        get => _fragmentDelay;
        set => SetSetting(ref _fragmentDelay, value ?? string.Empty);
    }

    public bool Ech
    {
        get => _ech;
        set => SetSetting(ref _ech, value);
    }

    public string EchDns
    {
        get => _echDns;
        set => SetSetting(ref _echDns, value ?? string.Empty);
    }

    public string EchDomain
    {
        get => _echDomain;
        set => SetSetting(ref _echDomain, value ?? string.Empty);
    }

    /// <summary>The index into FingerprintLabels.</summary>
    public int FingerprintIndex
    {
        get => _fingerprintIndex;
        // Out-of-range values are kept here and are only clamped when Fingerprint is read.
        set => SetSetting(ref _fingerprintIndex, value);
    }

    public ExitNodeFieldViewModel ExitNode { get; } = new();

    public PresetFieldViewModel FinalMask { get; } = PresetFieldViewModel.FinalMask();

    public PresetFieldViewModel DialMode { get; } = PresetFieldViewModel.DialMode();

    /// <summary>The <c>keys</c> command; rebuilt from the settings on each change while not custom.</summary>
    public string CommandText
    {
        get => _commandText;
        set
        {
            this.RaiseAndSetIfChanged(ref _commandText, value ?? string.Empty);
            // This check runs after every assignment, including those from SettingsChanged. Typed
            // text that differs from the build stays custom, and editing it back to exactly the
            // built text clears the flag.
            CommandIsCustom = _commandText != BuildCommand();
        }
    }

    /// <summary>True while CommandText differs from what the settings build.</summary>
    public bool CommandIsCustom
    {
        get => _commandIsCustom;
        private set => this.RaiseAndSetIfChanged(ref _commandIsCustom, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> UseSettingsCmd { get; }

    /// <summary>Runs CommandText and stores the keys it returns under the selected kind.</summary>
    public ReactiveCommand<RxVoid, RxVoid> GetKeysCmd { get; }

    /// <summary>Stops a running Get keys.</summary>
    public ReactiveCommand<RxVoid, RxVoid> CancelCmd { get; }

    /// <summary>
    /// Shows the getting label during a run, the renew label when keys are already stored for the
    /// selected kind, and the get label otherwise. IsRenewing and SelectKind raise its change.
    /// </summary>
    public string GetKeysText => IsRenewing ? ResUI.TbAetherGettingKeys
        : AppManager.Instance.Config.AetherKeys.Keys.ContainsKey(_kind) ? ResUI.TbAetherRenewKeys
        : ResUI.TbAetherGetKeys;

    public bool IsRenewing
    {
        get => _isRenewing;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isRenewing, value);
            // NotRenewing and GetKeysText are computed, so their changes have to be raised by
            // hand.
            this.RaisePropertyChanged(nameof(NotRenewing));
            this.RaisePropertyChanged(nameof(GetKeysText));
        }
    }

    public bool NotRenewing => !IsRenewing;

    /// <summary>True when the last run ended with exit code 2: the network blocks the API.</summary>
    public bool Blocked
    {
        get => _blocked;
        private set => this.RaiseAndSetIfChanged(ref _blocked, value);
    }

    public bool CoreAvailable { get; } = AetherCore.CoreAvailable;

    public AetherLogViewModel Log { get; } = new();

    /// <summary>Stops a run and stores the window's settings in the config.</summary>
    public void OnClosed()
    {
        _core.Stop();
        var keys = AppManager.Instance.Config.AetherKeys;
        keys.Kind = _kind;
        keys.ApiAddress = ApiAddress;
        keys.ApiSni = ApiSni;
        keys.ApiHost = ApiHost;
        keys.Fragment = Fragment;
        keys.FragmentSize = FragmentSize;
        keys.FragmentDelay = FragmentDelay;
        keys.Ech = Ech;
        keys.EchDns = EchDns;
        keys.EchDomain = EchDomain;
        keys.Fingerprint = Fingerprint;
        keys.ExitNode = ExitNode.Text;
        keys.FinalMask = FinalMask.Text;
        keys.DialMode = DialMode.Text;
        // Only a custom command is stored. The empty string tells the constructor to build the
        // command from the settings.
        keys.Command = CommandIsCustom ? CommandText : string.Empty;
        AppManager.Instance.SaveConfig();
    }

    private string Fingerprint => FingerprintLabels[Math.Clamp(FingerprintIndex, 0, FingerprintLabels.Count - 1)];

    /// <summary>
    /// For example, ApiAddress "api.cloudflareclient.com" yields the Display of the first option,
    /// and any host not in the list yields empty.
    /// </summary>
    private string HeldName(string value) => ApiNameOptions.FirstOrDefault(o => o.Value == value)?.Display ?? string.Empty;

    private void SetSetting<T>(ref T field, T value, string? heldName = null, [CallerMemberName] string? propertyName = null)
    {
        // Returning early on an unchanged value skips the rebuild in SettingsChanged as well as
        // the notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        // propertyName is filled by CallerMemberName with the calling setter's property.
        this.RaiseAndSetIfChanged(ref field, value, propertyName);
        if (heldName is not null)
        {
            this.RaisePropertyChanged(heldName);
        }
        SettingsChanged();
    }

    private void SelectKind(string kind)
    {
        _kind = kind;
        foreach (var option in KindOptions)
        {
            // Setting the chosen option true again changes nothing, and the other options emit
            // false, which the subscriptions ignore, so this loop does not recurse.
            option.IsSelected = option.Kind == kind;
        }
        this.RaisePropertyChanged(nameof(GetKeysText));
        SettingsChanged();
    }

    /// <summary>Rebuilds CommandText unless it is custom, and says again whether it is.</summary>
    private void SettingsChanged() => CommandText = CommandIsCustom ? CommandText : BuildCommand();

    /// <summary>
    /// Fragment and ECH values are passed only when their switch is on, and null otherwise.
    /// Fragment carries the size, or True when the size is blank. Final mask and dial mode are
    /// passed only when the exit node is empty or freedom.
    /// </summary>
    private string BuildCommand() => AetherCore.BuildCommand("keys",
    [
        ("kind", _kind),
        ("api-address", ApiAddress),
        ("api-sni", ApiSni),
        ("api-host", ApiHost),
        ("fragment", Fragment ? (string.IsNullOrWhiteSpace(FragmentSize) ? bool.TrueString : FragmentSize) : null),
        ("fragment-delay", Fragment ? FragmentDelay : null),
        ("ech", Ech ? bool.TrueString : null),
        ("ech-dns", Ech ? EchDns : null),
        ("ech-domain", Ech ? EchDomain : null),
        ("fingerprint", Fingerprint),
        ("exit", ExitNode.Text),
        ("final-mask", ExitNode.IsFreedom ? FinalMask.Text : null),
        ("dial-mode", ExitNode.IsFreedom ? DialMode.Text : null)
    ]);

    private async Task GetKeysAsync()
    {
        // This disables GetKeysCmd through its canExecute and switches the button label.
        IsRenewing = true;
        try
        {
            var result = await _core.RunAsync(CommandText);
            // Blocked is set before the exit-code check, so a failed run still reports it.
            Blocked = result.Blocked;
            if (result.ExitCode != 0)
            {
                return;
            }

            var keys = new Dictionary<string, string>();
            foreach (var (name, value) in result.Results)
            {
                // If a name repeats, a later value overwrites the earlier one.
                keys[name] = value;
            }
            // This replaces all stored keys for the kind. The config is saved here rather than
            // waiting for OnClosed.
            AppManager.Instance.Config.AetherKeys.Keys[_kind] = keys;
            AppManager.Instance.SaveConfig();
            NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
        }
        finally
        {
            // Runs even when RunAsync throws, so the button is enabled again and its label
            // recomputed.
            IsRenewing = false;
        }
    }
}
