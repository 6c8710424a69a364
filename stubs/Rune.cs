// Stand-in for System.Text.Rune and string.EnumerateRunes, which net48 lacks: a Unicode scalar value
// with its category, as the search tokenizer and the secret strength rules call them.
using System.Globalization;

namespace System.Text;

internal readonly record struct Rune(int Value)
{
    public static UnicodeCategory GetUnicodeCategory(Rune value) =>
        CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(value.Value), 0);

    public override string ToString() => char.ConvertFromUtf32(Value);
}

internal static class RuneStringExtensions
{
    public static IEnumerable<Rune> EnumerateRunes(this string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsSurrogatePair(value, index))
            {
                yield return new Rune(char.ConvertToUtf32(value[index], value[++index]));
            }
            else
            {
                // A lone surrogate reads as the replacement character, as on .NET.
                yield return new Rune(char.IsSurrogate(value[index]) ? 0xFFFD : value[index]);
            }
        }
    }
}
