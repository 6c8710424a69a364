/*
 * Routes a search hit to its page. The record type is looked up in the search catalog to get a
 * navigation key, and that key picks both a shell destination and the matching page's record
 * opener. The shell then switches to and initializes that destination before the page opens the
 * record by id. The returned bool is whatever the page's opener reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server;

internal sealed class PelriToRecordNavigator : IPelriToRecordNavigator
{
    private readonly PelriToMainShell _shell;
    private readonly PelriToPeoplePage _peoplePage;
    private readonly PelriToNotesPage _notesPage;
    private readonly PelriToTasksPage _tasksPage;
    private readonly PelriToMeetingsPage _meetingsPage;
    private readonly PelriToComputersPage _computersPage;
    /// <summary>
    /// Optional. When it is absent, any Account target throws InvalidOperationException while the
    /// route is chosen, before the shell is touched.
    /// </summary>
    private readonly PelriToAccountsPage? _accountsPage;

    public PelriToRecordNavigator(
        PelriToMainShell shell,
        PelriToPeoplePage peoplePage,
        PelriToNotesPage notesPage,
        PelriToTasksPage tasksPage,
        PelriToMeetingsPage meetingsPage,
        PelriToComputersPage computersPage,
        PelriToAccountsPage? accountsPage = null)
    {
        _shell = shell;
        _peoplePage = peoplePage;
        _notesPage = notesPage;
        _tasksPage = tasksPage;
        _meetingsPage = meetingsPage;
        _computersPage = computersPage;
        _accountsPage = accountsPage;
    }

    public async Task<bool> NavigateAsync(
        VaultSearchTarget target,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The catalog, not the target, decides which page is used. A key with no arm falls to the
        // discard case and throws ArgumentOutOfRangeException naming target.
        VaultSearchDefinition definition = VaultSearchCatalog.ForRecordType(target.RecordType);
        (PelriToDestination Destination, Func<long, CancellationToken, Task<bool>> OpenRecordAsync) route =
            definition.NavigationKey switch
            {
                VaultSearchNavigationKey.Person => (PelriToDestination.People, _peoplePage.OpenRecordAsync),
                VaultSearchNavigationKey.Note => (PelriToDestination.Notes, _notesPage.OpenRecordAsync),
                VaultSearchNavigationKey.Task => (PelriToDestination.Tasks, _tasksPage.OpenRecordAsync),
                VaultSearchNavigationKey.Meeting => (PelriToDestination.Meetings, _meetingsPage.OpenRecordAsync),
                VaultSearchNavigationKey.Computer => (PelriToDestination.Computers, _computersPage.OpenRecordAsync),
                VaultSearchNavigationKey.Account => (PelriToDestination.Accounts, (_accountsPage
                    ?? throw new InvalidOperationException("Account search navigation is not wired."))
                    .OpenRecordAsync),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(target),
                    target.RecordType,
                    "Unknown search target type.")
            };
        // The destination is shown and initialized first, so the page's OpenRecordAsync runs
        // against a loaded page. Both calls share the caller's token.
        await _shell.NavigateToAndInitializeAsync(route.Destination, cancellationToken);
        return await route.OpenRecordAsync(target.RecordId, cancellationToken);
    }
}
