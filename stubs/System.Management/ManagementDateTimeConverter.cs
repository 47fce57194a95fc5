// Stand-in for Windows' WMI service: converts DateTime to and from DMTF text, yyyyMMddHHmmss.ffffff+UUU,
// UUU being the offset from UTC in minutes.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        private const string Format = "yyyyMMddHHmmss.ffffff";

        public static string ToDmtfDateTime(DateTime date)
        {
            TimeSpan offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            int minutes = (int)offset.TotalMinutes;
            return date.ToString(Format, CultureInfo.InvariantCulture) + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000");
        }

        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime date = DateTime.ParseExact(dmtfDate.Substring(0, Format.Length), Format, CultureInfo.InvariantCulture);
            int minutes = int.Parse(dmtfDate.Substring(Format.Length), CultureInfo.InvariantCulture);
            return new DateTimeOffset(date, TimeSpan.FromMinutes(minutes)).LocalDateTime;
        }
    }
}
