/*
 * The outcome of a command: a status code and whether the window waits for its close button. It is
 * built only through Close or WaitForButtonThenClose.
 */
namespace Mtc.Commands
{
    public class CommandResult
    {
        private CommandResult(CommandResultStatusCodes statusCode, bool waitForCloseButton)
        {
            StatusCode = statusCode;
            WaitForCloseButton = waitForCloseButton;
        }

        public CommandResultStatusCodes StatusCode { get; }

        public bool WaitForCloseButton { get; }

        /// <summary>
        /// Defaults to true. A command sets it to false to keep the temporary reports database from
        /// being restored.
        /// </summary>
        public bool RestoreTemporaryReportsDatabase { get; set; } = true;

        public static CommandResult Close(CommandResultStatusCodes statusCode) => new CommandResult(statusCode, false);

        public static CommandResult WaitForButtonThenClose(CommandResultStatusCodes statusCode) => new CommandResult(statusCode, true);
    }
}
