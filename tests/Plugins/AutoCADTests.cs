/*
 * Tests AutoCADRetriever through PluginTestHost, using an AcadApplication object registered in
 * RunningObjects under AutoCAD.Application for the retriever to find. Each test registers the
 * object, asks the host for the document of a process name and window title, and unregisters in
 * finally, so a failed assertion does not leave the object behind for the next test.
 */
using ManicTime.Client.Tracker.Win;
using Plugins.AutoCAD;
using StandIns.AutoCAD;

namespace Tests.Plugins;

public class AutoCADTests
{
    [Fact]
    public void The_retriever_returns_the_active_drawing_of_acad_only()
    {
        using var host = new PluginTestHost(typeof(AutoCADRetriever).Assembly);
        var autoCad = new AcadApplication { ActiveDrawing = Path.Combine("plans", "House.dwg") };
        RunningObjects.Register("AutoCAD.Application", autoCad);
        try
        {
            // The answer follows the object's current ActiveDrawing, so changing it between calls
            // changes the document returned.
            var first = host.Document("acad", "AutoCAD - [House.dwg]");
            autoCad.ActiveDrawing = Path.Combine("plans", "Garage.dwg");
            var second = host.Document("acad", "AutoCAD - [Garage.dwg]");

            // The group is the file name, the document is the full path, and the type is Drawing.
            Assert.Equal(("House.dwg", Path.Combine("plans", "House.dwg"), "Drawing"), (first.DocumentGroupName, first.DocumentName, first.DocumentType));
            Assert.Equal(Path.Combine("plans", "Garage.dwg"), second.DocumentName);
            // The same title from a different process gives no document.
            Assert.Null(host.Document("notepad", "AutoCAD - [Garage.dwg]"));
        }
        finally
        {
            RunningObjects.Unregister("AutoCAD.Application");
        }
    }

    [Fact]
    public void A_busy_autocad_answers_with_the_last_drawing_of_the_window_and_none_runs_gives_none()
    {
        using var host = new PluginTestHost(typeof(AutoCADRetriever).Assembly);
        var autoCad = new AcadApplication { ActiveDrawing = "House.dwg" };
        RunningObjects.Register("AutoCAD.Application", autoCad);
        try
        {
            host.Document("acad", "AutoCAD - [House.dwg]");
            // While busy, the object must still yield House.dwg for the title it was last seen
            // under, but nothing for a title not seen before.
            autoCad.Busy = true;

            Assert.Equal("House.dwg", host.Document("acad", "AutoCAD - [House.dwg]")?.DocumentName);
            Assert.Null(host.Document("acad", "AutoCAD - [Other.dwg]"));
        }
        finally
        {
            RunningObjects.Unregister("AutoCAD.Application");
        }

        // Once the object is unregistered nothing is found, so the answer is null.
        Assert.Null(host.Document("acad", "AutoCAD - [House.dwg]"));
    }
}
