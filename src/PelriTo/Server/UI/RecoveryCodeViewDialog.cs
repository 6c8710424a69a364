namespace PelriTo.Server.UI;

/// <summary>Shows the stored recovery code again from Settings; its result means nothing.</summary>
internal sealed class RecoveryCodeViewDialog(string recoveryCode) : RecoveryCodeDialog(
    recoveryCode,
    "Your recovery code",
    "Your backups are encrypted with this recovery code. Restoring one asks for it. Keep it somewhere " +
    "safe away from this computer.",
    "Close",
    null);
