/// <summary>
/// Enumerates seven destinations: six record kinds plus settings maintenance.
/// </summary>
internal enum PelriToDestination
{
    Notes,
    People,
    Meetings,
    Tasks,
    Computers,
    Accounts,
    SettingsMaintenance
}
