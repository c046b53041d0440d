/*
 * Turns a date string, parsed with the current culture, into Persian-calendar year/month/day text,
 * or into an empty string when parsing fails.
 */
using System.Globalization;

namespace ElsaNix.Web.API.Structure;

public class Reporting
{
    public static string ToShamsi(string miladiDate)
    {
        if (DateTime.TryParse(miladiDate, out var dt))
        {
            var persianCalendar = new PersianCalendar();
            return $"{persianCalendar.GetYear(dt)}/{persianCalendar.GetMonth(dt):00}/{persianCalendar.GetDayOfMonth(dt):00}";
        }
        else
        {
            return "";
        }
    }
}
