/*
 * Contract for a command: run it with raw argument strings, and it returns a result.
 */
namespace Mtc.Commands
{
    public interface ICommand
    {
        CommandResult Execute(string[] args);
    }
}
