// Stand-in for System.DateOnly and System.TimeOnly, which net48 lacks: what the task code calls.
using System.Globalization;

namespace System;

/// <summary>
/// Unlike System.DateOnly, whose constructor throws for a date that does not exist, this stub
/// accepts any three numbers.
/// </summary>
public readonly record struct DateOnly(int Year, int Month, int Day)
{
    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime.Year, dateTime.Month, dateTime.Day);

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        FromDateTime(DateTime.ParseExact(s, format, provider, DateTimeStyles.None));

    public DateTime ToDateTime(TimeOnly time) => new DateTime(Year, Month, Day).Add(time.Ticks);

    public string ToString(string? format, IFormatProvider? provider = null) => new DateTime(Year, Month, Day).ToString(format, provider);
}

public readonly record struct TimeOnly(TimeSpan Ticks)
{
    public static TimeOnly MinValue => default;
}
