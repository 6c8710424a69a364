namespace PelriTo.Server.Services;

/// <summary>The maintenance operation that holds the gate, and how far it is.</summary>
public sealed record MaintenanceOperationState(
    MaintenanceOperationKind Kind,
    MaintenanceOperationPhase Phase);

/// <summary>Thrown when a maintenance operation is asked for while another one runs.</summary>
public sealed class MaintenanceOperationInProgressException(MaintenanceOperationState activeOperation)
    : InvalidOperationException($"A {activeOperation.Kind} maintenance operation is already in progress.");
