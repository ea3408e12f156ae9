using System.Windows.Input;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Xunit;

namespace ServiceLib.Tests;

public sealed class AddServerAetherViewModelTests : IDisposable
{
    /// <summary>
    /// Order matters, because expected flag strings list names in this order. Flag reads them by
    /// reflection, so a renamed property must be renamed here too.
    /// </summary>
    private static readonly string[] FlagNames =
    [
        "WarpUsed", "ShowTransport", "ShowFragment", "ShowFragmentSizes", "ShowEch", "ShowEchFields", "ShowObfuscation", "ShowHops",
        "ShowEndpoint", "PsiphonOn", "PsiphonCdnShown", "PsiphonCdnSniShown", "TorOn", "TorRelaysShown", "TorBridgeLinesShown"
    ];

    private readonly List<string> _notices = [];

    public AddServerAetherViewModelTests()
    {
        // The config is a shared singleton, so each test starts with no items and no stored keys.
        Config.AetherItems.Clear();
        Config.AetherKeys.Keys.Clear();
        // Notices are collected per instance and unhooked in Dispose, so one test does not see
        // another's.
        NoticeManager.Instance.NoticeEnqueued += _notices.Add;
    }

    private static Config Config => AppManager.Instance.Config;

    public void Dispose() => NoticeManager.Instance.NoticeEnqueued -= _notices.Add;

