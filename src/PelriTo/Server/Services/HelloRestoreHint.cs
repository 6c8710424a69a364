namespace PelriTo.Server.Services;

/// <summary>
/// The Settings hint after a restore (which always writes a DPAPI envelope) that Windows Hello can be turned back on.
/// </summary>
internal static class HelloRestoreHint
{
    /// <summary>
    /// Shown only while the persisted bit is set, Hello is usable now, and the Vault is not yet
    /// wrapped by Hello.
    /// </summary>
    internal static bool ShouldShow(bool suggestAfterRestore, HelloAvailabilityState availability, bool helloEnvelope) =>
        suggestAfterRestore && availability == HelloAvailabilityState.UsableNow && !helloEnvelope;

    /// <summary>The suggestion is spent once Hello wraps the Vault again or this PC cannot offer Hello.</summary>
    internal static bool ShouldClearPersistBit(bool suggestAfterRestore, HelloAvailabilityState availability, bool helloEnvelope) =>
        suggestAfterRestore && (helloEnvelope || availability == HelloAvailabilityState.CannotWork);

    /// <summary>
    /// Sets the bit that both ShouldShow and ShouldClearPersistBit require before doing anything.
    /// </summary>
    internal static PelriToPreferences AfterEstablishedVaultRestore(PelriToPreferences preferences) =>
        preferences with { SuggestHelloAfterRestore = true };
}
