/*
 * Reports the text of a Windows Media Player window as the current media document for player
 * builds with major version 6 or above. GetDocument checks the process name and version first.
 * GetDocumentFromProcess then follows a UI Automation path from the window handle and keeps the
 * text only if it parses as a time span.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Common;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

using Microsoft.Extensions.Logging;
using System;

public class WindowsMediaPlayerRetreiver : IDocumentRetreiver
{
    private readonly AutomationPath effectivePath;
    private readonly ILogger<WindowsMediaPlayerRetreiver> logger;

    public WindowsMediaPlayerRetreiver(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<WindowsMediaPlayerRetreiver>();

        // Differs from the legacy path only in the middle step, which is a Group element here
        // where the legacy path has a Custom element.
        effectivePath = new AutomationPath(new[] {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Group),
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
        {
            // A missing version becomes 0 and fails the test, so such a window matches neither
            // this retriever nor the legacy one.
            return (application.ProductMajorPart ?? 0) >= 6;
        }

        return false;
    }

    public DocumentInfo GetDocumentFromProcess(nint windowHandle)
    {
        string fullText = effectivePath.GetTextValue(windowHandle);
        // Text such as "1:02:03" parses and is kept; any other text, or none, gives null.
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
