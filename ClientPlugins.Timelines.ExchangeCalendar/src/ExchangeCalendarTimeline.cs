using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Entities;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>
        /// Color of the activities in timeline
        /// </summary>
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("color"); }
            set { Properties["color"] = value; }
        }

        /// <summary>
        /// OAuth access token
        /// </summary>
        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("AccessToken"); }
            set { Properties["AccessToken"] = value; }
        }

        /// <summary>
        /// Serialized token cache
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
            set { Properties["SerializedTokenCache"] = value; }
        }

        /// <summary>
        /// When does authentication expire - (valid-until-utc)
        /// </summary>
        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
            set { Properties["ValidUntilUtc"] = value; }
        }

        /// <summary>
        /// Format of serialized token cache
        /// </summary>
        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
            set { Properties["SerializedTokenCacheFormat"] = value; }
        }

        /// <summary>
        /// Identifies the email address of the authenticated user
        /// </summary>
        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("ExchangeCalendarId"); }
            set { Properties["ExchangeCalendarId"] = value; }
        }

        /// <summary>
        /// Array of selected calendars
        /// </summary>
        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>("SelectedCalendars"); }
            set { Properties["SelectedCalendars"] = value; }
        }
    }
}
