/*
 * Prints usage text, either for one command named in the first argument or as a list of every
 * registered command with its one-line description. All output is buffered and flushed at the end.
 */
using System;
using System.Linq;

namespace Mtc.Commands.Help
{
    [Command(
        Info,
        Help)]
    public class HelpCommand : ICommand
    {
        public const string Info = "Displays help for selected command";

        public const string Help = @"usage: mtc help <command>";

        private readonly CommandFactory _commandFactory;

        public HelpCommand(CommandFactory commandFactory)
        {
            _commandFactory = commandFactory;
        }

        public CommandResult Execute(string[] args)
        {
            Output.SetConsoleMode(true);
            Output.StartBuffer();

            // Missing arguments, an unresolved name or a type without the command attribute all
            // fall back to the general list.
            var commandType = args != null && args.Length > 0 ? _commandFactory.GetCommandType(args[0]) : null;
            var commandAttribute = commandType?.GetCommandAttribute();

            if (commandAttribute == null)
            {
                DisplayHelp();
            }
            else
            {
                Output.WriteLine(commandAttribute.Info);
                Output.WriteLine();
                Output.WriteLine(commandAttribute.Help);
            }

            Output.FlushBuffer();
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
        }

        public void DisplayHelp()
        {
            Output.WriteLine("usage: mtc [/ui] <command> [<args>]");
            Output.WriteLine();
            Output.WriteLine("Available commands:");

            // Help leaves itself out of the list. Each name is lower-cased and left-aligned in a
            // 22-character column, followed by the attribute's Info text.
            foreach (var commandType in _commandFactory.GetAllTypes().Where(c => c != GetType()).ToArray())
            {
                Output.WriteLine($"  {commandType.GetCommandName().ToLowerInvariant(),-22} {commandType.GetCommandAttribute().Info}");
            }

            Output.WriteLine();
            Output.WriteLine("Run 'mtc help <command>' for more help on each command.");
        }
    }
}
