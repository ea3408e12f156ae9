namespace ServiceLib.Models;

/// <summary>
/// The WARP keys by kind (wg, masque), each the core's result names and values, and the keys
/// window's settings.
/// </summary>
public class AetherKeysItem
{
    public Dictionary<string, Dictionary<string, string>> Keys { get; set; } = [];
    public string Kind { get; set; } = "wg";
    public string ApiAddress { get; set; } = string.Empty;
    public string ApiSni { get; set; } = string.Empty;
    public string ApiHost { get; set; } = string.Empty;
    public bool Fragment { get; set; }
    public string FragmentSize { get; set; } = string.Empty;
    public string FragmentDelay { get; set; } = string.Empty;
    public bool Ech { get; set; }
    public string EchDns { get; set; } = string.Empty;
    public string EchDomain { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = "chrome";
    public string ExitNode { get; set; } = string.Empty;
    public string FinalMask { get; set; } = string.Empty;
    public string DialMode { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
}
