/*
 * Output contract: write lines, buffer and flush them, and switch console mode.
 */
namespace Mtc.Outputs
{
    public interface IOutput
    {
        void WriteLine(string entry);

        void StartBuffer();
        void FlushBuffer();

        void SetConsoleMode(bool consoleMode);
    }
}
