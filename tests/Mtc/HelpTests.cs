/*
 * Checks the help output: the command list printed by help, the detailed help of one command, and
 * the fallback when an unknown name is given. Output is compared with the Info and Help strings
 * that the command classes expose, so the expected text follows those fields.
 */
using Mtc.Commands;
using Mtc.Commands.AddTag;
using Mtc.Commands.Backup;
using Mtc.Commands.Export;
using Mtc.Commands.ResetDatabaseIds;
using Mtc.Commands.Restore;
using Mtc.Commands.SetPassword;

namespace Tests.Mtc;

public class HelpTests
{
    [Fact]
    public void Help_lists_every_command_with_its_info_line()
    {
        using var host = new MtcHost();

        var result = host.Run("help");

        Assert.Equal(CommandResultStatusCodes.Success, result.StatusCode);
        // The three stopwatch commands are checked against literal text rather than an Info field.
        foreach (var (name, info) in new[]
                 {
                     ("addtag", AddTagCommand.Info), ("backup", BackupCommand.Info), ("export", ExportCommand.Info),
                     ("getstopwatch", "Get started stopwatch status"), ("resetdb", ResetDatabaseIdsCommand.Info),
                     ("restore", RestoreCommand.Info), ("setpassword", SetPasswordCommand.Info),
                     ("startstopwatch", "Starts stopwatch"), ("stopstopwatch", "Stops started stopwatch")
                 })
        {
            // Each line must be two spaces, the name, one or more spaces of padding, then the
            // escaped info text up to the line's end; (?m) lets ^ and $ match at every line.
            Assert.Matches($@"(?m)^  {name} +{System.Text.RegularExpressions.Regex.Escape(info)}$", host.Text);
        }

        // The help command itself must not appear in the list.
        Assert.DoesNotContain("  help ", host.Text);
    }

    [Fact]
    public void Help_for_one_command_prints_its_help()
    {
        using var host = new MtcHost();

        host.Run("help", "backup");

        // The output starts with the Info line, an empty line, then the Help text.
        Assert.StartsWith(BackupCommand.Info + "\n\n" + BackupCommand.Help, host.Text);
    }

    [Fact]
    public void An_unknown_command_prints_the_error_and_the_list()
    {
        using var host = new MtcHost();

        host.Run("nosuchcommand");

        Assert.StartsWith("Error executing command: nosuchcommand", host.Text);
        Assert.Contains("Available commands:", host.Text);
        // Looking up the unknown name returns null, which is what makes Run print the error and
        // fall back to help.
        Assert.Null(CommandHelper.FindAssemblyCommandTypes(typeof(CommandFactory).Assembly).GetCommandTypeWithName("nosuchcommand"));
    }
}
