/*
 * Reports the text of a Windows Media Player window as the current media document for player
 * builds with a major version below 6. GetDocument checks the process name and version first.
 * GetDocumentFromProcess then follows a UI Automation path from the window handle and keeps the
 * text only if it parses as a time span.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Common;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

using Microsoft.Extensions.Logging;
using System;

public class WindowsMediaPlayerLegacyRetreiver : IDocumentRetreiver
{
    private readonly AutomationPath effectivePath;
    private readonly ILogger<WindowsMediaPlayerLegacyRetreiver> logger;

    public WindowsMediaPlayerLegacyRetreiver(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<WindowsMediaPlayerLegacyRetreiver>();

        // Matches a Pane, then a Custom element, then an Edit element, in that order, and does not
        // log paths that fail to match.
        effectivePath = new AutomationPath(new[] {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Custom),
            new AutomationNodeRule(ControlType.Edit),
        }, logger, writeFailPaths: false);
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (!IsDocumentRaw(application))
            return null;

        return GetDocumentFromProcess(application.WindowHandle);
    }

    private static bool IsDocumentRaw(ApplicationInfo application)
    {
        if (string.Equals(application.ProcessName, "wmplayer", StringComparison.OrdinalIgnoreCase))
            return application.ProductMajorPart < 6;

        return false;
    }

    public DocumentInfo GetDocumentFromProcess(nint windowHandle)
    {
        string fullText = effectivePath.GetTextValue(windowHandle);
        // Text such as "03:15" parses and is used as both the name and the group; any other text,
        // or none, gives null.
        if (fullText is null || !TimeSpan.TryParse(fullText, out _))
            return null;

        return new DocumentInfo()
        {
            DocumentGroupName = fullText,
            DocumentName = fullText,
            DocumentType = Resources.MediaPlaying,
        };
    }
}
