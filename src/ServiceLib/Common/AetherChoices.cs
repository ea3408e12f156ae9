namespace ServiceLib.Common;

/// <summary>
/// The choices that the editor and the keys window share.
/// </summary>
public static class AetherChoices
{
    /// <summary>The TLS fingerprints; each is its own label and command token.</summary>
    public static IReadOnlyList<string> Fingerprints { get; } = ["chrome", "firefox", "safari", "edge", "ios", "android", "random"];

    /// <summary>DNS-over-HTTPS servers that the ECH config can be looked up through.</summary>
    public static IReadOnlyList<string> EchDnsOptions { get; } =
        ["https://1.1.1.1/dns-query", "https://dns.google/dns-query", "https://dns.quad9.net/dns-query"];

    /// <summary>Domains whose ECH config can be borrowed.</summary>
    public static IReadOnlyList<string> EchDomainOptions { get; } = ["cloudflare-ech.com", "crypto.cloudflare.com"];
}
