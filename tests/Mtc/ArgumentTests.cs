/*
 * Runs mtc command lines, each breaking one argument rule, through an in-process MtcHost. It
 * checks that the command ends with the Error status and that its whole output is exactly the
 * expected message. Each row gives the message first and then the arguments, which params gathers
 * into args.
 */
using Mtc.Commands;

namespace Tests.Mtc;

public class ArgumentTests
{
    /// <summary>
    /// A start time written with a space, 2023-11-15 12:00, is rejected, while 2023-11-15T12:00:00
    /// parses and fails only on the missing end. Likewise /fd:2017-1-1 parses but is refused
    /// without /td, while 2017-13-1 and 1/31/2017 are not accepted as dates.
    /// </summary>
    [Theory]
    [InlineData("Backup directory not set", "backup")]
    [InlineData("Invalid backup file name", "backup", "dir", "/f:")]
    [InlineData("Invalid backup name", "backup", "dir", "/n: ")]
    [InlineData("Invalid features list", "backup", "dir", "/l:CoreDatabase,Screenshots")]
    [InlineData("Invalid number of backups", "backup", "dir", "/k:0")]
    [InlineData("Invalid command argument: /x", "backup", "dir", "/x")]
    [InlineData("Backup name and file name cannot be both set", "backup", "dir", "/n:a", "/f:b")]
    [InlineData("Overwrite old and number of backups to keep cannot be both set", "backup", "dir", "/o", "/k:2")]
    [InlineData("Backup file path not set", "restore")]
    [InlineData("Invalid command argument: /x", "restore", "file.zip", "/x")]
    [InlineData("Invalid command argument: /x", "setpassword", "/x")]
    [InlineData("Invalid command argument: /x", "resetdb", "/x")]
    [InlineData("Invalid 'tag command' parameter", "addtag", "/t:")]
    [InlineData("Invalid 'notes' parameter", "addtag", "/n:")]
    [InlineData("Invalid 'start time' parameter", "addtag", "/st:2023-11-15 12:00")]
    [InlineData("Invalid 'end time' parameter", "addtag", "/et:tomorrow")]
    [InlineData("Start and end must be set", "addtag", "/t:a", "/st:2023-11-15T12:00:00")]
    [InlineData("Invalid 'mode' parameter", "startstopwatch", "/m:lap")]
    [InlineData("Invalid 'duration' parameter", "startstopwatch", "/m:timer", "/d:-5")]
    [InlineData("Invalid command argument: /x", "startstopwatch", "/x")]
    [InlineData("File path not set", "export", "ManicTime/Tags")]
    [InlineData("Invalid 'from date' parameter", "export", "ManicTime/Tags", "out.csv", "/fd:2017-13-1")]
    [InlineData("Invalid 'to date' parameter", "export", "ManicTime/Tags", "out.csv", "/td:1/31/2017")]
    [InlineData("When limiting export date, both 'from' and 'to' parameters have to be specified.", "export", "ManicTime/Tags", "out.csv", "/fd:2017-1-1")]
    public void Invalid_arguments_are_reported_before_the_command_runs(string error, params string[] args)
    {
        // Each row gets a fresh host, disposed at the end of the row.
        using var host = new MtcHost();

        var result = host.Run(args);

        Assert.Equal(CommandResultStatusCodes.Error, result.StatusCode);
        // Text is compared whole, so any output beyond the message fails the row.
        Assert.Equal(error, host.Text);
    }
}
