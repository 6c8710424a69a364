/*
 * Small conversions shared by validation and storage, so that both trim, lower-case, format dates
 * and map null to database NULL in the same way.
 */
using System.Globalization;

namespace PelriTo.Server.Services.Vault;

internal static class VaultStorageValues
{
    internal static string NormalizeSource(string source)
    {
        return source.Trim().ToLowerInvariant();
    }

    internal static string? TrimToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static string? PreserveDetailsOrNull(string? value)
    {
        // Unlike TrimToNull, inner and outer whitespace is kept as given, and only a blank value
        // becomes null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    internal static string? ToInvariantDate(DateOnly? value)
    {
        return value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    internal static object ToDbValue(string? value)
    {
        // Sends SQL NULL for a null string instead of leaving the parameter without a value.
        return (object?)value ?? DBNull.Value;
    }
}
