/*
 * Exercises the keys view model against the shared application config. The constructor resets
 * AetherKeys before each test, and the Keys property reads that same object, so each test starts
 * with no stored keys. Tests run the view model's commands as observables turned into tasks. They
 * then check the stored keys dictionary, the notice queue, the button text and the generated
 * command line. Process-wide state, such as an environment variable or the static core path, is
 * changed only inside try/finally blocks, and the assembly runs its tests one at a time.
 */
using System.Windows.Input;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Xunit;

namespace ServiceLib.Tests;

public class AetherKeysViewModelTests
{
    private static AetherKeysItem Keys => AppManager.Instance.Config.AetherKeys;

    /// <summary>
    /// xUnit builds a new class instance per test, so this runs before every test and replaces any
    /// keys a previous test stored.
    /// </summary>
    public AetherKeysViewModelTests() => AppManager.Instance.Config.AetherKeys = new AetherKeysItem();

    [Fact]
    public async Task GetKeys_StoresTheCoresKeysUnderTheKind()
    {
        string? notice = null;
        Action<string> onNotice = n => notice = n;
        // Subscribed before the run so the success notice is caught, and removed afterwards so the
        // singleton stops calling this lambda in later tests.
        NoticeManager.Instance.NoticeEnqueued += onNotice;
        var vm = new AetherKeysViewModel();
        // Selecting the second kind must clear the first, and the run then stores keys only under
        // "masque".
        vm.KindOptions[1].IsSelected = true;

        await vm.GetKeysCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        NoticeManager.Instance.NoticeEnqueued -= onNotice;
        Assert.False(vm.KindOptions[0].IsSelected);
        Assert.Equal(["masque"], Keys.Keys.Keys);
        // Assert.Equal on the key collection also checks the order the fields were stored in.
        Assert.Equal(["private_key", "public_key", "peer_public_key", "address_v4", "address_v6", "account"], Keys.Keys["masque"].Keys);
        Assert.Equal(ResUI.OperationSuccess, notice);
        Assert.Equal(ResUI.TbAetherRenewKeys, vm.GetKeysText);
    }

    [Fact]
    public void HeldNames_NameTheApiOptionTheFieldHolds()
    {
        var vm = new AetherKeysViewModel
        {
            ApiAddress = "api.cloudflareclient.com",
            ApiSni = "api.cloudflareclient.com.example",
            ApiHost = "zero-trust-client.cloudflareclient.com"
        };

        Assert.Equal(ResUI.TbAetherApiWarp, vm.ApiAddressHeldName);
        // The SNI only resembles a known option because of its extra suffix, so no name is held.
        Assert.Equal(string.Empty, vm.ApiSniHeldName);
        Assert.Equal(ResUI.TbAetherApiZeroTrust, vm.ApiHostHeldName);
    }

    [Fact]
    public void CommandText_FollowsTheSettings()
    {
        var vm = new AetherKeysViewModel();
        vm.KindOptions[1].IsSelected = true;
        vm.ApiAddress = "1.2.3.4";
        vm.ApiSni = "a.example";
        vm.Fragment = true;
        vm.FragmentSize = "8-16";
        vm.FragmentDelay = "2-10";
        vm.EchDns = "https://dns.google/dns-query";
        // Index 2 yields "safari" in the command, while an untouched view model yields "chrome".
        vm.FingerprintIndex = 2;
        vm.ExitNode.Text = "socks://127.0.0.1:10808";
        // The dial mode is not in the first expected command, which has a socks exit, but does
        // appear once the exit is freedom.
        vm.DialMode.Text = "ipv4-first";

        Assert.Equal("keys --kind masque --api-address 1.2.3.4 --api-sni a.example --fragment 8-16 --fragment-delay 2-10"
            + " --fingerprint safari --exit socks://127.0.0.1:10808", vm.CommandText);

        // An empty size still emits a bare --fragment flag, and the delay is kept.
        vm.FragmentSize = "";
        Assert.Contains("--api-sni a.example --fragment --fragment-delay 2-10 --fingerprint", vm.CommandText);

        // Fragment off drops both fragment flags, and ECH on brings in --ech-dns, which was set
        // earlier but left out while ECH was off.
        vm.Fragment = false;
        vm.Ech = true;
        vm.EchDomain = "cloudflare-ech.com";
        vm.ExitNode.Text = ExitNodeFieldViewModel.Freedom;

        Assert.Equal("keys --kind masque --api-address 1.2.3.4 --api-sni a.example --ech --ech-dns https://dns.google/dns-query"
            + " --ech-domain cloudflare-ech.com --fingerprint safari --exit freedom --dial-mode ipv4-first", vm.CommandText);
        Assert.False(vm.CommandIsCustom);
    }

