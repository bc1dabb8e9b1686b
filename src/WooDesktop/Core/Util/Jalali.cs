/*
 * Turns date strings and DateTime values into Shamsi text. Parse first brings a string to local
 * time, ToJalali maps the date fields with integer arithmetic, and the format methods zero-pad
 * them as yyyy/MM/dd, optionally followed by HH:mm.
 */
using System.Globalization;

namespace WooDesktop.Core.Util;

/// <summary>
/// Gregorian → Shamsi (Jalali) date conversion using an arithmetic algorithm.
/// </summary>
public static class Jalali
{
    public static string FormatDateTime(string? isoOrLocal)
    {
        var dt = Parse(isoOrLocal);
        if (dt is null) return "—";
        var (jy, jm, jd) = ToJalali(dt.Value);
        return $"{jy:0000}/{jm:00}/{jd:00} {dt.Value.Hour:00}:{dt.Value.Minute:00}";
    }

    public static string FormatDate(DateTime dt)
    {
        var (jy, jm, jd) = ToJalali(dt);
        return $"{jy:0000}/{jm:00}/{jd:00}";
    }

    public static string TodayText() => FormatDate(DateTime.Now);

    public static DateTime? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Replacing the space with "T" lets "2024-05-01 10:00:00" parse in ISO form. UTC results
        // are converted to local time, so the printed hour is the local hour.
        var text = value.Trim().Replace(' ', 'T');
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
            return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        if (DateTime.TryParse(value, out dt)) return dt;
        return null;
    }

    public static (int Year, int Month, int Day) ToJalali(DateTime g)
    {
        int jy;
        int gy = g.Year, gm = g.Month, gd = g.Day;
        int[] gDm = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
        int gy2 = gm > 2 ? gy + 1 : gy;
        long days = 355666L + (365L * gy) + ((gy2 + 3) / 4) - ((gy2 + 99) / 100) + ((gy2 + 399) / 400) + gd + gDm[gm - 1];
        jy = -1595 + (33 * (int)(days / 12053));
        days %= 12053;
        jy += 4 * (int)(days / 1461);
        days %= 1461;
        if (days > 365)
        {
            jy += (int)((days - 1) / 365);
            days = (days - 1) % 365;
        }
        int jm, jd;
        // Example: 2024-03-20 gives days 10227 after the first step and 1461 after the second. It
        // then ends as jy 1403 with days 0, which is month 1, day 1, giving 1403/01/01. Months 1
        // to 6 take 31 days each, and months 7 to 12 take 30 days each.
        if (days < 186)
        {
            jm = 1 + (int)(days / 31);
            jd = 1 + (int)(days % 31);
        }
        else
        {
            jm = 7 + (int)((days - 186) / 30);
            jd = 1 + (int)((days - 186) % 30);
        }
        return (jy, jm, jd);
    }
}
