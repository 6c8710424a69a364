/*
 * Both command records name a computer by Id and carry a VaultChangeOrigin.
 */
using QuadaLix.Services;

namespace PelriTo.Server.Models.Vault;

public sealed record UpdateComputerCommand(long Id, string Host, string? Purpose, VaultChangeOrigin Origin);

public sealed record ComputerLifecycleCommand(long Id, VaultChangeOrigin Origin);
