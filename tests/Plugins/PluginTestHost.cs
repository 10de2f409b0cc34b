/*
 * Gives each test a fresh temporary root with a Settings and a Content folder, builds a PluginHost
 * for the given assembly on them, and deletes the root on disposal. The optional callback fills
 * the content folder before the host is built. Document sends a made-up application snapshot
 * through the host and returns the first non-null document, or null when none matches.
 */
using System.Reflection;
using Example;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests.Plugins;

/// <summary>Starts a part through the example's host class, on settings and a content folder of the test's own.</summary>
public sealed class PluginTestHost : IDisposable
{
    public PluginTestHost(Assembly part, DynamicSettings settings = null, Action<string> prepareContent = null)
    {
        Root = Directory.CreateTempSubdirectory("plugin-").FullName;
        Settings = new GlobalAppSettings(Path.Combine(Root, "Settings"), settings, () => new Rd().G());
        ContentDir = Path.Combine(Root, "Content");
        Directory.CreateDirectory(ContentDir);
        // Runs before the PluginHost constructor, so anything written here is already in place
        // when the host starts.
        prepareContent?.Invoke(ContentDir);
        Host = new PluginHost(part, Settings, ContentDir);
    }

    public string Root { get; }

    public GlobalAppSettings Settings { get; }

    public string ContentDir { get; }

    public PluginHost Host { get; }

    /// <summary>
    /// Process id falls back to 1 and the window handle to 0 when the test gives none.
    /// </summary>
    public DocumentInfo Document(string processName, string title, int? version = null, int? processId = null, nint handle = 0)
        => Host.GetDocuments(new ApplicationInfo
            {
                ProcessName = processName, WindowTitle = title, ProductMajorPart = version, ProcessId = processId ?? 1, WindowHandle = handle
            })
            .Select(d => d.Document)
            .FirstOrDefault(d => d != null);

    public void Dispose()
    {
        Host.Dispose();
        try
        {
            // A failed delete is ignored so cleanup cannot fail a test, but the temporary root
            // then stays on disk.
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