    [Fact]
    public async Task CustomCommand_IsKeptAndStoredUntilUseSettings()
    {
        const string custom = "keys --kind wg --api-address 9.9.9.9";
        // Assigning CommandText directly marks it custom, so the later SNI change doesn't rebuild
        // it. OnClosed saves both the custom text and the settings for the next view model.
        var vm = new AetherKeysViewModel { CommandText = custom };
        vm.ApiSni = "b.example";
        vm.OnClosed();

        vm = new AetherKeysViewModel();
        Assert.Equal(custom, vm.CommandText);
        Assert.True(vm.CommandIsCustom);

        // The rebuilt text keeps the saved SNI but not the custom API address, and uses the
        // defaults kind wg and fingerprint chrome.
        await vm.UseSettingsCmd.Execute().ToTask(TestContext.Current.CancellationToken);

        Assert.Equal("keys --kind wg --api-sni b.example --fingerprint chrome", vm.CommandText);
        Assert.False(vm.CommandIsCustom);
    }

    [Theory]
    [InlineData("1", "", true)]
    [InlineData(null, " --bogus", false)]
    public async Task FailedRun_StoresNothing_BlockedOnlyForExitCode2(string? blockedVar, string extra, bool blocked)
    {
        var vm = new AetherKeysViewModel();
        // An unknown flag makes the run fail without Blocked, while setting the variable to "1"
        // makes it fail with Blocked.
        vm.CommandText += extra;
        Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", blockedVar);
        try
        {
            await vm.GetKeysCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        }
        finally
        {
            // Cleared in finally so a thrown run cannot leave the variable set for later tests.
            Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", null);
        }

        Assert.Empty(Keys.Keys);
        Assert.Equal(blocked, vm.Blocked);
        Assert.Equal(ResUI.TbAetherGetKeys, vm.GetKeysText);
    }

    [Fact]
    public async Task GetKeysText_FollowsTheStoredKeysAndTheRun()
    {
        // A stored "wg" entry makes the default kind show the renew text, and the second kind has
        // nothing stored, so it shows the get text.
        Keys.Keys["wg"] = new Dictionary<string, string> { ["private_key"] = "k" };
        var vm = new AetherKeysViewModel();
        Assert.Equal(ResUI.TbAetherRenewKeys, vm.GetKeysText);
        vm.KindOptions[1].IsSelected = true;
        Assert.Equal(ResUI.TbAetherGetKeys, vm.GetKeysText);

        var run = vm.GetKeysCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        // Polls for at most 100 × 50 ms = 5 s until the log has two entries, which shows the run
        // has started, without awaiting the run itself.
        for (var i = 0; i < 100 && vm.Log.Entries.Count < 2; i++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
        Assert.Equal(ResUI.TbAetherGettingKeys, vm.GetKeysText);
        Assert.False(((ICommand)vm.GetKeysCmd).CanExecute(null));
        await vm.CancelCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        // Awaiting after Cancel checks that the run completes, resets the text and stores nothing.
        await run;

        Assert.False(vm.IsRenewing);
        Assert.Equal(ResUI.TbAetherGetKeys, vm.GetKeysText);
        Assert.False(Keys.Keys.ContainsKey("masque"));
    }

    [Fact]
    public void GetKeys_CannotRunWithoutTheCore()
    {
        var corePath = AetherCore.CorePath;
        // A nonexistent subdirectory stands for a missing core, and the static path is restored in
        // finally.
        AetherCore.CorePath = Path.Combine(corePath, "missing");
        try
        {
            Assert.False(((ICommand)new AetherKeysViewModel().GetKeysCmd).CanExecute(null));
        }
        finally
        {
            AetherCore.CorePath = corePath;
        }
    }
}