    [Fact]
    public async Task SaveStoresTheChosenSettingsAndLoadsThemBack()
    {
        // An entry under masque, even an empty one, counts as keys held for protocol index 1.
        Config.AetherKeys.Keys["masque"] = [];
        var vm = new AddServerAetherViewModel(null);
        vm.KeysMissingInteraction.RegisterHandler(i => i.SetOutput(EAetherKeysChoice.Proceed));
        vm.OpenKeysInteraction.RegisterHandler(i => i.SetOutput(RxVoid.Default));
        vm.Remarks = "home";
        vm.ProtocolIndex = 1;
        vm.TransportIndex = 1;
        vm.ScanModeIndex = 2;
        vm.Address = "1.2.3.4";
        vm.Port = "443";
        vm.PsiphonIndex = 1;
        vm.PsiphonModeIndex = 1;
        vm.PsiphonBundledList = true;
        vm.PsiphonRegionIndex = 2;
        vm.PsiphonCdnSetOptions[1].IsSelected = true;
        vm.ExitNode.Text = "freedom";

        await vm.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        var item = Assert.Single(Config.AetherItems);
        // Protocol 1 maps to masque, transport 1 to h2, scan mode 2 to full, Psiphon 1 to on, mode
        // 1 to cdn and region 2 to DE. The command is empty because it was not custom.
        Assert.Equal(("home", "masque", "h2", "full", "on", "cdn", "DE", 443, ""),
            (item.Remarks, item.Protocol, item.Transport, item.ScanMode, item.Psiphon, item.PsiphonMode, item.PsiphonRegion, item.Port, item.Command));
        // CDN set option 1 is stored by its name.
        Assert.Equal(["Fastly"], item.PsiphonCdnSets);
        Assert.Equal(ResUI.OperationSuccess, Assert.Single(_notices));

        // Reopening the saved item must rebuild the same command, so it is not custom.
        var again = new AddServerAetherViewModel(item) { Remarks = "work" };
        Assert.Equal(vm.CommandText, again.CommandText);
        Assert.False(again.CommandIsCustom);
        await again.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        Assert.Equal("work", Assert.Single(Config.AetherItems).Remarks);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task ScanFillsTheEndpointFromTheCore(int protocol)
    {
        // Stored wg keys keep the scan from asking about missing keys for both protocol 0 and 2.
        Config.AetherKeys.Keys["wg"] = [];
        var vm = new AddServerAetherViewModel(null) { ProtocolIndex = protocol, IpVersionIndex = 1 };

        await vm.ScanCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        // Text[16..] drops the 16 characters of "result endpoint=".
        var endpoints = vm.Log.Entries.Where(e => e.Text.StartsWith("result endpoint=")).Select(e => e.Text[16..]).ToList();
        Assert.True(endpoints.Count >= 2);
        // For protocol 2 the first two endpoints fill the outer and inner hop. Otherwise the first
        // fills address and port.
        Assert.Equal(protocol == 2 ? $"{endpoints[0]} {endpoints[1]}" : endpoints[0],
            protocol == 2 ? $"{vm.WiwOuter} {vm.WiwInner}" : $"{vm.Address}:{vm.Port}");
        Assert.Contains("> aether scan --protocol " + (protocol == 2 ? "wiw" : "wg"), vm.Log.Text);
        Assert.False(vm.ShowScanBlocked);
        Assert.Equal((false, true, ResUI.TbAetherScan), (vm.IsScanning, vm.NotScanning, vm.ScanText));
    }

    [Fact]
    public async Task ClosingStopsARunningScan()
    {
        Config.AetherKeys.Keys["wg"] = [];
        var vm = new AddServerAetherViewModel(null);
        var scan = vm.ScanCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        // This polls until the scan has started, so closing hits a running scan.
        while (!vm.IsScanning)
        {
            await Task.Delay(10, TestContext.Current.CancellationToken);
        }
        Assert.Equal((ResUI.TbAetherScanning, false), (vm.ScanText, ((ICommand)vm.ScanCmd).CanExecute(null)));

        vm.OnClosed();
        await scan;

        // A stopped scan fills no address and shows no blocked notice.
        Assert.Equal(("", false, false), (vm.Address, vm.IsScanning, vm.ShowScanBlocked));
    }

    [Fact]
    public async Task BlockedScanAsksForKeysFirstAndShowsTheNotice()
    {
        var vm = new AddServerAetherViewModel(null);
        AetherKeysQuestion? asked = null;
        vm.KeysMissingInteraction.RegisterHandler(i =>
        {
            asked = i.Input;
            i.SetOutput(EAetherKeysChoice.Proceed);
        });
        // With this variable set the core run reports a blocked result. It is process-wide, so it
        // is cleared in finally.
        Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", "1");
        try
        {
            await vm.ScanCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", null);
        }

        // With no keys stored, the question comes before the scan. The blocked notice still shows
        // and no address is filled.
        Assert.Equal(new AetherKeysQuestion(true, true), asked);
        Assert.True(vm.ShowScanBlocked);
        Assert.Equal("", vm.Address);
    }

    /// <summary>
    /// Expected flags are listed in FlagNames order. Rows with Psiphon index 2 or Tor index 2
    /// expect no WARP flags. CDN IPs of a single space show the CDN row but not the CDN SNI row.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false, false, 0, 0, "", 0, 0, "WarpUsed ShowObfuscation ShowEndpoint")]
    [InlineData(1, 1, true, true, 0, 0, "", 0, 0, "WarpUsed ShowTransport ShowFragment ShowFragmentSizes ShowEch ShowEchFields ShowEndpoint")]
    [InlineData(1, 0, true, false, 0, 0, "", 0, 0, "WarpUsed ShowTransport ShowEch ShowEndpoint")]
    [InlineData(2, 0, false, false, 0, 0, "", 0, 0, "WarpUsed ShowObfuscation ShowHops")]
    [InlineData(1, 1, true, true, 2, 1, "1.1.1.1", 0, 0, "PsiphonOn PsiphonCdnShown PsiphonCdnSniShown")]
    [InlineData(0, 0, false, false, 1, 0, "1.1.1.1", 0, 0, "WarpUsed ShowObfuscation ShowEndpoint PsiphonOn")]
    [InlineData(0, 0, false, false, 1, 1, " ", 0, 0, "WarpUsed ShowObfuscation ShowEndpoint PsiphonOn PsiphonCdnShown")]
    [InlineData(0, 0, false, false, 0, 0, "", 1, 0, "WarpUsed ShowObfuscation ShowEndpoint TorOn TorRelaysShown")]
    [InlineData(0, 0, false, false, 0, 0, "", 1, 1, "WarpUsed ShowObfuscation ShowEndpoint TorOn")]
    [InlineData(0, 0, false, false, 0, 0, "", 2, 5, "TorOn TorBridgeLinesShown")]
    public void RowFlagsFollowTheSettings(int protocol, int transport, bool fragment, bool ech, int psiphon, int psiphonMode, string cdnIps,
        int tor, int bridges, string expected)
    {
        var vm = new AddServerAetherViewModel(null);
        // Flags are read before the changes, so every flag whose value changed must have been
        // notified.
        var before = FlagNames.ToDictionary(n => n, n => Flag(vm, n));
        var notified = new HashSet<string?>();
        vm.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

        vm.ProtocolIndex = protocol;
        vm.TransportIndex = transport;
        vm.Fragment = fragment;
        vm.Ech = ech;
        vm.PsiphonIndex = psiphon;
        vm.PsiphonModeIndex = psiphonMode;
        vm.PsiphonCdnIps = cdnIps;
        vm.TorIndex = tor;
        vm.TorBridgesIndex = bridges;

        Assert.Equal(expected, string.Join(" ", FlagNames.Where(n => Flag(vm, n))));
        Assert.All(FlagNames.Where(n => Flag(vm, n) != before[n]), n => Assert.Contains(n, notified));
    }

    [Fact]
    public void InnerHopHintAndCdnSummaryFollowTheirSettings()
    {
        var vm = new AddServerAetherViewModel(null);
        var notified = new List<string?>();
        vm.PropertyChanged += (_, e) => notified.Add(e.PropertyName);
        // Before any change, the inner hop hint follows the outer hop and no CDN set is chosen.
        Assert.Equal((ResUI.TbAetherInnerHopSameAsOuter, ResUI.TbAetherCdnSetsNone), (vm.InnerHopHint, vm.PsiphonCdnSetsSummary));

        vm.PsiphonCdnSetOptions[0].IsSelected = true;
        vm.PsiphonCdnSetOptions[2].IsSelected = true;
        // Options 0 and 2 give a count of 2 and their names joined with a comma.
        Assert.Equal(string.Format(ResUI.TbAetherCdnSetsSummary, 2, "Cloudflare, Gcore"), vm.PsiphonCdnSetsSummary);
        Assert.Contains(nameof(vm.PsiphonCdnSetsSummary), notified);

        vm.ScanModeIndex = 1;
        Assert.Equal(ResUI.TbAetherInnerHopFromScan, vm.InnerHopHint);
    }

    /// <summary>
    /// Protocol 0 is wg, 1 masque and 2 wiw. The bool turns on both fragment and ECH. Psiphon index
    /// 2 gives a command with no WARP options.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false, 0, "run --protocol wg --scan off --obfuscation off --endpoint 1.2.3.4:2408 --ip auto --target-strategy AsIs")]
    [InlineData(1, 1, true, 0,
        "run --protocol masque --transport h2 --fragment 20 --ech --ech-dns https://d/q --fingerprint chrome --scan off --endpoint 1.2.3.4:2408 --ip auto --target-strategy AsIs")]
    [InlineData(2, 0, false, 0, "run --protocol wiw --scan off --obfuscation off --outer o:1 --ip auto --target-strategy AsIs")]
    [InlineData(0, 0, false, 2, "run --psiphon direct --psiphon-mode direct --target-strategy AsIs")]
    public void CommandIsBuiltFromTheSettingsInUse(int protocol, int transport, bool on, int psiphon, string expected)
    {
        var vm = new AddServerAetherViewModel(null)
        {
            Address = "1.2.3.4", Port = "2408", FragmentSize = "20", EchDns = "https://d/q", WiwOuter = "o:1",
            ProtocolIndex = protocol, TransportIndex = transport, Fragment = on, Ech = on, PsiphonIndex = psiphon
        };

        Assert.Equal(expected, vm.CommandText);
        Assert.False(vm.CommandIsCustom);
    }

    [Fact]
    public async Task CustomCommandIsKeptSavedAndReplacedByUseSettings()
    {
        Config.AetherKeys.Keys["wg"] = [];
        var vm = new AddServerAetherViewModel(null) { Remarks = "r", Port = "2408" };
        // Text that differs from the built command is custom, so the later Address change leaves
        // it alone.
        vm.CommandText = "run --endpoint 9.9.9.9:1";
        vm.Address = "1.2.3.4";
        Assert.Equal(("run --endpoint 9.9.9.9:1", true), (vm.CommandText, vm.CommandIsCustom));

        await vm.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        var item = Assert.Single(Config.AetherItems);
        Assert.Equal("run --endpoint 9.9.9.9:1", item.Command);

        var again = new AddServerAetherViewModel(item);
        Assert.Equal(("run --endpoint 9.9.9.9:1", true), (again.CommandText, again.CommandIsCustom));
        await again.UseSettingsCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        // Use settings rebuilds from the item's settings, and later changes follow the settings
        // again.
        Assert.Contains("--endpoint 1.2.3.4:2408", again.CommandText);
        Assert.False(again.CommandIsCustom);
        again.Port = "500";
        Assert.Contains("--endpoint 1.2.3.4:500", again.CommandText);
    }

    /// <summary>
    /// Remarks of a single space count as empty, and ports 0 and 65536 are out of range. Protocol 2
    /// saves with a port of x, so its port is not checked.
    /// </summary>
    [Theory]
    [InlineData(" ", 0, "2408", "FillRemarks")]
    [InlineData("r", 0, "0", "MsgAetherInvalidPort")]
    [InlineData("r", 0, "65536", "MsgAetherInvalidPort")]
    [InlineData("r", 1, "x", "MsgAetherInvalidPort")]
    [InlineData("r", 2, "x", "OperationSuccess")]
    public async Task SaveChecksRemarksAndPort(string remarks, int protocol, string port, string notice)
    {
        Config.AetherKeys.Keys["wg"] = [];
        Config.AetherKeys.Keys["masque"] = [];
        var vm = new AddServerAetherViewModel(null) { Remarks = remarks, ProtocolIndex = protocol, Port = port };

        await vm.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        // The expected notice is looked up by resource name.
        Assert.Equal(ResUI.ResourceManager.GetString(notice), Assert.Single(_notices));
        Assert.Equal(notice == "OperationSuccess" ? 1 : 0, Config.AetherItems.Count);
    }

    /// <summary>
    /// Protocol index 1 needs masque keys, but only wg keys are stored. Renew keys saves only when
    /// keys exist after the keys window closes. Proceed saves without them.
    /// </summary>
    [Theory]
    [InlineData(EAetherKeysChoice.Proceed, false, true)]
    [InlineData(EAetherKeysChoice.RenewKeys, true, true)]
    [InlineData(EAetherKeysChoice.RenewKeys, false, false)]
    [InlineData(EAetherKeysChoice.Cancel, false, false)]
    public async Task SaveAsksWhenKeysOfTheProtocolsKindAreMissing(EAetherKeysChoice choice, bool fetch, bool saved)
    {
        Config.AetherKeys.Keys["wg"] = [];
        var vm = new AddServerAetherViewModel(null) { Remarks = "r", ProtocolIndex = 1, Port = "443" };
        AetherKeysQuestion? asked = null;
        var opened = false;
        vm.KeysMissingInteraction.RegisterHandler(i =>
        {
            asked = i.Input;
            i.SetOutput(choice);
        });
        vm.OpenKeysInteraction.RegisterHandler(i =>
        {
            opened = true;
            if (fetch)
            {
                Config.AetherKeys.Keys["masque"] = [];
            }
            i.SetOutput(RxVoid.Default);
        });

        await vm.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        // The question is asked in every case, before the choice is known.
        Assert.Equal(new AetherKeysQuestion(false, AetherCore.CoreAvailable), asked);
        Assert.Equal(choice == EAetherKeysChoice.RenewKeys, opened);
        Assert.Equal(saved ? 1 : 0, Config.AetherItems.Count);
    }

    [Fact]
    public async Task ClearPsiphonPutsEveryPsiphonSettingBack()
    {
        var vm = new AddServerAetherViewModel(null)
        {
            PsiphonIndex = 1, PsiphonModeIndex = 1, PsiphonCdnIps = "1.1.1.1", PsiphonCdnSni = "s", PsiphonBundledList = true, PsiphonRegionIndex = 2
        };
        vm.PsiphonCdnSetOptions[0].IsSelected = true;

        await vm.ClearPsiphonCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        Assert.Equal((false, 0, "", "", false, 0, ResUI.TbAetherCdnSetsNone),
            (vm.PsiphonOn, vm.PsiphonModeIndex, vm.PsiphonCdnIps, vm.PsiphonCdnSni, vm.PsiphonBundledList, vm.PsiphonRegionIndex, vm.PsiphonCdnSetsSummary));
    }

    [Theory]
    [InlineData("DE", "DE")]
    [InlineData("AT", null)]
    public void BundledListKeepsTheRegionWhenListed(string region, string? kept)
    {
        var vm = new AddServerAetherViewModel(null) { PsiphonIndex = 1 };
        var all = vm.PsiphonRegionLabels;
        // DE is in the bundled list and AT is not.
        vm.PsiphonRegionIndex = all.ToList().IndexOf(region);
        var notified = new List<string?>();
        vm.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

        vm.PsiphonBundledList = true;

        Assert.Contains(nameof(vm.PsiphonRegionLabels), notified);
        Assert.True(vm.PsiphonRegionLabels.Count < all.Count);
        // A region outside the shorter list falls back to the automatic label.
        Assert.Equal(kept ?? ResUI.TbAetherAutomatic, vm.PsiphonRegionLabels[vm.PsiphonRegionIndex]);
    }

    private static bool Flag(AddServerAetherViewModel vm, string name) => (bool)typeof(AddServerAetherViewModel).GetProperty(name)!.GetValue(vm)!;
}
