using System.Globalization;

namespace ElsaNix.Web.Domain.Time;

/// <summary>
/// The single source of time for the application.
///
/// Every date is computed here and nowhere else. Stored values are UTC, end of
/// discussion. The shift report is the shop's day, so "today" and the boundaries
/// of every period are decided in the business time zone — letting the database
/// clock or the hosting server's clock do it gives a day that is 3:30 AM or 10:30
/// AM here, and every report inherits the difference.
/// </summary>
public static class BusinessClock
{
    /// Iran stopped using daylight saving time in 2022, so a fixed +03:30 offset is
    /// the time Iran actually keeps. The named zone is preferred — it survives a
    /// change of policy — and the fixed zone is the fallback for a host whose time
    /// zone database does not carry it.
    public static readonly TimeZoneInfo Zone = FindZone();

    private static TimeZoneInfo FindZone()
    {
        foreach (var id in new[] { "Iran Standard Time", "Asia/Tehran" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.CreateCustomTimeZone("Iran", TimeSpan.FromMinutes(210), "Iran", "Iran");
    }

    /// <summary>The current instant, UTC — what gets stored.</summary>
    public static DateTime UtcNow => DateTime.UtcNow;

    /// <summary>Today, in the business time zone. A day starts and ends at local midnight.</summary>
    public static DateTime Today => ToLocal(DateTime.UtcNow).Date;

    /// <summary>
    /// A local wall-clock time as its UTC equivalent. Unspecified is read as local
    /// time — a date typed into a form is not UTC and must never be stored as it.
    /// </summary>
    public static DateTime ToUtc(this DateTime local) =>
        local.Kind == DateTimeKind.Utc
            ? local
            : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zone);

    /// <summary>A UTC instant read as business-local time, for display.</summary>
    public static DateTime ToLocal(this DateTime utc)
    {
        if (utc.Kind == DateTimeKind.Local) utc = utc.ToUniversalTime();
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);
    }

    /// <summary>
    /// A local day as a half-open UTC range, start inclusive and end exclusive.
    ///
    /// The end is midnight of the next day, queried with &lt;. Ending on 23:59:59.999
    /// drops a sale made at that moment when the request carries a date but not a
    /// time.
    /// </summary>
    public static (DateTime FromUtc, DateTime ToUtc) DayRangeUtc(DateTime localDay)
    {
        var start = localDay.Date;
        return (ToUtc(start), ToUtc(start.AddDays(1)));
    }

    /// <summary>
    /// A month as a half-open UTC range, months being whole days in every calendar.
    /// For the Gregorian calendar the arithmetic is DateTime's own and unchanged;
    /// for Persian it is performed by the Persian calendar, which is what makes
    /// Esfand 29 end the year rather than being read as a Gregorian date.
    /// </summary>
    public static (DateTime FromUtc, DateTime ToUtc) MonthRangeUtc(int year, int month, bool persian = false)
    {
        if (!persian)
        {
            var from = new DateTime(year, month, 1);
            return (ToUtc(from), ToUtc(from.AddMonths(1)));
        }

        var calendar = PersianDate.Calendar;
        var fromLocal = calendar.ToDateTime(year, month, 1, 0, 0, 0, 0);
        var toLocal = month == 12
            ? calendar.ToDateTime(year + 1, 1, 1, 0, 0, 0, 0)
            : calendar.ToDateTime(year, month + 1, 1, 0, 0, 0, 0);
        return (ToUtc(fromLocal), ToUtc(toLocal));
    }

    /// <summary>
    /// Whether the parts name a real month of its calendar.
    ///
    /// The year is capped one short of its calendar's last year, so the month after
    /// it — where a month's range ends — can still be converted. A caller converting
    /// to DateTime without this check turns the mistake into an uncaught exception.
    /// </summary>
    public static bool IsValidMonth(int year, int month, bool persian)
    {
        if (month < 1 || month > 12) return false;
        var lastYear = persian ? 9377 : 9998;
        return year >= 1 && year <= lastYear;
    }

    /// <summary>A user-picked range of local times as its UTC equivalent,
    /// suitable for use in EF filters.</summary>
    public static (DateTime FromUtc, DateTime ToUtc) RangeUtc(DateTime localFrom, DateTime localTo) =>
        (ToUtc(localFrom), ToUtc(localTo));
}

/// <summary>
/// The Persian calendar shown where a person reads dates: the widget field, the order
/// listing, the document.
/// </summary>
public static class PersianDate
{
    public static readonly System.Globalization.PersianCalendar Calendar = new();

    /// A local date as Persian text, optionally with the clock time. Apply it to a
    /// date that is already in business-local time — ToLocal it first, or a UTC
    /// instant is converted a second time.
    public static string Format(DateTime local, bool withTime = false)
    {
        var date = $"{Calendar.GetYear(local):0000}/{Calendar.GetMonth(local):00}/{Calendar.GetDayOfMonth(local):00}";
        return withTime ? $"{date} {local:HH:mm}" : date;
    }

    /// A stored UTC instant as Persian text, converted to business time first — the
    /// seam every reader reaches for, so the orders listing, the person modal and the
    /// exports cannot stamp the same instant different dates.
    public static string FromUtc(this DateTime utc, bool withTime = true) =>
        Format(BusinessClock.ToLocal(utc), withTime);
}
