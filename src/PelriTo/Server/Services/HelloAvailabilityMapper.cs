using Windows.Security.Credentials.UI;

namespace PelriTo.Server.Services;

/// <summary>
/// Maps Windows Hello's availability for the signed-in user to what the Settings card offers.
/// </summary>
internal static class HelloAvailabilityMapper
{
    /// <summary>
    /// Only Available counts as usable now; NotConfiguredForUser could work once Hello is set up;
    /// any other answer means it cannot.
    /// </summary>
    internal static async Task<HelloAvailabilityState> DetectAsync() =>
        await UserConsentVerifier.CheckAvailabilityAsync() switch
        {
            UserConsentVerifierAvailability.Available => HelloAvailabilityState.UsableNow,
            UserConsentVerifierAvailability.NotConfiguredForUser => HelloAvailabilityState.CouldWork,
            _ => HelloAvailabilityState.CannotWork
        };
}
