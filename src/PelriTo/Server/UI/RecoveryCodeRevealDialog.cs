namespace PelriTo.Server.UI;

/// <summary>
/// The first showing of a new vault's recovery code. OK means "I saved it", after which the
/// caller stops asking; Cancel leaves the code unacknowledged.
/// </summary>
internal sealed class RecoveryCodeRevealDialog(string recoveryCode) : RecoveryCodeDialog(
    recoveryCode,
    "Save your recovery code",
    "QuadaLix encrypts every backup with this recovery code. You need it to restore a backup, on this " +
    "computer or another one, and QuadaLix cannot recover it for you. Write it down or keep it somewhere " +
    "safe away from this computer.",
    "I saved it",
    "Remind me later");
