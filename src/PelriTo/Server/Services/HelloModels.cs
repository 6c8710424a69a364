/*
 * Enumerations for Hello availability, auto-lock triggers, and auto-lock intervals whose values
 * equal their minutes, with Never as 0.
 */
namespace PelriTo.Server.Services;

internal enum HelloAvailabilityState { UsableNow, CouldWork, CannotWork }

internal enum VaultAutoLockTrigger { Idle, WindowsLock, Sleep }

internal enum VaultAutoLockInterval { FiveMinutes = 5, FifteenMinutes = 15, OneHour = 60, Never = 0 }
