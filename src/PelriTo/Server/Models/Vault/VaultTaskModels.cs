/*
 * A task's status is one of two values: Open or Completed.
 */
using System.Text.Json;

namespace PelriTo.Server.Models.Vault;

public enum VaultTaskStatus
{
    Open,
    Completed
}
