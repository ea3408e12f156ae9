namespace ServiceLib.Enums;

/// <summary>
/// The answer to the keys-missing question asked before a save or a scan.
/// </summary>
public enum EAetherKeysChoice
{
    Proceed,
    RenewKeys,
    Cancel
}
