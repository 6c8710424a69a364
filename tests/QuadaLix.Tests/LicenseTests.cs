/*
 * Tests the licence reminder and code entry in SelvaVelLicenseSession and SelvaVelLicenseDialog
 * against an in-memory store, with time pinned through the session's clock delegates. MakeCode
 * fills a payload at fixed offsets, signs the SHA-256 of its unsigned part with ECDSA on P-256
 * through BouncyCastle, and encodes the result as the prefix plus unpadded URL-safe Base64.
 * Session hands the run's public key to the session, so those codes verify. Dialog tests run
 * through UiThread.Run. Because the reminder dialog blocks, ShowReminder closes it from a timer
 * and reports the texts it showed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using SelvaVel.License;

namespace QuadaLix.Tests;

/// <summary>
/// The licence reminder and code entry through SelvaVelLicenseSession and the licence dialog.
/// Codes are signed here under a key made for each run and handed to the session as its own
/// public key (the session's test parameter); the product's placeholder key is left as it is.
/// </summary>
public sealed class LicenseTests
{
    /// <summary>
    /// A fixed local morning, so trial, expiry and day boundaries do not depend on when the tests
    /// run. NowUnix is the same instant in Unix seconds.
    /// </summary>
    private static readonly DateTime Today = new(2025, 3, 10, 9, 0, 0, DateTimeKind.Local);
    private static readonly ulong NowUnix = (ulong)(Today.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// A new P-256 key pair for each test instance.
    /// </summary>
    private readonly AsymmetricCipherKeyPair _keys = NewKeyPair();

    [Fact]
    public void ReminderShowsOnceADayAtAnUnlockedOpenAndNeverWhileLocked() => UiThread.Run(() =>
    {
        var store = new MemoryLicenseStore();
        var now = Today;
        // localNow reads the variable now, so moving now further down moves the session's day.
        var session = new SelvaVelLicenseSession(store, offersReminder: true, localNow: () => now);

        // While locked no reminder is offered and nothing is written to the store.
        Assert.False(SelvaVelLicenseDialog.OfferReminder(null, session, "QuadaLix", isLocked: true));
        Assert.Empty(store.Writes);

        Assert.True(ShowReminder(session, out var body, out var acquire));
        Assert.StartsWith("QuadaLix is paid software.", body);
        Assert.EndsWith("The trial has ended.", body);
        Assert.Equal(SelvaVelLicenseInfo.AcquireCaption, acquire);
        // The first unlocked offer records the local day as the last nag day, written once.
        Assert.Equal(new LicenseStoreWrite(SelvaVelLicenseInfo.LastNagLocalDayValueName, "2025-03-10"), Assert.Single(store.Writes));

        // On the same day it is not offered again.
        Assert.False(ShowReminder(session, out _, out _));

        now = Today.AddDays(1);
        Assert.True(ShowReminder(session, out _, out _));
    });

    [Fact]
    public void ReminderWaitsForADeliberateMomentAndAnEndedTrialOrExpiredLicence()
    {
        // None of these moments offers the reminder. UnlockedOnPurpose may, but not for a session
        // built with offersReminder false.
        foreach (var moment in new[] { QuadaLixLicenseMoment.ProcessStart, QuadaLixLicenseMoment.Setup, QuadaLixLicenseMoment.LockScreen, QuadaLixLicenseMoment.HotkeyPicker })
            Assert.False(Session(new MemoryLicenseStore()).TryOfferReminder(moment));
        Assert.False(new SelvaVelLicenseSession(new MemoryLicenseStore(), offersReminder: false, localNow: () => Today)
            .TryOfferReminder(QuadaLixLicenseMoment.UnlockedOnPurpose));

        // A first install at this very moment, in the stored UTC format, means the trial is still
        // running: no reminder and no write.
        var installedToday = Today.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        var trialRunning = new MemoryLicenseStore();
        trialRunning.Seed(SelvaVelLicenseInfo.FirstInstallUtcValueName, installedToday);
        Assert.False(Session(trialRunning).TryOfferReminder(QuadaLixLicenseMoment.UnlockedOnPurpose));
        Assert.Empty(trialRunning.Writes);

        var paidInDate = new MemoryLicenseStore();
        // A code issued one day ago is in date, so there is no reminder.
        paidInDate.Seed(SelvaVelLicenseInfo.LicKeyValueName, MakeCode(_keys, NowUnix - 86_400));
        Assert.False(Session(paidInDate).TryOfferReminder(QuadaLixLicenseMoment.UnlockedOnPurpose));
        Assert.Empty(paidInDate.Writes);

        var expiredInTrial = new MemoryLicenseStore();
        expiredInTrial.Seed(SelvaVelLicenseInfo.FirstInstallUtcValueName, installedToday);
        // A code issued 400 days ago has expired, and the reminder shows even though the trial is
        // still running.
        expiredInTrial.Seed(SelvaVelLicenseInfo.LicKeyValueName, MakeCode(_keys, NowUnix - 400 * 86_400UL));
        Assert.True(Session(expiredInTrial).TryOfferReminder(QuadaLixLicenseMoment.UnlockedOnPurpose));
    }

    [Fact]
    public void PastedPaidCodeIsCompactedSavedAndClosesTheDialog() => UiThread.Run(() =>
    {
        var store = new MemoryLicenseStore();
        var session = Session(store);
        var code = MakeCode(_keys, NowUnix - 86_400);
        using var dialog = new SelvaVelLicenseDialog(session, "QuadaLix");

        // The code is split after 70 characters with CR LF and surrounded by spaces, a tab and a
        // newline. The store write below shows that the compact code, with all whitespace removed,
        // is what gets saved.
        dialog.SetCode("  " + code.Substring(0, 70) + "\r\n" + code.Substring(70) + "\t\n");

        // A paid in-date code closes the dialog with OK and hides the buy pill.
        Assert.Equal(SelvaVelLicensePasteResult.SavedPaidInDate, dialog.SubmitCode());
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal(new LicenseStoreWrite(SelvaVelLicenseInfo.LicKeyValueName, code), Assert.Single(store.Writes));
        Assert.Equal(SelvaVelLicenseState.PaidInDate, session.State);
        Assert.False(session.ShowBuyPill);
    });

    [Fact]
    public void PastedExpiredCodeIsSavedAndTheDialogOffersRenewal() => UiThread.Run(() =>
    {
        var store = new MemoryLicenseStore();
        var session = Session(store);
        using var dialog = new SelvaVelLicenseDialog(session, "QuadaLix");

        // An expired but valid code is saved, yet the dialog stays open with the expired text, the
        // renew caption and the buy pill.
        dialog.SetCode(MakeCode(_keys, NowUnix - 400 * 86_400UL));

        Assert.Equal(SelvaVelLicensePasteResult.SavedPaidExpired, dialog.SubmitCode());
        Assert.Equal(DialogResult.None, dialog.DialogResult);
        Assert.EndsWith("This license has expired.", dialog.BodyText);
        Assert.Equal(SelvaVelLicenseInfo.AcquireRenewCaption, dialog.AcquireText);
        Assert.Single(store.Writes);
        Assert.True(session.ShowBuyPill);
    });

    [Fact]
    public void RefusedCodesShowTheInvalidMessageAndLeaveTheStoreUnwritten() => UiThread.Run(() =>
    {
        var store = new MemoryLicenseStore();
        using var dialog = new SelvaVelLicenseDialog(Session(store), "QuadaLix");
        // Text that is not a code at all, a valid layout with one signature bit flipped, and a
        // code signed under a different key.
        var refused = new[]
        {
            "MS1.not-a-licence-code",
            MakeCode(_keys, NowUnix - 86_400, corruptSignature: true),
            MakeCode(NewKeyPair(), NowUnix - 86_400),
        };

        foreach (var code in refused)
        {
            dialog.SetCode(code);
            Assert.Equal(SelvaVelLicensePasteResult.Invalid, dialog.SubmitCode());
            Assert.Equal(SelvaVelLicenseInfo.InvalidKeyMessage, dialog.StatusText);
            Assert.Equal(DialogResult.None, dialog.DialogResult);
        }

        // The product's own (placeholder) key refuses a code signed under any key.
        var productSession = new SelvaVelLicenseSession(store, offersReminder: true, unixNow: () => NowUnix);
        Assert.Equal(SelvaVelLicensePasteResult.Invalid, productSession.Paste(MakeCode(_keys, NowUnix - 86_400)));

        // Whitespace alone counts as Empty: the dialog closes with OK, and neither this nor any
        // refused code above wrote to the store.
        dialog.SetCode(" \r\n ");
        Assert.Equal(SelvaVelLicensePasteResult.Empty, dialog.SubmitCode());
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Empty(store.Writes);
    });

    [Fact]
    public void CodeTheStoreCannotSaveShowsTheSaveFailedMessage() => UiThread.Run(() =>
    {
        // The store throws on Write, so the paste reports SaveFailed and the dialog stays open.
        using var dialog = new SelvaVelLicenseDialog(Session(new UnwritableLicenseStore()), "QuadaLix");

        dialog.SetCode(MakeCode(_keys, NowUnix - 86_400));

        Assert.Equal(SelvaVelLicensePasteResult.SaveFailed, dialog.SubmitCode());
        Assert.Equal(SelvaVelLicenseInfo.SaveFailedMessage, dialog.StatusText);
        Assert.Equal(DialogResult.None, dialog.DialogResult);
    });

    /// <summary>
    /// Passes the run's public key and fixed Unix and local clocks, so each result depends only on
    /// the store and the code given.
    /// </summary>
    private SelvaVelLicenseSession Session(ISelvaVelLicenseStore store) =>
        new(store, offersReminder: true, PublicKey(_keys), () => NowUnix, () => Today);

    /// <summary>Offers the reminder; a timer closes the dialog it shows and reports its texts.</summary>
    private static bool ShowReminder(SelvaVelLicenseSession session, out string body, out string acquire)
    {
        string shownBody = string.Empty, shownAcquire = string.Empty;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // OfferReminder shows the dialog modally and does not return until it closes. The modal
        // loop still pumps this WinForms timer on the same thread, so a tick copies the open
        // dialog's texts and closes it. If no dialog was shown, both texts stay empty.
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.OfType<SelvaVelLicenseDialog>().ToList())
            {
                shownBody = dialog.BodyText;
                shownAcquire = dialog.AcquireText;
                dialog.Close();
            }
        };
        timer.Start();
        var shown = SelvaVelLicenseDialog.OfferReminder(null, session, "QuadaLix", isLocked: false);
        body = shownBody;
        acquire = shownAcquire;
        return shown;
    }

    private static AsymmetricCipherKeyPair NewKeyPair()
    {
        // A new random P-256 key pair from BouncyCastle.
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static byte[] PublicKey(AsymmetricCipherKeyPair keys)
    {
        // Normalize turns Q into affine form, so its X and Y can be read. The key is X then Y,
        // each encoded at field length, with no point-format prefix byte.
        var q = ((ECPublicKeyParameters)keys.Public).Q.Normalize();
        return Arrays.Concatenate(q.AffineXCoord.GetEncoded(), q.AffineYCoord.GetEncoded());
    }

    /// <summary>A code in the product's layout: version, tag, sale id, issued, expires, P1363 signature.</summary>
    private static string MakeCode(AsymmetricCipherKeyPair keys, ulong issuedUnix, bool corruptSignature = false)
    {
        var payload = new byte[SelvaVelLicenseInfo.PayloadLength];
        // Byte 0 holds the version, and the product tag starts at offset 1.
        payload[0] = SelvaVelLicenseInfo.Version;
        Encoding.ASCII.GetBytes(SelvaVelLicenseInfo.Product).CopyTo(payload, 1);
        // A random sale id starting at offset 9.
        RandomNumberGenerator.Fill(payload.AsSpan(9, SelvaVelLicenseInfo.SaleIdLength));
        // Issued time at offset 25 and expiry at offset 33 (issued plus ValidSeconds), both as
        // little-endian 64-bit values.
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(25), issuedUnix);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(33), issuedUnix + SelvaVelLicenseInfo.ValidSeconds);

        using var sha = SHA256.Create();
        var signer = new ECDsaSigner();
        signer.Init(true, keys.Private);
        // Signs the SHA-256 of the first UnsignedLength bytes. r and s are stored as fixed 32-byte
        // big-endian values at offsets 41 and 73, which is the P1363 form.
        var rs = signer.GenerateSignature(sha.ComputeHash(payload, 0, SelvaVelLicenseInfo.UnsignedLength));
        BigIntegers.AsUnsignedByteArray(32, rs[0]).CopyTo(payload, 41);
        BigIntegers.AsUnsignedByteArray(32, rs[1]).CopyTo(payload, 73);
        // Offset 90 lies inside s, so the code keeps its shape but fails verification.
        if (corruptSignature)
            payload[90] ^= 0x01;

        // Base64 made URL-safe: the padding is dropped, "+" becomes "-" and "/" becomes "_".
        return SelvaVelLicenseInfo.Prefix + Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private sealed class UnwritableLicenseStore : ISelvaVelLicenseStore
    {
        /// <summary>
        /// Reads always return nothing, so the session sees no install time and no saved code;
        /// every write throws.
        /// </summary>
        public string? Read(string name) => null;

        public void Write(string name, string value) => throw new UnauthorizedAccessException("The licence hive is read-only.");
    }
}
