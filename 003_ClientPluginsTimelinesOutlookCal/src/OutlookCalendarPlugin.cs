using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
  private const string OUTLOOK_CALENDAR_NAME_TRANSLATION_TAG = @"ManicTime.Plugin.OutlookCalendar.Name";
  public const string SourceTypeName = "ManicTime/OutlookCalendar";
  public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}
