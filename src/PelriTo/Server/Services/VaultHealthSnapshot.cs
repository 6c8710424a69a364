namespace PelriTo.Server.Services;

/// <summary>The Vault's state as the tray and pages show it.</summary>
internal sealed record VaultHealthSnapshot(
    string Status,
    bool Ready,
    bool DatabaseExists,
    bool KeyEnvelopeExists,
    int? SchemaVersion,
    string? Cipher,
    string? Warning);
