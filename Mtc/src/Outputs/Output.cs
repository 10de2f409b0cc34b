/*
 * Sends each call on to every sink registered in Outs, such as the console, the log and the
 * window. A single lock makes each call reach all sinks before the next call starts.
 */
using Mtc.Outputs;

namespace Mtc
{
    public static class Output
    {
        private static readonly object SyncRoot = new object();

        public static List<IOutput> Outs { get; } = new List<IOutput>();

        public static void WriteLine()
        {
            WriteLine(string.Empty);
        }

        public static void WriteLine(string entry)
        {
            Each(o => o.WriteLine(entry));
        }

        public static void StartBuffer()
        {
            Each(o => o.StartBuffer());
        }

        public static void FlushBuffer()
        {
            Each(o => o.FlushBuffer());
        }

        public static void SetConsoleMode(bool consoleMode)
        {
            Each(o => o.SetConsoleMode(consoleMode));
        }

        private static void Each(Action<IOutput> action)
        {
            lock (SyncRoot)
            {
                // Looping over a snapshot keeps changes to the public Outs list from breaking the
                // loop in progress.
                foreach (var output in Outs.ToArray())
                {
                    action(output);
                }
            }
        }
    }
}
