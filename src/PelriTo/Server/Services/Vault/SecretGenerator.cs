/*
 * Produces random secrets from the cryptographic random source. Passwords are drawn uniformly from
 * letters, digits and optionally symbols, and are redrawn until each character class appears.
 * Passphrases are words picked uniformly from the BIP-39 English list, joined by a separator. A
 * null options object falls back to default options.
 */
using System.Security.Cryptography;
using NBitcoin;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Suggests passwords and passphrases from the cryptographic random source; passphrase words come from the BIP-39 English list.
/// </summary>
internal static class SecretGenerator
{
    private static readonly string[] PasswordCharacterClasses =
    [
        "abcdefghijklmnopqrstuvwxyz",
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
        "0123456789",
    ];

    private const string PasswordSymbols = "!#$%&*+-=?@^_~";

    internal static string GeneratePassword(PasswordGenerationOptions? options)
    {
        options ??= new PasswordGenerationOptions();
        string[] classes = options.AllowSymbols ? [.. PasswordCharacterClasses, PasswordSymbols] : PasswordCharacterClasses;
        string alphabet = string.Concat(classes);
        while (true)
        {
            string password = RandomNumberGenerator.GetString(alphabet, options.Length);
            // A draw that misses a class is thrown away and drawn again rather than patched, so
            // every character stays uniform. When Length is below the class count, for example 3
            // with symbols (4 classes), no draw could cover every class, so the first draw is
            // returned.
            if (options.Length < classes.Length || classes.All(characters => password.IndexOfAny(characters.ToCharArray()) >= 0))
                return password;
        }
    }

    internal static string GeneratePassphrase(PassphraseGenerationOptions? options)
    {
        options ??= new PassphraseGenerationOptions();
        Wordlist words = Wordlist.English;
        return string.Join(
            options.Separator,
            Enumerable.Range(0, options.WordCount).Select(_ => words.GetWordAtIndex(RandomNumberGenerator.GetInt32(words.WordCount))));
    }
}
