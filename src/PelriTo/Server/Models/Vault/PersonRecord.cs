/*
 * An immutable person entry holding name, optional role, timestamps, an optional deletion time and
 * its source.
 */
using System;

namespace PelriTo.Server.Models.Vault;

public sealed record PersonRecord(
    long Id,
    string Name,
    string? Role,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt,
    string Source,
    string? SourceDetail);
