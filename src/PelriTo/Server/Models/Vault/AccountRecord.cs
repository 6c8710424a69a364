using System;

namespace PelriTo.Server.Models.Vault;

/// <summary>A saved account with credentials.</summary>
public sealed record AccountRecord(
    long Id,
    string? Title,
    string? Login,
    string? Url,
    string? Purpose,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt,
    string Source,
    string? SourceDetail);
