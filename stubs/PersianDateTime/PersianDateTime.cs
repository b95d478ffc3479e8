// Stand-in for the MD.PersianDateTime package (class MD.PersianDateTime.PersianDateTime), which no
// registry here serves. Only the members the library calls, written from those calls, on
// System.Globalization.PersianCalendar.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MD.PersianDateTime
{
    /// <summary>Days of the Persian week, which starts on Saturday (0) and ends on Friday (6).</summary>
    public enum PersianDayOfWeek
    {
        Saturday = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 3,
        Wednesday = 4,
        Thursday = 5,
        Friday = 6
    }

    /// <summary>A moment read in the Persian (Jalali) calendar.</summary>
    public class PersianDateTime
    {
        private static readonly PersianCalendar Calendar = new PersianCalendar();
        private readonly DateTime dateTime;

        public PersianDateTime(DateTime dateTime)
        {
            this.dateTime = dateTime;
        }

        public int Year => Calendar.GetYear(dateTime);
        public int Month => Calendar.GetMonth(dateTime);
        public int Day => Calendar.GetDayOfMonth(dateTime);

        public PersianDayOfWeek PersianDayOfWeek => (PersianDayOfWeek)(((int)dateTime.DayOfWeek + 1) % 7);

        /// <summary>
        /// Reads year, month and day, in that order, separated by matches of separatorRegex (for
        /// example "\/|-"); a time "HH:mm[:ss]" after a space is read too.
        /// </summary>
        public static PersianDateTime Parse(string persianDate, string separatorRegex)
        {
            var text = persianDate.Trim();
            var time = new int[3];
            var space = text.IndexOf(' ');
            if (space > 0)
            {
                var timeParts = text.Substring(space + 1).Trim().Split(':');
                for (int i = 0; i < timeParts.Length && i < 3; i++)
                    time[i] = int.Parse(timeParts[i]);
                text = text.Substring(0, space);
            }
            var parts = Regex.Split(text, separatorRegex).Where(p => p.Length > 0).Select(int.Parse).ToArray();
            if (parts.Length != 3)
                throw new FormatException("Not a Persian date: " + persianDate);
            return new PersianDateTime(Calendar.ToDateTime(parts[0], parts[1], parts[2], time[0], time[1], time[2], 0));
        }

        public DateTime ToDateTime()
        {
            return dateTime;
        }

        public PersianDateTime AddDays(int days)
        {
            return new PersianDateTime(dateTime.AddDays(days));
        }

        /// <summary>Adds Persian months; a day past the end of the new month becomes its last day.</summary>
        public PersianDateTime AddMonths(int months)
        {
            return new PersianDateTime(Calendar.AddMonths(dateTime, months));
        }

        public PersianDateTime SetTime(int hour, int minute, int second, int millisecond)
        {
            return new PersianDateTime(dateTime.Date.Add(new TimeSpan(0, hour, minute, second, millisecond)));
        }

        /// <summary>The last day of this Persian month, at the same time of day.</summary>
        public PersianDateTime GetPersianDateOfLastDayOfMonth()
        {
            return AddDays(Calendar.GetDaysInMonth(Year, Month) - Day);
        }

        public override string ToString()
        {
            return Year.ToString("0000") + "/" + Month.ToString("00") + "/" + Day.ToString("00") + " " + dateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
