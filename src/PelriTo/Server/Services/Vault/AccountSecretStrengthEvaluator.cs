/*
 * Rates a password or passphrase against fixed rules and produces a level, a score, an acceptable
 * flag and one guidance message for each missed rule. Assess rejects undefined formats, treats
 * blank input as Weak with score 0, and otherwise routes to a check for the format. Each satisfied
 * rule adds one point, and CreateAssessment maps the total to a level. Acceptability is separate
 * from the level: a password needs all four rules, but a passphrase needs only the first three. So
 * a five-word passphrase can be acceptable while rated Good.
 */
using System.Text;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Computes deterministic policy guidance without logging or retaining secret material.
/// </summary>
internal static class AccountSecretStrengthEvaluator
{
    internal static AccountSecretStrengthAssessment Assess(string? value, AccountSecretFormat format)
    {
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        if (string.IsNullOrWhiteSpace(value)) return new(AccountSecretStrengthLevel.Weak, 0, false, ["Enter a password or passphrase."]);
        return format switch
        {
            AccountSecretFormat.Password => AssessPassword(value),
            AccountSecretFormat.Passphrase => AssessPassphrase(value),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }

    private static AccountSecretStrengthAssessment AssessPassword(string value)
    {
        // Length is counted in Unicode scalar values, so a surrogate pair counts once toward the
        // 16.
        var runes = (value ?? string.Empty).EnumerateRunes().ToArray();
        var guidance = new List<string>();
        var score = 0;
        var categoryCount = 0;
        // The common-value lookup uses the trimmed text and ignores case, so " Password " matches
        // "password".
        var trimmed = value?.Trim() ?? string.Empty;
        if (runes.Any(rune => char.IsLower((char)rune.Value))) categoryCount++;
        if (runes.Any(rune => char.IsUpper((char)rune.Value))) categoryCount++;
        if (runes.Any(rune => char.IsDigit((char)rune.Value))) categoryCount++;
        // The symbol class is anything that is not a letter, digit or whitespace, so spaces add no
        // class.
        if (runes.Any(rune => !char.IsLetterOrDigit((char)rune.Value) && !char.IsWhiteSpace((char)rune.Value))) categoryCount++;
        var lengthOk = runes.Length >= 16;
        if (lengthOk) score++; else guidance.Add("Use at least 16 characters.");
        var categoriesOk = categoryCount >= 3;
        if (categoriesOk) score++; else guidance.Add("Use at least three character classes.");
        // Example: "aaaa" counts as repeated, and "abcdef" or "654321" count as sequences, but
        // "abcabc" passes.
        var patternOk = !IsRepeated(runes) && !IsSimpleSequence(runes);
        if (patternOk) score++; else guidance.Add("Avoid repeated characters and obvious sequences.");
        var commonOk = !CommonWeakValues.Contains(trimmed);
        if (commonOk) score++; else guidance.Add("Avoid common passwords.");
        return CreateAssessment(score, guidance, lengthOk && categoriesOk && patternOk && commonOk);
    }

    private static AccountSecretStrengthAssessment AssessPassphrase(string value)
    {
        var text = value ?? string.Empty;
        // Words are split on whitespace, hyphens and underscores, so "correct-horse_battery
        // staple" gives four words.
        var words = text.Split([' ', '\t', '\r', '\n', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        var distinctWords = words.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var guidance = new List<string>();
        var score = 0;
        var wordsOk = words.Length >= 4 && distinctWords >= 4;
        if (wordsOk) score++; else guidance.Add("Use at least four distinct words.");
        // The length counts the whole text, separators included.
        var lengthOk = text.EnumerateRunes().Count() >= 16;
        if (lengthOk) score++; else guidance.Add("Use at least 16 characters.");
        var patternOk = !IsObviousWordSequence(words);
        if (patternOk) score++; else guidance.Add("Avoid repeated words and obvious sequences.");
        // A sixth word only adds a point. It is not required for acceptance.
        if (words.Length >= 6) score++; else guidance.Add("Six or more words are preferred.");
        return CreateAssessment(score, guidance, wordsOk && lengthOk && patternOk);
    }

    private static AccountSecretStrengthAssessment CreateAssessment(
        int score,
        IReadOnlyList<string> guidance,
        bool isAcceptable)
    {
        // Example: a 20-character password with two classes, no pattern and no common match scores
        // 3, which is Good but not acceptable.
        var level = score switch
        {
            >= 4 => AccountSecretStrengthLevel.Strong,
            3 => AccountSecretStrengthLevel.Good,
            2 => AccountSecretStrengthLevel.Fair,
            _ => AccountSecretStrengthLevel.Weak,
        };
        return new AccountSecretStrengthAssessment(level, score, isAcceptable, guidance);
    }

    /// <summary>
    /// A single rune is not treated as a repeat.
    /// </summary>
    private static bool IsRepeated(IReadOnlyList<Rune> runes) =>
        runes.Count > 1 && runes.All(rune => rune == runes[0]);

    /// <summary>
    /// Every step must move by exactly one code point in the same direction. Fewer than three runes
    /// never count, so "ab" passes.
    /// </summary>
    private static bool IsSimpleSequence(IReadOnlyList<Rune> runes)
    {
        if (runes.Count < 3) return false;
        var ascending = true;
        var descending = true;
        for (var index = 1; index < runes.Count; index++)
        {
            ascending &= runes[index].Value == runes[index - 1].Value + 1;
            descending &= runes[index].Value == runes[index - 1].Value - 1;
        }
        return ascending || descending;
    }

    private static bool IsObviousWordSequence(IReadOnlyList<string> words)
    {
        // An empty word list counts as obvious.
        if (words.Count == 0) return true;
        if (words.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1) return true;
        // Words already in case-insensitive alphabetical order count as a sequence, for example
        // "apple banana cherry date".
        return words.SequenceEqual(words.OrderBy(word => word, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compared case-insensitively against the trimmed input.
    /// </summary>
    private static readonly HashSet<string> CommonWeakValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "123456", "12345678", "admin", "letmein", "password", "password1", "qwerty", "welcome",
    };
}
