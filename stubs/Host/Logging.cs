// Stand-in for the host's application log (Finkit.ManicTime.Shared.Logging): writes to a log file when one is set.
namespace Finkit.ManicTime.Shared.Logging
{
    public class FileLoggerWriter
    {
        private readonly object _syncRoot = new object();

        public FileLoggerWriter(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public void Write(string level, string message)
        {
            lock (_syncRoot)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }

    public static class ApplicationLog
    {
        public static FileLoggerWriter Writer { get; set; }

        public static void WriteInfo(string message, params object[] args)
            => Writer?.Write("INFO", args.Length == 0 ? message : string.Format(message, args));

        public static void WriteError(string message) => Writer?.Write("ERROR", message);

        public static void WriteError(Exception exception) => Writer?.Write("ERROR", exception.ToString());

        public static void WriteError(string message, Exception exception) => Writer?.Write("ERROR", message + Environment.NewLine + exception);
    }
}
