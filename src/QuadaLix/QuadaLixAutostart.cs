using System.Security;
using Microsoft.Win32;

namespace QuadaLix;

/// <summary>
/// Apply <c>Settings.StartWithWindows</c> to autostart — argument/command policy plus product store.
/// </summary>
internal static class QuadaLixAutostart
{
    internal const string RunValueName = "QuadaLix";
    internal const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Canonical tray-only command for <paramref name="executablePath"/>.</summary>
    internal static string FormatTrayCommand(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        return "\"" + executablePath + "\" " + QuadaLixLaunchArgs.TrayArgument;
    }

    /// <summary>
    /// Pure settings remediation: write or delete autostart only — never licensing, Always*, or library.
    /// <paramref name="store"/> is the Program-owned autostart peer — never construct HKCU paths here.
    /// </summary>
    internal static void Apply(
        IQuadaLixAutostartStore store,
        bool startWithWindows,
        string executablePath)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (startWithWindows)
            store.WriteTrayCommand(executablePath);
        else
            store.Delete();
    }

    /// <summary>
    /// Product-row factory for Program.cs — the only sanctioned construction of
    /// <see cref="QuadaLixHkcuRunAutostartStore"/> in product runtime.
    /// </summary>
    internal static IQuadaLixAutostartStore CreateProductStore()
    {
        return new QuadaLixHkcuRunAutostartStore();
    }
}

/// <summary>
/// No-op autostart peer — validates the executable path but writes nothing.
/// </summary>
internal sealed class QuadaLixNoOpAutostartStore : IQuadaLixAutostartStore
{
    public void WriteTrayCommand(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
    }

    public void Delete()
    {
    }
}

/// <summary>
/// HKCU <c>Run\QuadaLix</c> for autostart only — one value at one compiled path.
/// Hive and subkey are fixed inside this type by the default constructor; tests attach
/// another <see cref="RegistryKey"/> through a non-product constructor.
/// </summary>
internal sealed class QuadaLixHkcuRunAutostartStore : IQuadaLixAutostartStore
{
    private readonly RegistryKey _hive;
    private readonly string _subKey;
    private readonly string _valueName;

    /// <summary>Production: <c>HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run</c> → <c>"QuadaLix"</c>.</summary>
    internal QuadaLixHkcuRunAutostartStore()
        : this(Registry.CurrentUser, QuadaLixAutostart.RunSubKey, QuadaLixAutostart.RunValueName)
    {
    }

    /// <summary>Tests / deps-down only — product Program.cs uses the default constructor.</summary>
    internal QuadaLixHkcuRunAutostartStore(RegistryKey hive, string subKey, string valueName)
    {
        _hive = hive ?? throw new ArgumentNullException(nameof(hive));
        ArgumentException.ThrowIfNullOrWhiteSpace(subKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);
        _subKey = subKey;
        _valueName = valueName;
    }

    /// <inheritdoc />
    public void WriteTrayCommand(string executablePath)
    {
        try
        {
            using var key = _hive.CreateSubKey(_subKey);
            key?.SetValue(_valueName, QuadaLixAutostart.FormatTrayCommand(executablePath));
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Uninstall/remediation safety — autostart must never break tray boot or license UI.
        }
    }

    /// <inheritdoc />
    public void Delete()
    {
        try
        {
            using var key = _hive.OpenSubKey(_subKey, writable: true);
            key?.DeleteValue(_valueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Non-elevated writes to HKCU should succeed; swallow if policy blocks Run entirely.
        }
    }
}
