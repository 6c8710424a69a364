// Stand-ins for static members that net48 lacks (DateTime.UnixEpoch, DateTimeOffset.UnixEpoch, int.Parse over a span):
// each hands on to the framework's own member.
using System.Globalization;

namespace System;

internal static class FrameworkStaticExtensions
{
    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(int)
    {
        public static int Parse(ReadOnlySpan<char> s, IFormatProvider? provider) =>
            int.Parse(s.ToString(), NumberStyles.Integer, provider);
    }
}

internal static class DateTimeOffsetStaticExtensions
{
    extension(DateTimeOffset)
    {
        public static DateTimeOffset UnixEpoch => new(DateTime.UnixEpoch);
    }
}
