using ServiceLib.Common;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Xunit;

namespace ServiceLib.Tests;

public class AetherCoreTests
{
    private readonly AetherLogViewModel _log = new();

    [Fact]
    public async Task Keys_ReadsResultsInOrder()
    {
        // The masque keys come back in this order. The private key decodes from base64 to 32
        // bytes.
        var result = await new AetherCore(_log).RunAsync("keys --kind masque");

        Assert.Equal(0, result.ExitCode);
        Assert.False(result.Stopped);
        Assert.Equal(["private_key", "public_key", "peer_public_key", "address_v4", "address_v6", "account"],
            result.Results.Select(r => r.Key));
        Assert.Equal(32, Convert.FromBase64String(result.Results[0].Value).Length);
    }

    [Fact]
    public async Task Scan_LogsOutputAndWarnings()
    {
        var result = await new AetherCore(_log).RunAsync("scan --ip auto");

        Assert.Equal(0, result.ExitCode);
        // Result lines are logged as plain output and also returned as results. WARN lines are
        // warnings, not output.
        var resultLines = _log.Entries.Where(e => e.Text.StartsWith("result endpoint=")).ToList();
        Assert.NotEmpty(resultLines);
        Assert.All(resultLines, e => Assert.True(e.IsOutput && !e.IsWarn && !e.IsError));
        Assert.Equal(resultLines.Select(e => e.Text["result endpoint=".Length..]), result.Results.Select(r => r.Value));
        Assert.Contains(_log.Entries, e => e.Text.StartsWith("WARN") && e.IsWarn && !e.IsOutput);
    }

    [Fact]
    public async Task ErrorExit_StderrIsErrorAndExitCodeWarned()
    {
        // An unknown option exits with code 1, and its stderr text is logged as an error.
        var result = await new AetherCore(_log).RunAsync("scan --no-such-option");

        Assert.Equal(1, result.ExitCode);
        Assert.False(result.Blocked);
        Assert.Empty(result.Results);
        Assert.Contains(_log.Entries, e => e.Text.Contains("--no-such-option") && e.IsError && !e.IsOutput);
        Assert.Contains(_log.Entries, e => e.Text == string.Format(ResUI.MsgAetherCoreExited, 1) && e.IsWarn);
    }

    [Fact]
    public async Task BlockedExit_IsBlocked()
    {
        // The variable is process-wide, so it is cleared in finally and later tests run unblocked.
        Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", "1");
        try
        {
            var result = await new AetherCore(_log).RunAsync("keys --kind wg");

            Assert.True(result.Blocked);
            Assert.Empty(result.Results);
            Assert.Contains(_log.Entries, e => e.Text.StartsWith("ERROR") && e.IsError);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AETHER_STUB_BLOCKED", null);
        }
    }

    [Fact]
    public async Task Stop_EndsRunningScanAsStopped()
    {
        var core = new AetherCore(_log);
        var run = core.RunAsync("scan --scan full --ip 4");
        // This waits at most 100 × 50 ms = 5 s for the scan to report progress before stopping it.
        for (var i = 0; i < 100 && !_log.Entries.Any(e => e.Text.StartsWith("scanning")); i++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
        Assert.True(core.IsRunning);

        core.Stop();
        var result = await run.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);

        Assert.True(result.Stopped);
        Assert.False(result.Blocked);
        Assert.Equal(-1, result.ExitCode);
        Assert.Empty(result.Results);
        Assert.False(core.IsRunning);
        // The text before {0} matches the exit message for any code, and a stopped run logs none.
        Assert.DoesNotContain(_log.Entries, e => e.Text.StartsWith(ResUI.MsgAetherCoreExited.Split("{0}")[0]));
    }

    [Fact]
    public async Task MissingCore_ReportsFailure()
    {
        var corePath = AetherCore.CorePath;
        // A fresh GUID folder under the temp path does not exist. CorePath is static, so it is put
        // back in finally.
        AetherCore.CorePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "aether");
        try
        {
            Assert.False(AetherCore.CoreAvailable);

            var result = await new AetherCore(_log).RunAsync("version");

            Assert.Equal(-1, result.ExitCode);
            Assert.False(result.Stopped);
            Assert.Contains(_log.Entries, e => e.Text.StartsWith(ResUI.MsgAetherCoreFailed.Split("{0}")[0]) && e.IsError);
        }
        finally
        {
            AetherCore.CorePath = corePath;
        }
    }

    /// <summary>
    /// An empty value adds nothing and True adds a bare flag. A value with a space is quoted, inner
    /// quotes get a backslash, and backslashes before a quote or the closing quote are doubled.
    /// </summary>
    [Theory]
    [InlineData("sni", "", "")]
    [InlineData("ech", "True", " --ech")]
    [InlineData("sni", "a.example", " --sni a.example")]
    [InlineData("bridge-lines", "obfs4 1.2.3.4:443", """ --bridge-lines "obfs4 1.2.3.4:443" """)]
    [InlineData("final-mask", """{"noise":1}""", """ --final-mask "{\"noise\":1}" """)]
    [InlineData("exit", """a\"b c\""", """ --exit "a\\\"b c\\" """)]
    public void BuildCommand_Rules(string name, string? value, string tail)
    {
        // The raw-string tails end with a space so the value's closing quote can sit before the
        // delimiter. TrimEnd removes that space.
        Assert.Equal("scan --ip 4" + tail.TrimEnd(), AetherCore.BuildCommand("scan", [("ip", "4"), (name, value)]));
    }
}
