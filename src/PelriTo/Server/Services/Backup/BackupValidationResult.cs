/*
 * Immutable record grouping container info, a payload entry count and a creation-time string.
 */
using QuadaLix.Kernel;

namespace PelriTo.Server.Services.Backup;

internal sealed record BackupValidationResult(
    BackupContainerInfo Container,
    int PayloadEntryCount,
    string CreatedAtUtc);
