using PelriTo.Server.Domain.Vault;

namespace PelriTo.Server.Models.Vault;

/// <summary>
/// Kommando zum Setzen eines verwalteten Accountsecrets.
/// </summary>
/// <param name="AccountId">Account-ID.</param>
/// <param name="SecretValue">Neuer Klartext. Muss nach der Serviceaufnahme geleert werden.</param>
/// <param name="Format">Deklariertes Secretformat.</param>
/// <param name="Origin">Betreiberkontext der Änderung.</param>
/// <param name="RequireSecureSecret">Lehnt schwache Secrets ab.</param>
public sealed record SetAccountSecretCommand(
    long AccountId,
    string SecretValue,
    AccountSecretFormat Format,
    VaultChangeOrigin Origin,
    bool RequireSecureSecret = true);

/// <summary>
/// Kommando zum Entfernen des verwalteten Accountsecrets.
/// </summary>
/// <param name="AccountId">Account-ID.</param>
/// <param name="Origin">Betreiberkontext der Änderung.</param>
public sealed record ClearAccountSecretCommand(long AccountId, VaultChangeOrigin Origin);

/// <summary>
/// Erweiterte Optionen für einen Passwortvorschlag.
/// </summary>
/// <param name="Length">Angeforderte Länge.</param>
/// <param name="AllowSymbols">Ob Symbole zulässig sind.</param>
public sealed record PasswordGenerationOptions(int Length = 24, bool AllowSymbols = true);

/// <summary>
/// Erweiterte Optionen für einen Passphrasevorschlag.
/// </summary>
/// <param name="WordCount">Wortanzahl.</param>
/// <param name="Separator">Trennzeichen.</param>
public sealed record PassphraseGenerationOptions(int WordCount = 6, string Separator = "-");
