/*
 * Declares search by query and category plus a full rebuild, and an internal result telling
 * whether a projection was already aligned or newly created and backfilled.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

public interface IVaultSearchService
{
    Task<IReadOnlyList<VaultSearchResult>> SearchAsync(
        string query,
        VaultSearchCategory category,
        CancellationToken cancellationToken = default);

    Task RebuildAsync(CancellationToken cancellationToken = default);
}

internal enum VaultSearchProjectionEnsureResult
{
    AlreadyAligned,
    CreatedAndBackfilled
}
