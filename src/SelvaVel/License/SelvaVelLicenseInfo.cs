/*
 * Decodes and checks license codes and works out the trial, reminder and dialog decisions around
 * them, all as static functions that keep no state between calls. A pasted code goes through
 * CompactPaste, then TryUnwrap (prefix, length and base64url decoding to a fixed 105-byte
 * payload), then TryParseUnsigned (version byte, product tag and the 365-day issued/expires pair),
 * and finally an ECDSA P-256 signature check over the SHA-256 of the first 41 bytes. Verify turns
 * the outcome into a license state by comparing the expiry with the current Unix time. The other
 * helpers use that state, the stored install stamp and the stored last-reminder day to decide the
 * buy button, the reminder gate, the dialog text and the cross-process broadcast topic.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;

namespace SelvaVel.License;

/// <summary>
/// Hash / decode / verify SelvaVel product license blobs.
///
/// Stored state and reminder gating live in <see cref="SelvaVelLicenseSession"/>.
/// </summary>
internal static class SelvaVelLicenseInfo
{
    internal const string Product = "SelvaVel";
    internal const string Prefix = "MS1.";
    internal const byte Version = 1;
    internal const int TrialDays = 40;
    internal const int PublicKeyLength = 64;
    internal const int SaleIdLength = 16;
    /// <summary>
    /// Layout of the signed region as read below: version byte at offset 0, eight-byte product tag
    /// at 1..8, sixteen bytes at 9..24 that this class never reads, issued time at 25..32 and
    /// expiry at 33..40, 41 bytes in all.
    /// </summary>
    internal const int UnsignedLength = 1 + 8 + 8 + 8 + SaleIdLength;
    internal const int SignatureLength = 64;
    /// <summary>
    /// 41 signed bytes plus a 64-byte signature make 105 bytes. In base64url that is 140
    /// characters, so with the four-character prefix a valid code compacts to exactly 144
    /// characters.
    /// </summary>
    internal const int PayloadLength = UnsignedLength + SignatureLength;
    /// <summary>
    /// 365 days × 86,400 seconds. TryParseUnsigned rejects any code whose expiry is not exactly
    /// issued plus this span.
    /// </summary>
    internal const ulong ValidSeconds = 31_536_000UL;
    internal const string BuyUrl = "https://www.daldavex.com/Buy_SelvaVel.html";
    internal const string BuyCaption = "Buy";
    internal const string BuyToolTip = "License for 365 days";

    internal static readonly Color BuyFill = Color.FromArgb(0, 255, 0);
    internal static readonly Color BuyText = Color.Black;

    /// <summary>Registry keyspace (sub-tree under HKEY_CURRENT_USER).</summary>
    internal const string RegistrySubKey = @"SOFTWARE\DaldaVex\SelvaVel.x";
    /// <summary>SelvaVel's own value names (not shared with PelriTo / QuadaLix).</summary>
    internal const string LicKeyValueName = "LicKey";
    /// <summary>
    /// RequireWritableValue refuses this name, so the install stamp is only ever read through this
    /// class and the stores, never written.
    /// </summary>
    internal const string FirstInstallUtcValueName = "FirstInstallUtc";
    internal const string LastNagLocalDayValueName = "LastNagLocalDay";

    /// <summary>Surface wording — properties migrated 1:1 (not full-suite rename).</summary>
    internal const string CoversSentence = "One license covers SelvaVel, PelriTo, and QuadaLix.";
    /// <summary>Second paragraph only; caption owns the product heading. Product name is never composed into this constant.</summary>
    internal const string DialogBody =
        "is paid software. After a 40-day trial, you may continue using it. " +
        "A once-a-day reminder appears in SelvaVel and QuadaLix. " + CoversSentence;
    internal const string EnterLicenseCodeLabel = "Enter your license code:";
    internal const string QuestionsFooter = "For questions or feedback please email:  Questions@daldavex.com";
    // Acquire / Renew via AcquireButtonCaption; close is native DialogResult.OK at call site.
    internal const string AcquireCaption = "&Acquire License";
    internal const string AcquireRenewCaption = "&Acquire License/Renew";

    internal const string InvalidKeyMessage =
        "Your specified key is either incorrect or incomplete. Please review the email and re-enter that license key.";
    internal const string SaveFailedMessage =
        "There was an error saving your license. Please restart this program and try again.";

    /// <summary>Assembly metadata — paired release <c>@{SelvaVelVersionMajor}{suffix}</c> broadcast topic.</summary>
    internal const string BroadcastSuffix = "SELVAVEL-LICENSE-PAID";
    internal const string VersionMajorMetadataKey = "SelvaVelVersionMajor";

    /// <summary>Wire examples live in code; never repeat the literal blob in Program.cs or comments.</summary>
    internal const string TestGoodBlob =
        "MS1.AU1vU2VhcmNouPMOUVzbmUWAh7xa4tMTRgDxU2UAAAAAgCQ1ZwAAAADyrKDK9O67kaRUJthdijTTYk6FWiKxtg2DQFcvgzwyPpwd990yTGcF2cxzPszdL2OqqoWb4-sK62WsIeyovkrH";
    internal const string TestOtherProductBlob =
        "MS1.AU90aGVyUHJkjtCe73c04EK7TG76ts8ZygDxU2UAAAAAgCQ1ZwAAAADhz6quV9XyHjjVpXvZ8_RZwIksBsyO5ZOqulQ6VyOMnpnkJf57lKHDfwK1UBVOjrix6l73ZXCdMQNv96L1TdbO";

    /// <summary>
    /// Base64url alphabet: a character's index is its 6-bit value. Characters outside it, such as
    /// '=' padding or '+', make decoding fail.
    /// </summary>
    private const string Base64Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    /// <summary>
    /// Upper bound on the compacted length, checked before decoding; a valid 144-character code is
    /// well inside it.
    /// </summary>
    private const int BlobCharLimit = 191;

    // ECDSA P-256 P1363 verify over SHA-256(41 unsigned bytes)

    /// <summary>P-256 public key (X then Y, 32 bytes each) — placeholder value.</summary>
    internal static readonly byte[] ProductionPublicKey = new byte[PublicKeyLength];

    /// <summary>P-256 test public key (X then Y, 32 bytes each) — placeholder value.</summary>
    internal static readonly byte[] TestPublicKey = new byte[PublicKeyLength];

    /// <summary>Buy pill is chrome Enabled state only (orthogonal to Scan/Setup/Options).</summary>
    internal static bool ShowBuyPill(SelvaVelLicenseState state)
    {
        return state != SelvaVelLicenseState.PaidInDate;
    }

    /// <summary>Nag only at deliberate QuadaLix unlock events (startup never calls this).</summary>
    internal static bool MayShowReminder(QuadaLixLicenseMoment moment)
    {
        return moment == QuadaLixLicenseMoment.UnlockedOnPurpose;
    }

    /// <summary>Broadcast only after a paste persists paid-in-date license.</summary>
    internal static bool BroadcastAfterPaste(SelvaVelLicensePasteResult result)
    {
        return result == SelvaVelLicensePasteResult.SavedPaidInDate;
    }

    internal static string BroadcastMessage(string versionMajor)
    {
        // LicenseBroadcast.MessageId returns 0 before calling here when the major is missing, so
        // this throw is only reached by other callers.
        if (string.IsNullOrEmpty(versionMajor))
            throw new ArgumentException("Version major is required.", nameof(versionMajor));

        // A major of "3" yields "3SELVAVEL-LICENSE-PAID", so builds with different majors register
        // different window messages.
        return versionMajor + BroadcastSuffix;
    }

    /// <summary>Read <c>@{SelvaVelVersionMajor}</c> from one assembly (null if absent or empty).</summary>
    internal static string? ReadVersionMajor(Assembly assembly)
    {
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // A matching key with an empty value is skipped and the search goes on, so the first
            // non-empty value under this key is the one returned.
            if (!string.Equals(attribute.Key, VersionMajorMetadataKey, StringComparison.Ordinal))
                continue;
            if (!string.IsNullOrEmpty(attribute.Value))
                return attribute.Value;
        }

        return null;
    }

    /// <summary>Reminder eligibility — in-date paid never nags.</summary>
    internal static bool NagEligible(SelvaVelLicenseState state, bool trialExpired)
    {
        // Order matters: in-date paid returns false before the trial is consulted, and expired
        // paid nags whatever the trial says. Every other state, such as missing or invalid,
        // follows the trial.
        if (state == SelvaVelLicenseState.PaidInDate)
            return false;
        if (state == SelvaVelLicenseState.PaidExpired)
            return true;

        return trialExpired;
    }

    /// <summary>Once-a-day gate — <paramref name="todayLocalDay"/> format <c>yyyy-MM-dd</c> local.</summary>
    internal static bool ShouldNagToday(string? lastNagLocalDay, string todayLocalDay)
    {
        // With no today string there is nothing to compare or store, so no reminder is shown.
        if (string.IsNullOrEmpty(todayLocalDay))
            return false;

        if (string.IsNullOrEmpty(lastNagLocalDay))
            return true;

        // This tests inequality, not order: any different stored day allows a reminder, including
        // one later than today after the clock moves back.
        return !string.Equals(lastNagLocalDay, todayLocalDay, StringComparison.Ordinal);
    }

    internal static string FormatLocalDay(DateTime local)
    {
        // Invariant culture keeps the digits and dashes fixed whatever the user's locale, so the
        // stored day compares equal ordinally on the next call.
        return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>UTC clock for production paste validation — tests always pass an explicit <c>now</c>.</summary>
    internal static ulong UnixNow()
    {
        var seconds = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        // A clock before the epoch clamps to 0, and the cast drops fractional seconds.
        return seconds <= 0 ? 0UL : (ulong)seconds;
    }

    /// <summary>Only SelvaVel-owned values may be written on this hive (defense vs cross-product wipes).</summary>
    internal static void RequireWritableValue(string name)
    {
        // Throws for any name other than the license key and the last-reminder day, including the
        // install stamp. Both store implementations call this before writing.
        if (name is not LicKeyValueName and not LastNagLocalDayValueName)
            throw new ArgumentException(
                "Only LicKey and LastNagLocalDay may be written. SelvaVel owns every other value.",
                nameof(name));
    }

    /// <summary>Remove only harmless paste wrappers; any other whitespace stays and breaks validation.</summary>
    internal static string CompactPaste(string? blob)
    {
        if (string.IsNullOrEmpty(blob))
            return string.Empty;

        var buffer = new char[blob.Length];
        var used = 0;
        foreach (var c in blob)
        {
            // Only tab, LF, CR and space are dropped. A non-breaking space or any other whitespace
            // survives and later fails the alphabet lookup in TryUnwrap.
            if (c is '\t' or '\n' or '\r' or ' ')
                continue;
            buffer[used++] = c;
        }

        return new string(buffer, 0, used);
    }

    internal static SelvaVelLicenseState Verify(
        string? blob,
        ulong nowUnix,
        byte[]? publicKey,
        out SelvaVelLicenseFields fields)
    {
        fields = default;
        // Only null or empty counts as Missing. A whitespace-only blob compacts to empty inside
        // TryUnwrap and is reported as Invalid.
        if (string.IsNullOrEmpty(blob))
            return SelvaVelLicenseState.Missing;
        // Format failures and signature failures both end as Invalid with default fields, so
        // callers never receive fields from an unverified code.
        if (!TryUnwrap(blob, out var payload) ||
            !TryParseUnsigned(payload, out fields))
        {
            fields = default;
            return SelvaVelLicenseState.Invalid;
        }

        // A caller's key is used only when it is exactly 64 bytes; null or any other length falls
        // back to the production key.
        var key = publicKey is { Length: PublicKeyLength } ? publicKey : ProductionPublicKey;
        // The signature covers only bytes 0..40. Bytes 41..104 are the signature itself.
        var hash = SHA256.HashData(payload.AsSpan(0, UnsignedLength));
        if (!VerifySignature(hash, payload.AsSpan(UnsignedLength, SignatureLength), key))
        {
            fields = default;
            return SelvaVelLicenseState.Invalid;
        }

        // Zero means no time was supplied, so the real UTC clock is used. An injected clock that
        // returns 0 is therefore replaced too.
        if (nowUnix == 0)
            nowUnix = UnixNow();

        // The comparison is strict: at the exact expiry second the code is already PaidExpired.
        return nowUnix < fields.ExpiresUnix ? SelvaVelLicenseState.PaidInDate : SelvaVelLicenseState.PaidExpired;
    }

    /// <summary>
    /// Days remaining in the trial measured from the local calendar day in <see cref="FirstInstallUtcValueName"/>.
    /// Returns false when the seal is missing or malformed (caller treats trial as ended).
    /// </summary>
    internal static bool TryGetTrialDaysRemaining(
        string? firstInstallUtc,
        DateTime nowLocal,
        out int daysLeft,
        TimeZoneInfo? zone = null)
    {
        daysLeft = 0;
        // An absent or malformed stamp returns false with daysLeft 0, and callers treat that as an
        // ended trial.
        if (!TryParseInstallerUtc(firstInstallUtc, out var installUtc))
            return false;

        zone ??= TimeZoneInfo.Local;
        DateTime installLocal;
        try
        {
            installLocal = TimeZoneInfo.ConvertTimeFromUtc(installUtc, zone);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Both values are pinned to noon of their local calendar day, so the difference is a whole
        // number of days. For install day D and today D+3 this gives 40 − 3 = 37; at D+45 it gives
        // −5, so the result can be zero or negative.
        var installDay = new DateTime(installLocal.Year, installLocal.Month, installLocal.Day, 12, 0, 0);
        var today = new DateTime(nowLocal.Year, nowLocal.Month, nowLocal.Day, 12, 0, 0);
        daysLeft = TrialDays - (int)(today - installDay).TotalDays;
        return true;
    }

    /// <summary>Dialog intro paragraph only — never draws or embeds the product caption line.</summary>
    internal static string DialogIntro(string productName)
    {
        if (string.IsNullOrWhiteSpace(productName))
            throw new ArgumentException("Product name is required.", nameof(productName));

        return productName + " " + DialogBody;
    }

    internal static string AcquireButtonCaption(SelvaVelLicenseState state)
    {
        // Only an expired paid license gets the renew caption; every other state shows the plain
        // acquire caption.
        return state == SelvaVelLicenseState.PaidExpired ? AcquireRenewCaption : AcquireCaption;
    }

    /// <summary>
    /// Intro paragraph, a blank line, then either the paid-through line or the trial line.
    /// </summary>
    internal static string BuildDialogText(
        string productName,
        SelvaVelLicenseState state,
        ulong expiresUnix,
        bool trialKnown,
        int trialDaysLeft,
        TimeZoneInfo? zone = null)
    {
        var intro = DialogIntro(productName);
        string? statusLine = null;

        // Paid states show the expiry as a local date. The session passes 0 as the expiry for
        // every non-paid state.
        if (state is SelvaVelLicenseState.PaidInDate or SelvaVelLicenseState.PaidExpired)
        {
            var paidDate = FormatPaidThroughDate(expiresUnix, zone);
            statusLine = state == SelvaVelLicenseState.PaidInDate
                ? "Paid through " + paidDate + "."
                : "Paid through " + paidDate + ". This license has expired.";
        }
        else
        {
            string trialLine;
            // An unknown trial and one with zero or fewer days left both read as ended; 12 days
            // left reads "12 days remaining in the trial."
            if (trialKnown && trialDaysLeft > 0)
            {
                trialLine = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} days remaining in the trial.",
                    trialDaysLeft);
            }
            else
            {
                trialLine = "The trial has ended.";
            }

            statusLine = trialLine;
        }

        // Two newlines leave one blank line between the intro and the status line.
        return intro + Environment.NewLine + Environment.NewLine + statusLine;
    }

    /// <summary>Local calendar day for human dialog text.</summary>
    internal static string FormatPaidThroughDate(ulong expiresUnix, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // The seconds are added to the Unix epoch as UTC and then shown as the calendar day in the
        // given zone, which can differ from the UTC day near midnight.
        var instantUtc = DateTime.SpecifyKind(DateTime.UnixEpoch.AddSeconds(expiresUnix), DateTimeKind.Utc);
        var local = TimeZoneInfo.ConvertTimeFromUtc(instantUtc, zone);
        return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    internal static void OpenBuyPage()
    {
        try
        {
            // UseShellExecute hands the URL to the shell's registered handler instead of treating
            // it as an executable path.
            Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No handler for the page (e.g. no browser under Mono): nothing opens.
        }
    }

    private static bool TryParseInstallerUtc(string? text, out DateTime utc)
    {
        utc = default;
        // Accepts only yyyy-MM-ddTHH:mm:ssZ: 20 characters with separators at positions 4, 7, 10,
        // 13, 16 and 19.
        if (text is null || text.Length != 20 ||
            text[4] != '-' || text[7] != '-' || text[10] != 'T' ||
            text[13] != ':' || text[16] != ':' || text[19] != 'Z')
            return false;

        // Every other position must be an ASCII digit, which also rules out signs and spaces
        // before int.Parse runs.
        for (var i = 0; i < text.Length; i++)
        {
            if (i is 4 or 7 or 10 or 13 or 16 or 19)
                continue;
            if (text[i] is < '0' or > '9')
                return false;
        }

        try
        {
            // Well-formed digits can still name an impossible value, such as month 13 or hour 25.
            // The DateTime constructor throws for those, and the method returns false.
            utc = new DateTime(
                int.Parse(text.AsSpan(0, 4), CultureInfo.InvariantCulture),
                int.Parse(text.AsSpan(5, 2), CultureInfo.InvariantCulture),
                int.Parse(text.AsSpan(8, 2), CultureInfo.InvariantCulture),
                int.Parse(text.AsSpan(11, 2), CultureInfo.InvariantCulture),
                int.Parse(text.AsSpan(14, 2), CultureInfo.InvariantCulture),
                int.Parse(text.AsSpan(17, 2), CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryUnwrap(string blob, out byte[] payload)
    {
        payload = [];
        var compact = CompactPaste(blob);
        // Too-short or overlong input, and anything not starting with the prefix, is rejected
        // before any decoding work.
        if (compact.Length is < 8 or > BlobCharLimit ||
            !compact.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        var unpaddedLength = compact.Length - Prefix.Length;
        // No padding is allowed, so the encoded part must be whole four-character groups; 140
        // characters give 35 groups and 105 bytes.
        if (unpaddedLength % 4 != 0)
            return false;
        var bytes = new byte[(unpaddedLength / 4) * 3];
        var written = 0;
        for (var offset = Prefix.Length; offset < compact.Length; offset += 4)
        {
            // IndexOf returns −1 for any character outside the alphabet, and that fails the whole
            // code.
            var c0 = Base64Url.IndexOf(compact[offset]);
            var c1 = Base64Url.IndexOf(compact[offset + 1]);
            var c2 = Base64Url.IndexOf(compact[offset + 2]);
            var c3 = Base64Url.IndexOf(compact[offset + 3]);
            if (c0 < 0 || c1 < 0 || c2 < 0 || c3 < 0)
                return false;
            // Each group of four 6-bit values packs into three bytes: all six bits of c0 with the
            // top two of c1, then the low four of c1 with the top four of c2, then the low two of
            // c2 with all of c3.
            bytes[written++] = (byte)((c0 << 2) | (c1 >> 4));
            bytes[written++] = (byte)(((c1 & 0x0F) << 4) | (c2 >> 2));
            bytes[written++] = (byte)(((c2 & 0x03) << 6) | c3);
        }

        // Any decoded size other than 105 bytes is rejected, so a well-formed code of another
        // length never reaches parsing.
        if (written != PayloadLength)
            return false;
        payload = bytes;
        return true;
    }

    private static bool TryParseUnsigned(byte[] payload, out SelvaVelLicenseFields fields)
    {
        fields = default;
        // The version must be 1 and bytes 1..8 must equal the ASCII product tag, so a code issued
        // for another product fails here.
        if (payload.Length < UnsignedLength ||
            payload[0] != Version ||
            !payload.AsSpan(1, 8).SequenceEqual("SelvaVel"u8))
            return false;

        // Offsets 25 and 33 hold the two little-endian 64-bit timestamps, in Unix seconds.
        var issued = ReadU64Le(payload.AsSpan(25, 8));
        var expires = ReadU64Le(payload.AsSpan(33, 8));
        // The code must last exactly 365 days: for issued 1,000,000 the expiry must be 32,536,000.
        if (expires != issued + ValidSeconds)
            return false;

        fields = new SelvaVelLicenseFields(issued, expires);
        return true;
    }

    private static ulong ReadU64Le(ReadOnlySpan<byte> bytes)
    {
        ulong value = 0;
        // Byte i lands in bits 8i..8i+7, so bytes 01 02 00 00 00 00 00 00 read as 0x0201 = 513.
        for (int i = 0; i < 8; i++)
            value |= (ulong)bytes[i] << (8 * i);
        return value;
    }

    private static bool VerifySignature(
        ReadOnlySpan<byte> hash,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey)
    {
        if (hash.Length != 32 || signature.Length != 64 || publicKey.Length != PublicKeyLength)
            return false;
        try
        {
            // The 64-byte key is split into the 32-byte X and Y coordinates of a P-256 point.
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = publicKey[..32].ToArray(),
                    Y = publicKey[32..].ToArray()
                }
            };
            using var ecdsa = new BouncyCastleECDsa(parameters);
            // The IEEE P1363 format means the 64 signature bytes are r then s, 32 bytes each, with
            // no DER wrapping.
            return ecdsa.VerifyHash(hash, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // An unusable key point or any other cryptographic failure counts as a bad signature,
            // so Verify reports Invalid instead of throwing.
            return false;
        }
    }
}

/// <summary>Positional result after <see cref="SelvaVelLicenseInfo.Verify"/>.</summary>
internal readonly struct SelvaVelLicenseFields(ulong issuedUnix, ulong expiresUnix)
{
    /// <summary>
    /// Both values are non-zero only after Verify passes the format and signature checks; on any
    /// failure both are 0.
    /// </summary>
    internal ulong IssuedUnix { get; } = issuedUnix;
    internal ulong ExpiresUnix { get; } = expiresUnix;
}
