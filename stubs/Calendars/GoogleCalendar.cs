// Stand-in for the Google.Apis.Calendar.v3 package (not served) and for the Google calendar library
// (ManicTime.GoogleCalendar); Google's server can't be had: GoogleApiService answers the calendar list, the colours
// and the events from the JSON file that GOOGLE_CALENDAR_FILE names, for a service holding the user's credential.
using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using StandIns;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// Unlike the package's CalendarService, this one has no Events, CalendarList or Colors
    /// resources, so nothing is requested through it; GoogleApiService reads the data instead.
    /// </summary>
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer)
            : base(initializer)
        {
        }

        public override string Name => "calendar";

        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        /// <summary>
        /// Only the read-only scope exists here; the package's Scope class also has others, such as
        /// Calendar.
        /// </summary>
        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarListEntry
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string ColorId { get; set; }

        public string BackgroundColor { get; set; }
    }

    /// <summary>
    /// Unlike the package's CalendarList, this has no NextPageToken, so the list always comes as a
    /// single page.
    /// </summary>
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }

        public string Foreground { get; set; }
    }
}

namespace ManicTime.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>The calendar's colour, RGB.</summary>
        public int Color { get; set; }

        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public static class GoogleApiService
    {
        public const string FileVariable = "GOOGLE_CALENDAR_FILE";

        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
            => Task.FromResult(new CalendarList { Items = Read(service).Calendars.Select(c => c.Entry).ToList() });

        public static Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
            => Task.FromResult<IDictionary<string, ColorDefinition>>(Read(service).Colors ?? new Dictionary<string, ColorDefinition>());

        /// <summary>The events of the calendars that overlap the range; all-day events of the range's days.</summary>
        public static Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var account = Read(service);
            return Task.FromResult((calendarIds ?? Array.Empty<string>())
                .Select(id => account.Calendars.FirstOrDefault(c => c.Id == id) ?? throw new InvalidOperationException($"Calendar '{id}' not found."))
                .Select(calendar => new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = ColorHelper.ToRgb(calendar.BackgroundColor ?? (calendar.ColorId != null && colors.TryGetValue(calendar.ColorId, out var color) ? color.Background : "#A4BDFC")),
                    CalendarEvents = calendar.Events.Select(e => e.ToEvent()).Where(e => e.StartTime < to && e.EndTime > from).ToArray()
                })
                .ToArray());
        }

        private static Account Read(CalendarService service)
        {
            if (service.HttpClientInitializer is not UserCredential { Token.AccessToken: { Length: > 0 } })
            {
                throw new UnauthorizedAccessException("The calendar service holds no signed-in user.");
            }

            return StandInFile.Read<Account>(FileVariable);
        }

        private class Account
        {
            public Dictionary<string, ColorDefinition> Colors { get; set; }

            public AccountCalendar[] Calendars { get; set; } = Array.Empty<AccountCalendar>();
        }

        private class AccountCalendar
        {
            public string Id { get; set; }

            public string Summary { get; set; }

            public string Description { get; set; }

            public string ColorId { get; set; }

            public string BackgroundColor { get; set; }

            public AccountEvent[] Events { get; set; } = Array.Empty<AccountEvent>();

            public CalendarListEntry Entry => new() { Id = Id, Summary = Summary, Description = Description, ColorId = ColorId, BackgroundColor = BackgroundColor };
        }

        private class AccountEvent
        {
            public string Id { get; set; }

            public string Summary { get; set; }

            public string Location { get; set; }

            public string Description { get; set; }

            /// <summary>A date ("2024-01-01") for an all-day event, else a date and time with its offset.</summary>
            public string Start { get; set; }

            public string End { get; set; }

            public CalendarEvent ToEvent()
            {
                var isAllDay = Start.Length == 10;
                return new CalendarEvent
                {
                    Id = Id, Summary = Summary, Location = Location, Description = Description, IsAllDay = isAllDay,
                    StartTime = isAllDay ? new DateTimeOffset(DateTime.Parse(Start, CultureInfo.InvariantCulture)) : DateTimeOffset.Parse(Start, CultureInfo.InvariantCulture).ToLocalTime(),
                    EndTime = isAllDay ? new DateTimeOffset(DateTime.Parse(End, CultureInfo.InvariantCulture)) : DateTimeOffset.Parse(End, CultureInfo.InvariantCulture).ToLocalTime()
                };
            }
        }
    }
}
