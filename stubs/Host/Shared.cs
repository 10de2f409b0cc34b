// Stand-in for the tracker host's shared helpers (Finkit.ManicTime.Shared*), not rebuilt: the members the parts call.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared
{
    public static class MainAssembly
    {
        public static Assembly Current { get; set; }
    }

    public static class Clock
    {
        public static DateTime DateTimeNow() => DateTime.Now;
    }

    public static class Paths
    {
        public static string ApplicationDir => AppContext.BaseDirectory;

        public static string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);
    }

    public readonly struct Date
    {
        private readonly int _dayNumber;

        public Date(DateTime dateTime)
        {
            _dayNumber = (int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay);
        }

        public DateTime ToDateTime() => new DateTime(_dayNumber * TimeSpan.TicksPerDay);

        public static explicit operator int(Date date) => date._dayNumber;

        public static explicit operator Date(int dayNumber) => new Date(new DateTime(dayNumber * TimeSpan.TicksPerDay));
    }
}

namespace Finkit.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        public static SystemInfo Current { get; set; }

        public DateTimeOffset StartTime { get; protected init; }

        public string[] CommandLineArgs { get; protected init; }
    }
}

namespace Finkit.ManicTime.Common.SystemInformation
{
    public class WindowsSystemInfo : Finkit.ManicTime.Shared.SystemInformation.SystemInfo
    {
        public WindowsSystemInfo(DateTimeOffset startTime, string[] commandLineArgs)
        {
            StartTime = startTime;
            CommandLineArgs = commandLineArgs;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
    }

    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
            => candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int retries = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retries)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class FileHelper
    {
        private const string ZoneIdentifier = ":Zone.Identifier";

        public static bool IsBlocked(string path)
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && File.Exists(path + ZoneIdentifier);

        public static void Unblock(string path) => File.Delete(path + ZoneIdentifier);
    }

    public static class AssemblyLoadHelper
    {
        public static Assembly LoadAssembly(string path) => Assembly.LoadFrom(path);
    }
}
