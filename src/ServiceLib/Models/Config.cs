namespace ServiceLib.Models;

/// <summary>
/// Everything the program stores in guiConfigs/guiNConfig.json.
/// </summary>
public class Config
{
    public UiItem UiItem { get; set; } = new();

    public List<AetherItem> AetherItems { get; set; } = [];

    public AetherKeysItem AetherKeys { get; set; } = new();
}

public class UiItem
{
    public string CurrentTheme { get; set; } = string.Empty;
}
