namespace QuadaLix;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The secret picker's list: the accounts that carry a secret, by title, and the
/// subset a typed filter keeps.
/// </summary>
internal static class AccountSecretEntries
{
    /// <summary>
    /// Accounts with DeletedAt set, and those without a secret, are left out. Titles sort in the
    /// current culture, ignoring case.
    /// </summary>
    internal static IReadOnlyList<(long Id, string Title)> Build(
        IReadOnlyList<AccountRecord> accounts,
        IReadOnlySet<long> idsWithSecret) =>
        accounts
            .Where(account => account.DeletedAt is null && idsWithSecret.Contains(account.Id))
            .OrderBy(account => account.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(account => (account.Id, account.Title))
            .ToList();

    internal static IReadOnlyList<(long Id, string Name)> Filter(
        IReadOnlyList<(long Id, string Name)> entries,
        string text)
    {
        // A blank or whitespace-only filter returns the same list instance unchanged. Otherwise a
        // culture-aware, case-insensitive substring match is used.
        string needle = text.Trim();
        if (needle.Length == 0)
        {
            return entries;
        }

        return entries
            .Where(entry => entry.Name.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
            .ToList();
    }
}
