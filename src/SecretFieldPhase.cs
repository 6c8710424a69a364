/// <summary>
/// Enumerates three secret field phases: Resting, Loaded and Edited.
/// </summary>
internal enum SecretFieldPhase
{
    Resting,
    Loaded,
    Edited
}
