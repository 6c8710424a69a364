using System.Security;
using Microsoft.Win32;

namespace SelvaVel.License;

/// <summary>Named strings under this product's compiled license hive.</summary>
internal interface ISelvaVelLicenseStore
{
    string? Read(string name);
    void Write(string name, string value);
}

/// <summary>
/// HKCU value bag for SelvaVel only — no enumerate / copy-all API.
/// Hive and subkey are decided at compile time inside <see cref="Production"/>; tests attach other participants.
/// </summary>
internal sealed class RegistryLicenseStore : ISelvaVelLicenseStore
{
    private readonly RegistryKey _hive;
    private readonly string _subKey;

    /// <param name="hive">Named-string hive (e.g. <see cref="Registry.CurrentUser"/>).</param>
    /// <param name="subKey">Subkey path under that hive.</param>
    internal RegistryLicenseStore(RegistryKey hive, string subKey)
    {
        _hive = hive ?? throw new ArgumentNullException(nameof(hive));
        if (string.IsNullOrWhiteSpace(subKey))
            throw new ArgumentException("A registry subkey is required.", nameof(subKey));

        _subKey = subKey;
    }

    /// <summary>SelvaVel production store under HKCU — never substitute PelriTo / QuadaLix paths.</summary>
    internal static RegistryLicenseStore Production()
    {
        return new RegistryLicenseStore(Registry.CurrentUser, SelvaVelLicenseInfo.RegistrySubKey);
    }
    /// <summary>Absent value or missing subkey → <c>null</c>.</summary>
    public string? Read(string name)
    {
        try
        {
            using var key = _hive.OpenSubKey(_subKey, writable: false);
            // A value of another kind, such as a DWORD, also reads as null.
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access and IO errors read as absent, so callers see them as a missing license rather
            // than an exception.
            return null;
        }
    }

    /// <summary>Creates the subkey path when it does not already exist.</summary>
    public void Write(string name, string value)
    {
        // The name is checked before CreateSubKey, so a refused name never creates the subkey
        // path.
        SelvaVelLicenseInfo.RequireWritableValue(name);
        using var key = _hive.CreateSubKey(_subKey);
        // With no key the method returns without error. Paste catches this when it reads back the
        // value, not here.
        if (key is null)
            return;
        key.SetValue(name, value, RegistryValueKind.String);
    }
}
