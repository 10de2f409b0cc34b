// Stand-in for the Office 365 calendar library (ManicTime.Office365Calendar) and Microsoft Graph behind it (a server
// that can't be had): DataAccessApi answers from the JSON file that GRAPH_CALENDAR_FILE names, for its access token.
// CalendarItemService.GetTimes does its real work.
using System.Net;
using System.Net.Http;
using StandIns;
using System.Windows.Media;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Calendar
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public bool IsDefault { get; set; }
    }

    public class Office365DateTime
    {
        public DateTime DateTime { get; set; }

        /// <summary>The time zone id of <see cref="DateTime"/>.</summary>
        public string TimeZone { get; set; } = "UTC";
    }

    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public bool IsAllDay { get; set; }

        public Office365DateTime Start { get; set; }

        public Office365DateTime End { get; set; }

        public Office365Location Location { get; set; }

        public List<string> Categories { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public record CalendarWithItems(Models.Office365Calendar Calendar, CalendarItem[] Items);

    public class Office365CalendarItemStartEnd
    {
        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }

        public Color CalendarColor { get; set; }
    }

    public static class Office365DefaultCalendarColor
    {
        public static string Get() => "#F4B27D";
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times in the user's time zone, clipped to the range; null when it lies outside it.</summary>
        public static Office365CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo userTimeZone, DateTime from, DateTime to)
        {
            var start = ToUserTime(item.Start, userTimeZone);
            var end = ToUserTime(item.End, userTimeZone);
            if (end <= from || start >= to)
            {
                return null;
            }

            return new Office365CalendarItemStartEnd
            {
                StartTime = new DateTimeOffset(start < from ? from : start, userTimeZone.GetUtcOffset(start < from ? from : start)),
                EndTime = new DateTimeOffset(end > to ? to : end, userTimeZone.GetUtcOffset(end > to ? to : end))
            };
        }

        private static DateTime ToUserTime(Office365DateTime time, TimeZoneInfo userTimeZone)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC");
            var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), zone);
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, userTimeZone), DateTimeKind.Unspecified);
        }
    }

    public class DataAccessApi
    {
        public const string FileVariable = "GRAPH_CALENDAR_FILE";

        public Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
            => Task.FromResult(Read(accessToken).Calendars.Select(c => c.Calendar).ToArray());

        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var calendar = Read(accessToken).Calendars.FirstOrDefault(c => c.Calendar.Id == calendarId)
                           ?? throw new HttpRequestException($"Calendar '{calendarId}' not found.", null, HttpStatusCode.NotFound);
            foreach (var item in calendar.Items.Where(i => i.Start.DateTime < to && i.End.DateTime > from))
            {
                await Task.Yield();
                yield return item;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
            => Task.FromResult(new Office365TimeZone { TimeZone = Read(accessToken).TimeZone ?? TimeZoneInfo.Local.Id });

        private static Mailbox Read(string accessToken)
        {
            var mailbox = StandInFile.Read<Mailbox>(FileVariable);
            if (string.IsNullOrEmpty(accessToken) || accessToken != mailbox.AccessToken)
            {
                throw new HttpRequestException("Unauthorized: the access token is not valid.", null, HttpStatusCode.Unauthorized);
            }

            return mailbox;
        }

        private class Mailbox
        {
            public string AccessToken { get; set; }

            public string TimeZone { get; set; }

            public MailboxCalendar[] Calendars { get; set; } = Array.Empty<MailboxCalendar>();
        }

        private class MailboxCalendar
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Color { get; set; }

            public bool IsDefault { get; set; }

            public CalendarItem[] Items { get; set; } = Array.Empty<CalendarItem>();

            public Models.Office365Calendar Calendar => new() { Id = Id, Name = Name, Color = Color, IsDefault = IsDefault };
        }
    }
}
