/*
 * Timeline type whose settings are stored in the base class's Properties bag, keyed by property
 * name.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
  public List<OutlookCalendar> OutlookCalendars
  {
    // When no list is stored, the getter saves a new empty list through the setter, so items added
    // to the returned list are kept.
    get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new List<OutlookCalendar>());
    set => Properties[nameof(OutlookCalendars)] = value;
  }

  public bool UseCategories
  {
    // A missing value reads as false.
    get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? false;
    set => Properties[nameof(UseCategories)] = value;
  }

  public OutlookCalendarTimeline(
    TimelineType timelineType,
    string typeName,
    string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
  {
  }
}
