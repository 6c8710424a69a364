namespace PelriTo.Server.Models.Vault;

/// <summary>
/// Gespeichertes Accountsecret ohne Klartext.
/// </summary>
/// <param name="Id">Secret-ID.</param>
/// <param name="AccountId">Account-ID.</param>
/// <param name="Format">Deklariertes Secretformat.</param>
/// <param name="UpdatedAt">Zeitpunkt der letzten Mutation.</param>
public sealed record AccountSecretMetadata(
    long Id,
    long AccountId,
    AccountSecretFormat Format,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Ob und in welchem Format ein Account gerade ein Secret besitzt.
/// </summary>
/// <param name="Format">Deklariertes Secretformat.</param>
/// <param name="UpdatedAt">Zeitpunkt der letzten Mutation.</param>
public sealed record AccountSecretPresence(
    AccountSecretFormat Format,
    DateTimeOffset UpdatedAt);
