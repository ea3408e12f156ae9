/*
 * Holds one shared config, read from JSON the first time Config is used and written back indented
 * by SaveConfig. The front-end sets WindowDialog before the view models use it.
 */
using System.Text.Json;
using ServiceLib.Base;
using ServiceLib.Models;

namespace ServiceLib.Manager;

/// <summary>
/// The program's shared state: the config, stored as JSON under the program's folder, and the
/// front-end's window dialog.
/// </summary>
public sealed class AppManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private Config? _config;

    public static AppManager Instance { get; } = new();

    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "guiConfigs", "guiNConfig.json");

    public Config Config => _config ??= LoadConfig();

    public IWindowDialog WindowDialog { get; set; } = null!;

    public void SaveConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Config, JsonOptions));
    }

    private Config LoadConfig()
    {
        if (File.Exists(ConfigPath))
        {
            // A file that deserializes to null gives a fresh config, which is not written back
            // until the next save.
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), JsonOptions) ?? new Config();
        }

        // _config is set before SaveConfig runs because SaveConfig reads Config; while _config is
        // null, that read would call LoadConfig again and keep recursing.
        _config = new Config();
        SaveConfig();
        return _config;
    }
}
