/*
 * Declares an async navigator to a vault search target and a clipboard abstraction whose
 * operations report success as bool.
 */
using PelriTo.Server.Models.Vault;

internal interface IPelriToRecordNavigator
{
    Task<bool> NavigateAsync(VaultSearchTarget target, CancellationToken cancellationToken = default);
}

internal interface IAccountClipboard
{
    bool TrySetText(string value);

    bool TryGetText(out string value);

    bool TryClear();
}
