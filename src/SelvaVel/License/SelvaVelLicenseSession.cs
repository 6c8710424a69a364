/*
 * Holds the cached license state for one store and drives the user-facing flows: building dialog
 * text, offering the once-a-day reminder and accepting a pasted code. Each flow calls Refresh
 * before using the state. Refresh reads the license key from the store and runs the shared Verify,
 * so decisions follow the stored value and not an earlier cached result. Clocks and the public key
 * are injected, and the in-memory store logs every write, so a session can run without the
 * registry or the real time.
 */
namespace SelvaVel.License;

/// <summary>Product license state recorded by a store write (tests / deps-down proof).</summary>
internal readonly record struct LicenseStoreWrite(string Name, string Value);

/// <summary>RAM license store — same names as HKCU, never touches the user registry (tests).</summary>
internal sealed class MemoryLicenseStore : ISelvaVelLicenseStore
{
    /// <summary>
    /// The ordinal comparer matches names by exact case only.
    /// </summary>
    private readonly Dictionary<string, string?> _values = new(StringComparer.Ordinal);

    internal List<LicenseStoreWrite> Writes { get; } = [];

    /// <summary>
    /// Seed skips RequireWritableValue and the Writes log, so tests can preload values that Write
    /// refuses, such as the install stamp.
    /// </summary>
    internal void Seed(string name, string value)
    {
        _values[name] = value;
    }

    public string? Read(string name)
    {
        return _values.TryGetValue(name, out var value) ? value : null;
    }

    public void Write(string name, string value)
    {
        // The name check runs first, so a refused name throws before anything is logged or stored.
        SelvaVelLicenseInfo.RequireWritableValue(name);
        Writes.Add(new LicenseStoreWrite(name, value));
        _values[name] = value;
    }
}

/// <summary>
/// Product license peer — one per <see cref="ISelvaVelLicenseStore"/> owner.
/// Tests construct the same type deps-down.
/// </summary>
internal sealed class SelvaVelLicenseSession
{
    private readonly ISelvaVelLicenseStore _store;
    private readonly bool _offersReminder;
    private readonly byte[]? _publicKey;
    private readonly Func<ulong> _unixNow;
    private readonly Func<DateTime> _localNow;

    internal SelvaVelLicenseSession(
        ISelvaVelLicenseStore store,
        bool offersReminder,
        byte[]? publicKey = null,
        Func<ulong>? unixNow = null,
        Func<DateTime>? localNow = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _offersReminder = offersReminder;
        _publicKey = publicKey;
        // Null clocks fall back to real UTC seconds and local time; tests pass fixed ones to
        // control trial and expiry.
        _unixNow = unixNow ?? (() => SelvaVelLicenseInfo.UnixNow());
        _localNow = localNow ?? (() => DateTime.Now);
    }

    internal bool OffersReminder => _offersReminder;

    internal SelvaVelLicenseState State { get; private set; }

    internal ulong ExpiresUnix { get; private set; }

    internal bool ShowBuyPill => SelvaVelLicenseInfo.ShowBuyPill(State);

    /// <summary>Re-read the store and refresh cached state (transitions refresh once).</summary>
    internal void Refresh()
    {
        var key = _store.Read(SelvaVelLicenseInfo.LicKeyValueName);
        State = SelvaVelLicenseInfo.Verify(
            key,
            _unixNow(),
            _publicKey,
            out var fields);
        // Only paid states carry an expiry.
        ExpiresUnix = State is SelvaVelLicenseState.PaidInDate or SelvaVelLicenseState.PaidExpired
            ? fields.ExpiresUnix
            : 0;
    }

    internal string DialogText(string productName)
    {
        Refresh();
        var measured = SelvaVelLicenseInfo.TryGetTrialDaysRemaining(
            _store.Read(SelvaVelLicenseInfo.FirstInstallUtcValueName),
            _localNow(),
            out var daysLeft);
        return SelvaVelLicenseInfo.BuildDialogText(productName, State, ExpiresUnix, measured, daysLeft);
    }

    /// <summary>
    /// QuadaLix unlock moment — reminder only on <see cref="QuadaLixLicenseMoment.UnlockedOnPurpose"/>.
    /// </summary>
    internal bool TryOfferReminder(QuadaLixLicenseMoment moment)
    {
        // Both gates are checked before any store read, so a session without reminders, or a
        // moment that is not a deliberate unlock, never touches the store.
        if (!_offersReminder || !SelvaVelLicenseInfo.MayShowReminder(moment))
            return false;

        Refresh();
        var measured = SelvaVelLicenseInfo.TryGetTrialDaysRemaining(
            _store.Read(SelvaVelLicenseInfo.FirstInstallUtcValueName),
            _localNow(),
            out var daysLeft);
        // An unreadable install stamp counts as an ended trial, and so does zero or fewer days
        // left.
        var trialExpired = !measured || daysLeft <= 0;
        if (!SelvaVelLicenseInfo.NagEligible(State, trialExpired))
            return false;

        var today = SelvaVelLicenseInfo.FormatLocalDay(_localNow());
        var last = _store.Read(SelvaVelLicenseInfo.LastNagLocalDayValueName);
        if (!SelvaVelLicenseInfo.ShouldNagToday(last, today))
            return false;

        try
        {
            // The day is written before returning true, so a second call on the same local day
            // finds it and returns false.
            _store.Write(SelvaVelLicenseInfo.LastNagLocalDayValueName, today);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // If the day cannot be recorded, no reminder is offered, which keeps it from repeating
            // on every unlock.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compact and verify a pasted code; only a code that verifies paid is written to the store.
    /// </summary>
    internal SelvaVelLicensePasteResult Paste(string? text)
    {
        var compact = SelvaVelLicenseInfo.CompactPaste(text);
        if (compact.Length == 0)
            return SelvaVelLicensePasteResult.Empty;

        var pasted = SelvaVelLicenseInfo.Verify(compact, _unixNow(), _publicKey, out _);
        // Expired paid codes are accepted and saved as well; only codes that do not verify as paid
        // stop here.
        if (pasted is not (SelvaVelLicenseState.PaidInDate or SelvaVelLicenseState.PaidExpired))
            return SelvaVelLicensePasteResult.Invalid;

        try
        {
            // The compacted text is stored, not the raw paste, so the stored code holds none of
            // the stripped whitespace.
            _store.Write(SelvaVelLicenseInfo.LicKeyValueName, compact);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return SelvaVelLicensePasteResult.SaveFailed;
        }

        // Saved means the store now reads back a paid code.
        Refresh();
        // The stored value is read back and verified again. If the store kept nothing, for example
        // when the registry store could not create its key and skipped the write, the state is not
        // paid and the result is SaveFailed.
        return State switch
        {
            SelvaVelLicenseState.PaidInDate => SelvaVelLicensePasteResult.SavedPaidInDate,
            SelvaVelLicenseState.PaidExpired => SelvaVelLicensePasteResult.SavedPaidExpired,
            _ => SelvaVelLicensePasteResult.SaveFailed
        };
    }
}
