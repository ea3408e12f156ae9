namespace ServiceLib.Models;

/// <summary>
/// The keys-missing question: asked before a scan or a save; CanGetKeys offers the keys window.
/// </summary>
public record AetherKeysQuestion(bool Scan, bool CanGetKeys);
