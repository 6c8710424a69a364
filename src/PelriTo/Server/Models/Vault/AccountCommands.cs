/*
 * Immutable request records for creating, editing and id-based lifecycle actions on accounts; each
 * records where the change came from.
 */
namespace PelriTo.Server.Models.Vault;

public sealed record CreateAccountCommand(
    string? Title,
    string? Login,
    string? Url,
    string? Purpose,
    VaultChangeOrigin Origin);

public sealed record UpdateAccountCommand(
    long Id,
    string? Title,
    string? Login,
    string? Url,
    string? Purpose,
    VaultChangeOrigin Origin);

public sealed record AccountLifecycleCommand(long Id, VaultChangeOrigin Origin);
