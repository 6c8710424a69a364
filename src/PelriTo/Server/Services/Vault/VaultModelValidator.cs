/*
 * Checks the inputs for each kind of vault record before they are stored and returns every problem
 * found as a list of field, code and message, instead of stopping at the first one. Each public
 * method builds a fresh list and runs the shared helpers on it. The short-text, URL and origin
 * checks trim values through VaultStorageValues, so lengths are judged on the trimmed text. An
 * empty list means the input passed; callers decide what to do with a non-empty one.
 */
using System.Linq;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

internal static class VaultModelValidator
{
    /// <summary>
    /// Measured in UTF-16 code units of the trimmed value, so "  abc  " counts as 3.
    /// </summary>
    internal const int ShortTextMaxLength = 200;
    internal const int AccountUrlMaxLength = 2048;
    /// <summary>
    /// A byte limit, not a character limit: 2,000 characters that take 3 UTF-8 bytes each come to
    /// 6,000 bytes and are rejected.
    /// </summary>
    internal const int AccountSecretMaxUtf8Bytes = 4096;

    public static IReadOnlyList<VaultValidationError> ValidatePerson(
        string name,
        string? role,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddRequiredShortTextError(errors, "name", "Name", name);
        AddOptionalShortTextError(errors, "role", "Role", role);
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateNote(
        string? title,
        string body,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddOptionalShortTextError(errors, "title", "Title", title);
        // The body must contain something other than whitespace, but unlike the title it has no
        // length cap here.
        if (string.IsNullOrWhiteSpace(body))
            errors.Add(new VaultValidationError("body", "required", "Note text is required."));
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateTask(
        string title,
        VaultTaskStatus status,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddRequiredShortTextError(errors, "title", "Title", title);
        // Enum.IsDefined rejects integers cast to the enum that match no named member, e.g.
        // (VaultTaskStatus)7.
        if (!Enum.IsDefined(status))
            errors.Add(new VaultValidationError("status", "invalid", "Status must be Open or Completed."));
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateMeeting(
        string title,
        DateTimeOffset startAt,
        DateTimeOffset? stopAt,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddRequiredShortTextError(errors, "title", "Title", title);
        // A missing stop time is accepted, and a stop equal to the start passes because only a
        // strictly earlier stop is rejected.
        if (stopAt is { } finish && finish < startAt)
        {
            errors.Add(new VaultValidationError(
                "stop_at",
                "invalid_order",
                "Stop must be the same as or later than Start."));
        }

        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateComputer(
        string host,
        string? purpose,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddRequiredShortTextError(errors, "host", "Host", host);
        AddOptionalShortTextError(errors, "purpose", "Purpose", purpose);
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateAccount(
        string? title,
        string? login,
        string? url,
        string? purpose,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = [];
        AddOptionalShortTextError(errors, "title", "Service / Title", title);
        AddOptionalShortTextError(errors, "login", "Login", login);
        AddOptionalShortTextError(errors, "purpose", "Purpose", purpose);
        AddUrlErrors(errors, url);
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateAccountSecret(
        long accountId,
        string? secretValue,
        AccountSecretFormat format)
    {
        List<VaultValidationError> errors = ValidateId(accountId).ToList();
        //Unlike other managed fields, secret bytes are preserved exactly: no trimming,
        //Unicode normalization, or newline conversion is applied.
        if (secretValue is null || secretValue.Length == 0)
        {
            // Only null or zero-length input counts as missing, so a whitespace-only secret is
            // accepted as a value.
            errors.Add(new VaultValidationError(
                "secret",
                "required",
                "A secret value is required."));
        }
        else if (System.Text.Encoding.UTF8.GetByteCount(secretValue) >
            AccountSecretMaxUtf8Bytes)
        {
            // The else-if means an empty secret gets only "required", never also "too_long";
            // errors for the ID and the format can still be added alongside it.
            errors.Add(new VaultValidationError(
                "secret",
                "too_long",
                $"The secret value must be {AccountSecretMaxUtf8Bytes} UTF-8 bytes or fewer."));
        }

        if (!Enum.IsDefined(format))
        {
            errors.Add(new VaultValidationError(
                "format",
                "invalid",
                "The secret format is invalid."));
        }

        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateMeetingLinks(
        MeetingEditValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        List<VaultValidationError> errors = [];
        // Each collection is checked on its own, so one bad list does not hide errors in the other
        // two.
        AddRelationshipIdErrors(errors, "attendees", values.AttendeePersonIds);
        AddRelationshipIdErrors(errors, "linked_notes", values.LinkedNoteIds);
        AddRelationshipIdErrors(errors, "linked_tasks", values.LinkedTaskIds);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateIdentity(
        long id,
        VaultChangeOrigin origin)
    {
        List<VaultValidationError> errors = ValidateId(id).ToList();
        AddOriginErrors(errors, origin);
        return errors;
    }

    public static IReadOnlyList<VaultValidationError> ValidateId(long id)
    {
        List<VaultValidationError> errors = [];
        // Zero and negative IDs are both rejected.
        if (id <= 0)
            errors.Add(new VaultValidationError("id", "invalid", "The record ID must be greater than zero."));
        return errors;
    }

    private static void AddRequiredShortTextError(
        List<VaultValidationError> errors,
        string field,
        string label,
        string? value)
    {
        // Whitespace-only counts as missing, and the early return keeps a missing value from also
        // being measured for length.
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add(new VaultValidationError(field, "required", $"{label} is required."));
            return;
        }

        AddOptionalShortTextError(errors, field, label, value);
    }

    private static void AddOptionalShortTextError(
        List<VaultValidationError> errors,
        string field,
        string label,
        string? value)
    {
        string? normalized = VaultStorageValues.TrimToNull(value);
        // Null or blank trims to null, and a null length compares as not greater, so absent
        // optional text never fails.
        if (normalized?.Length > ShortTextMaxLength)
        {
            errors.Add(new VaultValidationError(
                field,
                "too_long",
                $"{label} must be {ShortTextMaxLength} characters or fewer."));
        }
    }

    private static void AddUrlErrors(List<VaultValidationError> errors, string? value)
    {
        string? url = VaultStorageValues.TrimToNull(value);
        if (url is null)
            return;

        // The checks run in order (length, whitespace, parse, credentials), and each failure
        // returns, so a URL gets at most one error.
        if (url.Length > AccountUrlMaxLength)
        {
            errors.Add(new VaultValidationError(
                "url",
                "too_long",
                $"URL must be {AccountUrlMaxLength} characters or fewer."));
            return;
        }

        // Trimming removes only outer whitespace, so this catches spaces and other whitespace
        // inside the address.
        if (url.Any(char.IsWhiteSpace))
        {
            errors.Add(new VaultValidationError(
                "url",
                "invalid",
                "URL must not contain spaces."));
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            !Uri.TryCreate("https://" + url, UriKind.Absolute, out uri))
        {
            errors.Add(new VaultValidationError(
                "url",
                "invalid",
                "URL is not a recognizable address."));
            return;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            errors.Add(new VaultValidationError(
                "url",
                "invalid",
                "URL must not contain embedded credentials."));
        }
    }

    private static void AddOriginErrors(
        List<VaultValidationError> errors,
        VaultChangeOrigin origin)
    {
        // With no origin or a blank source, the detail check below is skipped because of the
        // return.
        if (origin is null || string.IsNullOrWhiteSpace(origin.Source))
        {
            errors.Add(new VaultValidationError(
                "source",
                "required",
                "A change source is required."));
            return;
        }

        string normalizedSource = VaultStorageValues.NormalizeSource(origin.Source);
        // The known-source check sees the trimmed, lower-cased value, so " User " is checked as
        // "user".
        if (!VaultRecordSources.IsKnown(normalizedSource))
        {
            errors.Add(new VaultValidationError(
                "source",
                "invalid",
                "Source must be user, ai, import, or system."));
        }
        // The detail is checked even when the source was rejected as unknown.
        AddOptionalShortTextError(
            errors,
            "source_detail",
            "Source detail",
            origin.Detail);
    }

    private static void AddRelationshipIdErrors(
        List<VaultValidationError> errors,
        string field,
        IReadOnlyList<long>? ids)
    {
        // A null collection gets only "required"; an empty one passes every check.
        if (ids is null)
        {
            errors.Add(new VaultValidationError(
                field,
                "required",
                "Meeting relationship collections are required."));
            return;
        }

        if (ids.Any(static id => id <= 0))
        {
            errors.Add(new VaultValidationError(
                field,
                "invalid",
                "Linked record IDs must be greater than zero."));
        }

        // Both "invalid" and "duplicate" can be reported for one list: [3, 3, 0] has a
        // non-positive ID, and its Count of 3 differs from its Distinct count of 2.
        if (ids.Count != ids.Distinct().Count())
        {
            errors.Add(new VaultValidationError(
                field,
                "duplicate",
                "The same record cannot be linked more than once."));
        }
    }
}
