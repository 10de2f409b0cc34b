/*
 * Reads calendar appointments from a running or newly created Outlook application through
 * late-bound COM calls and turns them into activities with groups; it also lists the calendar
 * folders available for selection. GetEvents attaches to the application object and builds
 * category groups. It then walks each requested calendar's sorted, filtered item list and converts
 * matching appointments into Activity objects clipped to the requested range.
 * GetAllCalendarFolders creates the application object and hands the session's top-level folders
 * to PopulateCalendarFolders, which recurses through the folder tree. All member access goes
 * through the InvokeMemberOn reflection helper, and the COM objects obtained are released with
 * Marshal.ReleaseComObject when their loop is finished.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns one activity for each appointment that passes the time test. Groups come either from
    /// the item's first category (useCategories) or from its subject text, with the current
    /// calendar's group as the fallback. The getNewGroup and getNewActivity factories supply fresh
    /// objects, and dayStartShift is used only in the all-day test.
    /// </summary>
    public static Activity[] GetEvents(
        List<OutlookCalendar> outlookCalendars,
        bool useCategories,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        // Declared outside the try so the finally can release whatever application object was
        // obtained, even when a later COM call throws.
        object outlookApp = null;
        try
        {
            try
            {
                try
                {
                    outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException fileNotFoundEx)
                {
                    // Only a message containing this code earns a second attempt; any other
                    // FileNotFoundException propagates to the caller.
                    if (!fileNotFoundEx.Message.Contains("0x8004E10F"))
                        throw;

                    ApplicationLog.WriteError(fileNotFoundEx);

                    // This is a single retry; a COMException thrown here falls to the outer
                    // handler, which creates a new instance.
                    outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException comException)
            {
                ApplicationLog.WriteError(comException);

                // If the ProgID is not registered, GetTypeFromProgID returns null and
                // CreateInstance throws, so outlookApp stays null and the finally has nothing to
                // release.
                outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }

            // The session is used later only to resolve calendars that have a stored folder id.
            var session = outlookApp.InvokeMemberOn(StringTable.GetString(29422), BindingFlags.GetProperty);

            var outlookActivities = new List<Activity>();
            var outlookGroups = new OutlookGroups();

            // The namespace supplies the category list and the default folder for calendars that
            // have no stored id.
            var @namespace = outlookApp.InvokeMemberOn("GetNamespace", BindingFlags.InvokeMethod | BindingFlags.GetProperty, "MAPI");

            // Get colors
            try
            {
                // Categories are read once for all calendars. A COMException here leaves
                // outlookGroups with no category groups, so GetGroup then returns the calendar
                // group for every item.
                var categoryItems = (IEnumerable)@namespace.InvokeMemberOn("Categories", BindingFlags.GetProperty);
                foreach (var categoryItem in categoryItems)
                {
                    var group = getNewGroup();
                    group.DisplayName = categoryItem.InvokeMemberOn("Name", BindingFlags.GetProperty).ToString();
                    group.DisplayKey = group.DisplayName;
                    // A colour index outside 0–25 makes MapOutlookColorToColor throw
                    // ArgumentOutOfRangeException, which the COMException handler below does not
                    // catch.
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)categoryItem.InvokeMemberOn("Color", BindingFlags.GetProperty));
                    group.SourceId = group.DisplayName;

                    outlookGroups.Add(group);
                }

                Marshal.ReleaseComObject(categoryItems);
            }
            catch (COMException)
            {
                // ignored
            }

            // Get activities
            var filter = StringTable.GetString(29056) + to.ToString(StringTable.GetString(29068)) + StringTable.GetString(29070) +
                         from.ToString(StringTable.GetString(29068)) + StringTable.GetString(29087);

            // The filter string built above is shared by every calendar. A calendar with a null
            // OutlookCalendarId uses the namespace's default folder for the value 9; otherwise the
            // folder is fetched by its entry id through the session.
            foreach (var outlookCalendar in outlookCalendars)
            {
                var calendar = outlookCalendar.OutlookCalendarId != null
                    ? session.InvokeMemberOn("GetFolderFromID", BindingFlags.InvokeMethod | BindingFlags.GetProperty, outlookCalendar.OutlookCalendarId)
                    : @namespace.InvokeMemberOn("GetDefaultFolder", BindingFlags.InvokeMethod | BindingFlags.GetProperty, 9);

                var items = calendar.InvokeMemberOn("Items", BindingFlags.InvokeMethod | BindingFlags.GetProperty);

                // A fresh group is made for each calendar, and SetDefaultGroup replaces the
                // previous calendar's group with it. Category lookups for this calendar's items
                // therefore fall back to this group.
                var group = getNewGroup();
                group.Color = outlookCalendar.Color;
                group.DisplayName = outlookCalendar.Name;
                group.DisplayKey = group.DisplayName;
                group.SourceId = outlookCalendar.OutlookCalendarId;
                outlookGroups.SetDefaultGroup(group);

                // Sorting, the recurrence setting and the restriction all run on the same items
                // collection, so they are in place before filteredItems is produced and the first
                // item is fetched.
                items.InvokeMemberOn(StringTable.GetString(29164), BindingFlags.InvokeMethod | BindingFlags.GetProperty, StringTable.GetString(29171), false);
                // With recurrences included, each occurrence of a repeating appointment comes back
                // as its own item, so one series can yield several activities.
                items.InvokeMemberOn("IncludeRecurrences", BindingFlags.SetProperty, true);
                var filteredItems = items.InvokeMemberOn(StringTable.GetString(29157), BindingFlags.InvokeMethod | BindingFlags.GetProperty, filter);
                var appointmentItem = filteredItems.InvokeMemberOn(StringTable.GetString(29129), BindingFlags.InvokeMethod | BindingFlags.GetProperty);

                // Holds subject-based groups keyed by the lowercased subject, so "Standup" and
                // "standup" share one group. The dictionary is recreated for each calendar, so the
                // same subject in two calendars gets two group objects.
                var outlookCalendarGroups = new Dictionary<string, Group>();
                // The loop ends when the navigation call returns null; each item is released
                // before the next one is fetched.
                while (appointmentItem != null)
                {
                    var start =
                        (DateTime)appointmentItem.InvokeMemberOn("Start", BindingFlags.GetProperty);
                    var end =
                        (DateTime)appointmentItem.InvokeMemberOn("End", BindingFlags.GetProperty);
                    var allDayEvent =
                        (bool)appointmentItem.InvokeMemberOn("AllDayEvent", BindingFlags.GetProperty);
                    // Timed items pass when they overlap from..to inclusively and have a positive
                    // length. With from 09:00 and to 17:00, an 08:30–09:15 meeting passes and a
                    // 10:00–10:00 item is dropped. All-day items pass when the start, run through
                    // FromUnshiftedDateTime, is no later than from run through
                    // AsStartDate(dayStartShift).
                    if ((!allDayEvent && start <= to && end >= from && !(start >= end)) ||
                        (allDayEvent && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                    {
                        var subject = appointmentItem.InvokeMemberOn("Subject", BindingFlags.GetProperty).ToString();
                        var location = appointmentItem.InvokeMemberOn("Location", BindingFlags.GetProperty).ToString();

                        var detail = appointmentItem.InvokeMemberOn(StringTable.GetString(28956), BindingFlags.GetProperty).ToString();

                        var sourceId = appointmentItem.InvokeMemberOn("EntryID", BindingFlags.GetProperty).ToString();

                        var body = appointmentItem.InvokeMemberOn("Body", BindingFlags.GetProperty).ToString();

                        var activity = getNewActivity();
                        activity.SourceId = sourceId;
                        // A non-empty detail is appended after the subject, wrapped between two
                        // string-table strings; an empty detail leaves the subject alone.
                        activity.DisplayName = subject +
                                               (string.IsNullOrEmpty(detail) ? "" : StringTable.GetString(28985) + detail + StringTable.GetString(28986));

                        var categories = appointmentItem.InvokeMemberOn("Categories", BindingFlags.GetProperty).ToString();

                        if (useCategories)
                        {
                            // Only the first category chooses the group. An item with no category,
                            // or with a category not in the list, gets the current calendar group.
                            activity.Group = outlookGroups.GetGroup(categories);
                        }
                        else
                        {
                            var groupName = subject;
                            if (!outlookCalendarGroups.ContainsKey(groupName.ToLower()))
                            {
                                var g = getNewGroup();
                                g.DisplayName = groupName;
                                g.DisplayKey = g.DisplayName;
                                g.Color = RandomColorGenerator.GetRandomColor(groupName);
                                g.SourceId = groupName;
                                outlookCalendarGroups.Add(groupName.ToLower(), g);
                            }

                            activity.Group = outlookCalendarGroups[groupName.ToLower()];
                        }

                        // A location "Room 4" with body "Agenda" yields "@Room 4", a newline, then
                        // "Agenda". A location alone gives "@Room 4", a body alone gives the body,
                        // and neither gives an empty string.
                        activity.TooltipDescription =
                            string.IsNullOrEmpty(location) && string.IsNullOrEmpty(body)
                                ? ""
                                : (string.IsNullOrEmpty(location)
                                    ? body
                                    : string.IsNullOrEmpty(body) ? $"@{location}" : $"@{location}{Environment.NewLine}{body}");

                        // The raw text is kept here because TooltipDescription is overwritten
                        // below, and both the details and tooltip formats are built from this
                        // text.
                        var description = activity.TooltipDescription;

                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);

                        // All-day items span the whole requested range and are marked inactive.
                        // Timed items are clipped to the range: with from 09:00, an 08:30–09:15
                        // meeting becomes 09:00–09:15.
                        if (allDayEvent)
                        {
                            // The DateTimeOffset constructor takes its offset from the DateTime's
                            // Kind, so Local or Unspecified values get the machine's local offset.
                            activity.StartTime = new DateTimeOffset(from);
                            activity.EndTime = new DateTimeOffset(to);
                            activity.IsActive = false;
                        }
                        else
                        {
                            activity.StartTime = new DateTimeOffset(from > start ? from : start);
                            activity.EndTime = new DateTimeOffset(to < end ? to : end);
                        }

                        outlookActivities.Add(activity);
                    }

                    Marshal.ReleaseComObject(appointmentItem);
                    appointmentItem = filteredItems.InvokeMemberOn(StringTable.GetString(29000), BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                }

                // The per-calendar COM objects are released after their item loop, in reverse
                // order of acquisition.
                Marshal.ReleaseComObject(filteredItems);
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(calendar);
            }

            Marshal.ReleaseComObject(@namespace);
            Marshal.ReleaseComObject(session);

            // Activities are returned in calendar order and, within each calendar, in filtered
            // item order.
            return outlookActivities.ToArray();
        }
        finally
        {
            if (outlookApp != null)
                Marshal.ReleaseComObject(outlookApp);
        }
    }

    /// <summary>
    /// Unlike GetEvents, this always creates an application object from the ProgID instead of
    /// attaching to a running one. It throws InvalidOperationException when the ProgID is
    /// unregistered.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object outlookApp = null;
        try
        {
            Type outlookProgIdType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookProgIdType == null)
                throw new InvalidOperationException("Outlook program id was not found");

            outlookApp = Activator.CreateInstance(outlookProgIdType);
            var session = outlookApp.InvokeMemberOn(StringTable.GetString(30515), BindingFlags.GetProperty);
            var folders = session.InvokeMemberOn("Folders", BindingFlags.GetProperty);

            List<OutlookCalendarFolder> calendarFolders = new List<OutlookCalendarFolder>();

            // The walk starts at depth 0 with an empty prefix, so top-level names carry no leading
            // backslash.
            PopulateCalendarFolders(calendarFolders, "", folders, 0);

            Marshal.ReleaseComObject(session);
            Marshal.ReleaseComObject(folders);

            return calendarFolders;
        }
        finally
        {
            if (outlookApp != null)
                Marshal.ReleaseComObject(outlookApp);
        }
    }

    /// <summary>
    /// Walks one folder collection with GetFirst/GetNext, adding folders whose DefaultItemType is 1
    /// and recursing with the folder's path as the new prefix. It descends below a folder only when
    /// that folder has type 1 or its depth is at most 1. For example, Store\Calendar\Team is found
    /// (Store at depth 0, Calendar at depth 1, Team at depth 2), but a type-1 folder under
    /// Store\Inbox\Sub is not, because Sub is at depth 2 and is not type 1.
    /// </summary>
    private static void PopulateCalendarFolders(List<OutlookCalendarFolder> calendarFolders, string pathPrefix,
        object folders, int depth)
    {
        var folder = folders.InvokeMemberOn("GetFirst", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
        while (folder != null)
        {
            try
            {
                var defaultItemType = folder.InvokeMemberOn("DefaultItemType", BindingFlags.GetProperty);
                var name = folder.InvokeMemberOn("Name", BindingFlags.GetProperty);

                if ((int)defaultItemType == 1)
                {
                    var entryId = folder.InvokeMemberOn("EntryID", BindingFlags.GetProperty);
                    calendarFolders.Add(new()
                    {
                        Name = string.IsNullOrEmpty(pathPrefix) ? name.ToString() : $"{pathPrefix}\\{name}",
                        Id = entryId.ToString()
                    });
                }

                var subFolders = folder.InvokeMemberOn("Folders", BindingFlags.GetProperty);
                if ((int)defaultItemType == 1 || depth <= 1)
                    PopulateCalendarFolders(calendarFolders, string.IsNullOrEmpty(pathPrefix) ? name.ToString() : $"{pathPrefix}\\{name}", subFolders, depth + 1);

                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Releasing and advancing inside the finally keeps the loop going after a failing
                // folder; GetNext returns null after the last folder, which ends the loop.
                Marshal.ReleaseComObject(folder);
                folder = folders.InvokeMemberOn("GetNext", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
            }
        }
    }

    /// <summary>
    /// Performs a late-bound call through Type.InvokeMember with the default binder. The flags
    /// choose a property get, a property set or a method call, and the params are passed as the
    /// arguments. Because the extension is private, it can only be used inside this class.
    /// </summary>
    private static object InvokeMemberOn(this object target, string member, BindingFlags flags, params object[] @params)
    {
        return target.GetType().InvokeMember(member, flags, null, target, @params);
    }
}
