using PelriTo.Server.Domain.Vault;

namespace PelriTo.Server.Models.Vault;

/// <summary>
/// Ergebnis einer erfolgreichen Secret-Speicherung ohne Klartextrückgabe.
/// </summary>
/// <param name="AccountId">Account-ID.</param>
/// <param name="HasSecret">Der Account besitzt anschließend ein Secret.</param>
/// <param name="Strength">Geprüfte Stärke des gespeicherten Secrets.</param>
/// <param name="UpdatedAt">Zeitpunkt der Mutation.</param>
/// <param name="Format">Freigegebenes Secretformat, sofern ein Secret vorhanden ist.</param>
public sealed record AccountSecretSaveStatus(
    long AccountId,
    bool HasSecret,
    AccountSecretStrengthAssessment? Strength,
    DateTimeOffset UpdatedAt,
    AccountSecretFormat? Format = null);
