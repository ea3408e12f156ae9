using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace ServiceLib.Common;

/// <summary>
/// What one run of the core ended with: its exit code (-1 when it could not start or was stopped)
/// and its <c>result NAME=VALUE</c> lines in the order printed.
/// </summary>
public record AetherCoreResult(int ExitCode, IReadOnlyList<KeyValuePair<string, string>> Results, bool Stopped)
{
    /// <summary>The core's exit code for a blocked network: no endpoint answered, the API unreachable.</summary>
    public const int BlockedExitCode = 2;

    public bool Blocked => !Stopped && ExitCode == BlockedExitCode;
}

/// <summary>
/// Runs the Aether core, a separate program at bin/aether under the program's folder: one run at a
/// time, its output line by line into a log, its results and exit code read back.
/// </summary>
public class AetherCore(AetherLogViewModel log)
{
    private static IReadOnlySet<string>? _features;
    private Process? _process;
    private bool _stopped;

    /// <summary>Where the core is looked for.</summary>
    public static string CorePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "bin", "aether",
        OperatingSystem.IsWindows() ? "aether.exe" : "aether");

    public static bool CoreAvailable => File.Exists(CorePath);

    public bool IsRunning => _process is not null;

    /// <summary>
    /// The features the core was built with, from the <c>features:</c> line of <c>version</c>;
    /// asked once, empty when the core is missing or fails.
    /// </summary>
    public static async Task<IReadOnlySet<string>> GetFeaturesAsync()
    {
        if (_features is not null)
        {
            return _features;
        }

        var features = new HashSet<string>();
        if (CoreAvailable)
        {
            try
            {
                using var process = Process.Start(StartInfo("version"))!;
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
                {
                    if (line.StartsWith("features:", StringComparison.Ordinal))
                    {
                        features.UnionWith(line["features:".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                await process.WaitForExitAsync();
            }
            catch (Exception)
            {
                features.Clear();
            }
        }
        return _features = features;
    }

    /// <summary>
    /// Builds a command: the verb, then <c>--name value</c> for each option; an empty value gives
    /// no option, a value of <c>True</c> a bare flag, and a value with spaces or quotes is quoted.
    /// </summary>
    public static string BuildCommand(string verb, IEnumerable<(string Name, string? Value)> options)
    {
        var sb = new StringBuilder(verb);
        foreach (var (name, value) in options)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            sb.Append(" --").Append(name);
            if (value != bool.TrueString)
            {
                sb.Append(' ').Append(value.Any(c => char.IsWhiteSpace(c) || c == '"') ? Quote(value) : value);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a value the way the core's argument string is split: a quote is escaped with a backslash,
    /// and the backslashes before a quote or the closing quote are doubled.
    /// </summary>
    private static string Quote(string value) =>
        "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";

    /// <summary>
    /// Runs the core with <paramref name="arguments"/> as its argument string; stdout lines go to
    /// the log as output, lines starting WARN/ERROR as warnings/errors, stderr lines as errors
    /// (or warnings, when they start WARN).
    /// </summary>
    public async Task<AetherCoreResult> RunAsync(string arguments)
    {
        if (_process is not null)
        {
            throw new InvalidOperationException("The core is already running.");
        }

        var results = new List<KeyValuePair<string, string>>();
        log.Add(new AetherLogEntry("> aether " + arguments, true, false, false));
        _stopped = false;
        try
        {
            _process = Process.Start(StartInfo(arguments))!;
        }
        catch (Exception ex)
        {
            log.Add(new AetherLogEntry(string.Format(ResUI.MsgAetherCoreFailed, ex.Message), false, false, true));
            return new AetherCoreResult(-1, results, false);
        }

        var process = _process;
        try
        {
            await Task.WhenAll(ReadLinesAsync(process.StandardOutput, results), ReadLinesAsync(process.StandardError, null));
            await process.WaitForExitAsync();
            var exitCode = process.ExitCode;
            if (exitCode != 0 && !_stopped)
            {
                log.Add(new AetherLogEntry(string.Format(ResUI.MsgAetherCoreExited, exitCode), false, true, false));
            }
            return new AetherCoreResult(_stopped ? -1 : exitCode, results, _stopped);
        }
        finally
        {
            process.Dispose();
            _process = null;
        }
    }

    /// <summary>Stops a running core; its run then ends as stopped.</summary>
    public void Stop()
    {
        if (_process is { } process)
        {
            _stopped = true;
            try
            {
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // it had already ended
            }
        }
    }

    private async Task ReadLinesAsync(StreamReader reader, List<KeyValuePair<string, string>>? results)
    {
        string? line;
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            var isWarn = line.StartsWith("WARN", StringComparison.Ordinal);
            var isError = !isWarn && (results is null || line.StartsWith("ERROR", StringComparison.Ordinal));
            log.Add(new AetherLogEntry(line, !isWarn && !isError, isWarn, isError));
            if (results is not null && line.StartsWith("result ", StringComparison.Ordinal) && line.IndexOf('=') is var eq and > 7)
            {
                results.Add(new(line[7..eq].Trim(), line[(eq + 1)..].Trim()));
            }
        }
    }

    private static ProcessStartInfo StartInfo(string arguments) => new(CorePath, arguments)
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(CorePath)!
    };
}
