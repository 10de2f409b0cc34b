/*
 * An output that sends each non-blank line to the application log. Buffering and console mode do
 * nothing here, so lines are logged at once.
 */
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Outputs
{
    public class ApplicationLogOutput : IOutput
    {
        public void WriteLine(string entry)
        {
            // Blank lines, including those from Output.WriteLine(), are dropped.
            if (!string.IsNullOrWhiteSpace(entry))
            {
                ApplicationLog.WriteInfo(entry);
            }
        }

        public void StartBuffer()
        {
        }

        public void FlushBuffer()
        {
        }

        public void SetConsoleMode(bool consoleMode)
        {
        }
    }
}
