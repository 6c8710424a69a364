/*
 * Holds a secret's assessed level, score, acceptability flag and guidance lines.
 */
using System.Collections.Generic;

namespace PelriTo.Server.Models.Vault;

public sealed record AccountSecretStrengthAssessment(
    AccountSecretStrengthLevel Level,
    int Score,
    bool IsAcceptable,
    IReadOnlyList<string> Guidance);
