/*
 * Turns a user's search text into a match expression of quoted literal terms joined by AND, or
 * null when there is nothing to search for. The text is first put into Unicode composed form
 * (NFC). Runs of letters, digits and private-use characters become terms, and every other
 * character separates them. Limits on characters and on the number of terms are enforced by
 * throwing VaultSearchQueryLimitException.
 */
using System.Globalization;
using System.Text;

namespace PelriTo.Server.Services.Vault;

internal static class VaultSearchProjectionText
{
    internal static string Normalize(string? value)
    {
        // Null becomes the empty string, so callers always get a string back.
        return (value ?? string.Empty).Normalize(NormalizationForm.FormC);
    }
}

internal sealed class VaultSearchQueryLimitException : InvalidOperationException
{
    internal VaultSearchQueryLimitException()
        : base($"Search is limited to {VaultSearchQueryBuilder.MaxQueryCharacters} characters and " +
               $"{VaultSearchQueryBuilder.MaxQueryTokens} search terms.")
    {
    }
}

internal static class VaultSearchQueryBuilder
{
    internal const int MaxQueryCharacters = 512;
    internal const int MaxQueryTokens = 32;

    internal static string? BuildLiteralMatchExpression(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        string normalized = VaultSearchProjectionText.Normalize(query);
        // Both forms are counted because NFC can change the count: an "e" followed by a combining
        // accent is 2 scalars raw and 1 once composed. Counting Unicode scalars rather than UTF-16
        // units means a character outside the BMP counts as one.
        if (CountScalars(query) > MaxQueryCharacters ||
            CountScalars(normalized) > MaxQueryCharacters)
        {
            throw new VaultSearchQueryLimitException();
        }

        List<string> tokens = [];
        StringBuilder current = new();

        foreach (Rune rune in normalized.EnumerateRunes())
        {
            // Spaces, punctuation and combining marks all end the current term, e.g. "foo-bar 42"
            // yields the terms foo, bar and 42, giving "foo" AND "bar" AND "42".
            if (IsLiteralTokenRune(rune))
                current.Append(rune.ToString());
            else
                AddCurrentToken(tokens, current);
        }

        // Flushes the last run, which has no separator after it to end it inside the loop.
        AddCurrentToken(tokens, current);
        // Input made only of separators, such as "!!", leaves no terms and returns null, just like
        // blank input.
        return tokens.Count == 0
            ? null
            : string.Join(" AND ", tokens.Select(static token => "\"" + token.Replace("\"", "\"\"") + "\""));
    }

    private static int CountScalars(string value)
    {
        return value.EnumerateRunes().Count();
    }

    private static bool IsLiteralTokenRune(Rune rune)
    {
        //This is intentionally language-independent; ja, ko, zh, and romanized text use
        //the same boundary rule.
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.LowercaseLetter or UnicodeCategory.UppercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber or UnicodeCategory.PrivateUse;
    }

    private static void AddCurrentToken(List<string> tokens, StringBuilder current)
    {
        if (current.Length == 0)
            return;

        // The check runs before adding, so the 33rd term throws.
        if (tokens.Count >= MaxQueryTokens)
            throw new VaultSearchQueryLimitException();

        tokens.Add(current.ToString());
        current.Clear();
    }
}
