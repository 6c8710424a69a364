/*
 * Defines immutable vault records, including a generic result that counts as succeeded exactly
 * when its error list is empty.
 */
namespace PelriTo.Server.Models.Vault;

public sealed record TaskLifecycleCommand(
    long Id,
    VaultChangeOrigin Origin);

public sealed record VaultValidationError(
    string Field,
    string Code,
    string Message);

public sealed record VaultOperationResult<T>(
    T? Value,
    IReadOnlyList<VaultValidationError> Errors)
    where T : class
{
    public bool Succeeded => Errors.Count == 0;

    public static VaultOperationResult<T> Success(T value)
    {
        return new VaultOperationResult<T>(value, []);
    }

    /// <summary>
    /// Calling Failure with no arguments gives an empty error list, so Succeeded is true even
    /// though Value is null.
    /// </summary>
    public static VaultOperationResult<T> Failure(params VaultValidationError[] errors)
    {
        return new VaultOperationResult<T>(null, errors);
    }
}
