namespace PelriTo.Server.Services;

/// <summary>
/// Which setup step the main form opens with, from the Vault files present and the saved setup flag.
/// </summary>
internal static class VaultSetupGate
{
    /// <summary>No Vault yet: the user chooses between creating one and restoring a backup.</summary>
    internal static bool ShouldShowCreateOrRestoreFork(bool databaseExists, bool keyExists) =>
        !databaseExists && !keyExists;

    /// <summary>A Vault exists (created or restored) but setup has not finished its remaining steps.</summary>
    internal static bool ShouldShowSetupRemainder(bool databaseExists, bool keyExists, bool setupComplete) =>
        (databaseExists || keyExists) && !setupComplete;

    /// <summary>
    /// True if either file is missing or setup is unfinished. Unlike ShouldShowSetupRemainder, a
    /// database without a key counts as incomplete even with the setup flag set.
    /// </summary>
    internal static bool IsVaultSetupIncomplete(bool databaseExists, bool keyExists, bool setupComplete) =>
        !(databaseExists && keyExists) || !setupComplete;
}
