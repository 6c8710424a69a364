/*
 * Enumerations naming a maintenance operation's kind and its current phase.
 */
namespace PelriTo.Server.Services;

public enum MaintenanceOperationKind
{
    Backup,
    Restore,
    SearchRebuild
}

public enum MaintenanceOperationPhase
{
    Running,
    Prepared,
    Applying
}
