/*
 * Stores one profile as plain properties, serialized into the config's AetherItems list. Choice
 * settings keep their command token rather than a label, and the editor view model maps each token
 * to an index in its choice table and back. The defaults here are what a new profile starts with,
 * and ClearPsiphon resets the Psiphon settings to them.
 */
namespace ServiceLib.Models;

/// <summary>
/// A stored Aether profile: one property per setting, choices stored as their command token.
/// </summary>
public class AetherItem
{
    /// <summary>
    /// A new item gets a fresh id of 32 hex digits; saving matches a profile in the config list by
    /// this id.
    /// </summary>
    public string IndexId { get; set; } = Guid.NewGuid().ToString("N");
    public string Remarks { get; set; } = string.Empty;
    /// <summary>
    /// A token that is not in the editor's table for its setting loads as that table's first
    /// choice.
    /// </summary>
    public string Protocol { get; set; } = "wg";
    public string Transport { get; set; } = "h3";
    public string MasqueSni { get; set; } = string.Empty;
    public bool Fragment { get; set; }
    public string FragmentSize { get; set; } = string.Empty;
    public string FragmentDelay { get; set; } = string.Empty;
    public bool Ech { get; set; }
    public string EchDns { get; set; } = string.Empty;
    public string EchDomain { get; set; } = string.Empty;
    public string ScanMode { get; set; } = "off";
    public string Obfuscation { get; set; } = "off";
    public string Fingerprint { get; set; } = "chrome";
    public string ExitNode { get; set; } = string.Empty;
    public string FinalMask { get; set; } = string.Empty;
    public string DialMode { get; set; } = string.Empty;
    public string Psiphon { get; set; } = string.Empty;
    public string PsiphonMode { get; set; } = "direct";
    public string PsiphonCdnIps { get; set; } = string.Empty;
    public string PsiphonCdnSni { get; set; } = string.Empty;
    /// <summary>
    /// Names of the chosen CDN-IP sets; a name that is not in the editor's set list is dropped the
    /// next time the profile is saved.
    /// </summary>
    public List<string> PsiphonCdnSets { get; set; } = [];
    public string PsiphonRegion { get; set; } = string.Empty;
    public bool PsiphonBundledList { get; set; }
    public string Tor { get; set; } = string.Empty;
    public string TorBridges { get; set; } = string.Empty;
    public string TorRelays { get; set; } = "auto";
    public string TorBridgeLines { get; set; } = string.Empty;
    public string WiwOuter { get; set; } = string.Empty;
    public string WiwInner { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// Zero means no port: the editor shows it as an empty box, and it saves zero when the port
    /// text is not a number from 1 to 65535.
    /// </summary>
    public int Port { get; set; }
    public string IpVersion { get; set; } = "auto";
    public string Dns { get; set; } = string.Empty;
    public string ExitLoc { get; set; } = string.Empty;
    public string TargetStrategy { get; set; } = "AsIs";

    /// <summary>A command text edited by hand; empty when the command is built from the settings.</summary>
    public string Command { get; set; } = string.Empty;
}
