/*
 * Record types and matching navigation keys for vault search, one per record kind, six each.
 */
namespace PelriTo.Server.Models.Vault;

public enum VaultSearchRecordType
{
    Person,
    Note,
    Task,
    Meeting,
    Computer,
    Account
}

public enum VaultSearchNavigationKey
{
    Person,
    Note,
    Task,
    Meeting,
    Computer,
    Account
}
