/*
 * Writes lines to the console. Between StartBuffer and FlushBuffer it collects them instead and
 * writes them all at once.
 */
using System.Text;

namespace Mtc.Outputs
{
    public class ConsoleOutput : IOutput
    {
        private StringBuilder _buffer;

        public void WriteLine(string entry)
        {
            if (_buffer != null)
            {
                _buffer.AppendLine(entry);
            }
            else
            {
                Console.WriteLine(entry);
            }
        }

        public void StartBuffer()
        {
            // A second StartBuffer keeps the text already buffered.
            _buffer ??= new StringBuilder();
        }

        public void FlushBuffer()
        {
            if (_buffer != null)
            {
                Console.Write(_buffer.ToString());
                // Clearing the buffer makes later lines go straight to the console again.
                _buffer = null;
            }
        }

        public void SetConsoleMode(bool consoleMode)
        {
            // the console is always in console mode
        }
    }
}
