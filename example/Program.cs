/*
 * Command-line example that picks a plug-in part by a short name, initializes the application,
 * builds a PluginHost over that part's assembly, and prints either the documents its retrievers
 * find for a described window or a calendar timeline's activities between two dates. Main checks
 * only the part name and the mode. Bad usage exits with 1, any exception in Run exits with 2 after
 * a one-line message, and success exits with 0. Programs named by environment variables are
 * registered before the host is built, so retrievers can find them while they run.
 */
using System.Globalization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Startup;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;

namespace Example;

public static class Program
{
    /// <summary>
    /// Names are matched case-insensitively. Only the mapped type's assembly is used, so the entry
    /// just locates the part's assembly.
    /// </summary>
    private static readonly Dictionary<string, Type> Parts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["exchange"] = typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin),
        ["google"] = typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin),
        ["outlook"] = typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin),
        ["autocad"] = typeof(Plugins.AutoCAD.AutoCADRetriever),
        ["bluebeam"] = typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever),
        ["customtitle"] = typeof(Plugins.CustomTitle.CustomTitleRetreiver),
        ["inventor"] = typeof(Plugins.AutoDeskInventor.InventorRetriever),
        ["wmp"] = typeof(ManicTime.Client.Plugins.WindowsMediaPlayer.WindowsMediaPlayerRetreiver),
    };

    public static int Main(string[] args)
    {
        // The remaining arguments are not checked here. A calendar run without the file and both
        // dates fails with an index error in Run and exits with 2.
        if (args.Length < 2 || !Parts.TryGetValue(args[0], out var partType) || args[1] is not ("document" or "calendar"))
        {
            Console.WriteLine("usage: example <part> document <process name> \"<window title>\" [<product major version>] [<process id>] [<window handle>]");
            Console.WriteLine("       example <part> calendar <timeline properties file> <from date> <to date>");
            Console.WriteLine("parts: " + string.Join(", ", Parts.Keys));
            return 1;
        }

        try
        {
            return Run(args, partType);
        }
        catch (Exception e)
        {
            // GetBaseException goes to the innermost exception, so a failure inside a plug-in
            // constructor is reported under its own type and message rather than a reflection or
            // container wrapper.
            var cause = e.GetBaseException();
            Console.WriteLine($"error: {cause.GetType().Name}: {cause.Message}");
            return 2;
        }
    }

    private static int Run(string[] args, Type partType)
    {
        var app = AppInitializer.Initialize(args, "Example", new DynamicSettings(), () => new Rd().G());
        RegisterRunningPrograms();
        // PLUGIN_CONTENT_DIR, made absolute, overrides the default content folder. The default is
        // Plugins under the settings directory plus the part name as typed, so "Google" gives the
        // folder Plugins\Google.
        var contentDir = Environment.GetEnvironmentVariable("PLUGIN_CONTENT_DIR") is { } dir
                         ? Path.GetFullPath(dir)
                         : Path.Combine(app.AppSettings.SettingsDirectory, "Plugins", args[0]);
        // The using statement disposes the host's plug-ins and container on every return path,
        // including when an exception is thrown.
        using var host = new PluginHost(partType.Assembly, app.AppSettings, contentDir);
        if (args[1] == "calendar")
        {
            var timeline = host.CreateTimeline(args[2]);
            // The invariant culture makes the day and month order independent of the machine's
            // regional settings. A text that doesn't parse throws FormatException, which exits
            // with 2.
            var from = DateTime.Parse(args[3], CultureInfo.InvariantCulture);
            var to = DateTime.Parse(args[4], CultureInfo.InvariantCulture);
            Console.WriteLine($"timeline: {timeline.GetType().Name} ({timeline.TimelineType.TypeName})");
            Print("day view", host.LoadDayView(timeline, from, to));
            Print("activity fetch", host.FetchActivities(timeline, from, to));
            return 0;
        }

        // Missing trailing arguments give null through ElementAtOrDefault. Unparsable or missing
        // numbers fall back to no version, this process's own id and a zero window handle.
        var application = new ApplicationInfo
        {
            ProcessName = args.ElementAtOrDefault(2),
            WindowTitle = args.ElementAtOrDefault(3),
            ProductMajorPart = int.TryParse(args.ElementAtOrDefault(4), out var version) ? version : null,
            ProcessId = int.TryParse(args.ElementAtOrDefault(5), out var processId) ? processId : Environment.ProcessId,
            WindowHandle = nint.TryParse(args.ElementAtOrDefault(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var handle) ? handle : 0
        };
        // Results come in the host's retriever call order. A retriever that returns null is still
        // listed, as "no document".
        foreach (var (retriever, document) in host.GetDocuments(application))
        {
            Console.WriteLine(document == null
                ? $"{retriever}: no document"
                : $"{retriever}: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}");
        }

        return 0;
    }

    private static void Print(string title, Finkit.ManicTime.Plugins.Activities.Activity[] activities)
    {
        Console.WriteLine(title + ":");
        // Activities are printed in start-time order, whatever order the loader or fetcher
        // returned them in.
        foreach (var activity in activities.OrderBy(a => a.StartTime))
        {
            // A null Group prints an empty name and a bare "#". X6 writes the colour as six hex
            // digits, so 16711680 prints FF0000.
            Console.WriteLine($"  [{activity.Group?.DisplayName} #{activity.Group?.Color:X6}] {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");
        }
    }

    /// <summary>The stand-ins of the programs that the retrievers read, from the run's environment.</summary>
    private static void RegisterRunningPrograms()
    {
        // The AutoCAD application object is registered only when ACAD_ACTIVE_DRAWING is set, and
        // its active drawing is that variable's value.
        if (Environment.GetEnvironmentVariable("ACAD_ACTIVE_DRAWING") is { } drawing)
        {
            RunningObjects.Register("AutoCAD.Application", new StandIns.AutoCAD.AcadApplication { ActiveDrawing = drawing });
        }

        // Outlook is not rebuilt: it runs, with no object to call, as the importer stops at the hidden strings
        // before it asks for anything (and a .NET object could not be released as a COM object here)
        RunningObjects.Register("Outlook.Application", null);

        // When UIA_WINDOWS_FILE is set, its value names the file from which windows are registered
        // for UI Automation lookups.
        if (Environment.GetEnvironmentVariable("UIA_WINDOWS_FILE") is { } windows)
        {
            UIAComWrapper.AutomationElement.RegisterWindows(windows);
        }
    }
}
