/*
 * Enumerations for license paste outcomes, license states, and QuadaLix license moments such as
 * process start or setup.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SelvaVel.License;

internal enum SelvaVelLicensePasteResult { Empty, Invalid, SavedPaidInDate, SavedPaidExpired, SaveFailed }

internal enum SelvaVelLicenseState { Missing, Invalid, PaidInDate, PaidExpired }

internal enum QuadaLixLicenseMoment
{
    ProcessStart,
    Setup,
    LockScreen,
    HotkeyPicker,
    UnlockedOnPurpose
}
