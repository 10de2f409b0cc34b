// Stand-in for the client host's helpers (not rebuilt): day start shifting, date stamps, colours, threads, display texts
// and the client's string tables. Called members only.
using System.Globalization;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class GlobalAppSettingsExtensions
    {
        /// <summary>The client's snapshot for a profile; this stand-in has one profile.</summary>
        public static IGlobalAppSettingsSnapshot GetSnapshot(this GlobalAppSettings settings, string profile, bool refresh) => settings.GetSnapshot();
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight the user's day starts.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan _shift;

        public DayStartShift(TimeSpan shift)
        {
            _shift = shift;
        }

        public static explicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift._shift;
    }

    public static class DayStartShiftExtensions
    {
        public const string DayStartShiftKey = "dayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
            => new DayStartShift(TimeSpan.TryParse(snapshot.Get<string>(DayStartShiftKey), CultureInfo.InvariantCulture, out var shift) ? shift : TimeSpan.Zero);

        /// <summary>The time on the calendar's clock, where the shifted day starts at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The local time of the day's start that holds this time, where days start after the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

        /// <summary>A calendar's local time as a local time of the timelines.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Local);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class DateStampExtensions
    {
        /// <summary>The start of a date stamp's day (see <see cref="Date"/>), shifted.</summary>
        public static DateTime AsStartDateTime(this int dateStamp, TimeSpan dayStartShift) => ((Date)dateStamp).ToDateTime() + dayStartShift;

        /// <summary>The end of a date stamp's day: the next day's start, shifted.</summary>
        public static DateTime AsEndDateTime(this int dateStamp, TimeSpan dayStartShift) => ((Date)dateStamp).ToDateTime().AddDays(1) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" as an RGB value.</summary>
        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB value, opaque where it has no alpha.</summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A light colour that is always the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 17;
            foreach (var c in seed ?? string.Empty)
            {
                hash = unchecked(hash * 31 + c);
            }

            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor(random.Next(128, 256), random.Next(128, 256), random.Next(128, 256));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        /// <summary>The activity's details: its name, and the description where there is one.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) => GetPluginDetailsDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int dateStamp, TimeSpan dayStartShift) => Shared.Time.DateStampExtensions.AsStartDateTime(dateStamp, dayStartShift);

        public static DateTime AsEndDateTime(int dateStamp, TimeSpan dayStartShift) => Shared.Time.DateStampExtensions.AsEndDateTime(dateStamp, dayStartShift);
    }

    /// <summary>The client's strings (English).</summary>
    public static class Strings
    {
        public const string ExchangeTimelineTypeAccessTokenMissing = "The timeline has no sign-in: edit the timeline and sign in again.";
        public const string ExchangeTimelineLocation = " (Location: '";
        public const string ExchangeTimelineCategory = " (Categories: ";
        public const string ExchangeDefaultCalendarGroupDisplayName = "Calendar";
    }

    public static class TranslationKeys
    {
        public const string LegacyExchangeCalendarName = "ManicTime.Plugin.ExchangeCalendar.SourceName";
        public const string LegacyExchangeCalendarHelp = "ManicTime.Plugin.ExchangeCalendar.SourceHelp";
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help-add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help-add-google-timeline";
        public const string AuthenticationIssues = "authentication-issues";
    }
}
