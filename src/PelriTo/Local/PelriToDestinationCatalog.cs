/*
 * Pairs seven destination values with their display text in one fixed, read-only list;
 * SettingsMaintenance is shown as "Settings", while every other entry's text matches its enum
 * name.
 */
namespace PelriTo.Local;

internal sealed record PelriToDestinationDefinition(
    PelriToDestination Destination,
    string Label);

internal static class PelriToDestinationCatalog
{
    public static IReadOnlyList<PelriToDestinationDefinition> All { get; } =
    [
        new(PelriToDestination.Notes, "Notes"),
        new(PelriToDestination.People, "People"),
        new(PelriToDestination.Meetings, "Meetings"),
        new(PelriToDestination.Tasks, "Tasks"),
        new(PelriToDestination.Computers, "Computers"),
        new(PelriToDestination.Accounts, "Accounts"),
        new(PelriToDestination.SettingsMaintenance, "Settings"),
    ];
}
