namespace PelriTo.Server.Models.Vault;

/// <summary>
/// Sichtbarer Computerdatensatz.
/// </summary>
/// <param name="Id">Computer-ID.</param>
/// <param name="Host">Hostname/IP des Computers, unter dem die verwalteten Anmeldungen ansprechbar sind.</param>
/// <param name="Purpose">Optionale fachliche Rolle, zum Beispiel Router, VM, Switch oder NAS.</param>
/// <param name="CreatedAt">Erstellungszeitpunkt.</param>
/// <param name="UpdatedAt">Letzter fachlicher Änderungszeitpunkt.</param>
/// <param name="DeletedAt">Zeitpunkt der Entfernung.</param>
/// <param name="Source">Herkunft des Datensatzes.</param>
/// <param name="SourceDetail">Technischer Ursprung für Menschenprüfung.</param>
public sealed record ComputerRecord(
    long Id,
    string Host,
    string? Purpose,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt,
    string Source,
    string? SourceDetail);

/// <summary>
/// Kommando zum Anlegen eines Computers.
/// </summary>
/// <param name="Host">Hostname/IP des Computers.</param>
/// <param name="Purpose">Optionale fachliche Rolle, zum Beispiel Router, VM, Switch oder NAS.</param>
/// <param name="Origin">Änderungskontext.</param>
public sealed record CreateComputerCommand(
    string Host,
    string? Purpose,
    VaultChangeOrigin Origin);
