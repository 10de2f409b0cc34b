/*
 * Runs a database backup from the command line. BackupCommandArguments turns the raw arguments
 * into a directory, a name or file name, a feature list and retention options, or into a single
 * Error message. BackupCommand.Execute checks that Error first, then passes the parsed values to
 * BackupService and blocks until the backup finishes. The global settings snapshot is taken before
 * anything else so that the log directory can still be printed if the backup fails.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Tracker.Backup;
using ManicTime.Client.ScheduledBackup;

namespace Mtc.Commands.Backup
{
    [Command(
        Info,
        Help,
        null,
        "Backing up database...",
        startMessageBus: false,
        startTracker: false,
        initialize: [typeof(ScreenshotStorageConfigurationService)])]
    public class BackupCommand : ICommand
    {
        private readonly BackupService _backupService;

        private readonly GlobalAppSettings _globalAppSettings;

        public const string Info = "Creates ManicTime database backup";

        public const string Help = @"Usage: mtc backup <backup directory>   [/f:<file name> | /n:<name>]
                                       [/o | /k:<keep backup count>]

  <backup directory>      Backup directory
                          If not set, default database directory will be used
  /f:<name>               Backup file name
  /n:<name>               Backup name
                          File name will be generated using current date
  /l:<feature list>       Comma-separated list of backup features
                          Available features:
                          CoreDatabase (default option)
                          ReportsDatabase
  /o                      Overwrite existing backup
  /k:<keep count>         Number of backups to keep - older backups will be deleted

Example:  mtc backup c:\backup";

        public BackupCommand(BackupService backupService, GlobalAppSettings globalAppSettings)
        {
            _backupService = backupService;
            _globalAppSettings = globalAppSettings;
        }

        public CommandResult Execute(string[] args)
        {
            // Taken before parsing so both the argument-error path and the catch block work from
            // the same snapshot.
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

            var arguments = new BackupCommandArguments(args);
            // A parse error stops the command before the backup service is touched, and the
            // command returns Error status.
            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
            }

            try
            {
                // Without /l, only the core database is backed up.
                var backupFeatures = arguments.BackupFeatures ?? [BackupFeature.CoreDatabase];
                // Blocking Wait turns this async call into a synchronous command, and no
                // cancellation token is passed. A failure reaches the catch below wrapped in an
                // AggregateException. An explicit /f name is used as given and gets no timestamp.
                // /n or the "ManicTimeBackup" default is passed together with the current time.
                _backupService.BackupAsync(
                        DirectoryVariablesResolver.ResolveDirectoryVariables(arguments.BackupDirectory),
                        arguments.BackupFileName ?? arguments.BackupName ?? "ManicTimeBackup",
                        backupFeatures,
                        arguments.BackupFileName == null ? Clock.DateTimeNow() : null,
                        arguments.OverwriteOld,
                        arguments.NoOfBackupsToKeep,
                        globalAppSettingsSnapshot.Getdbp(),
                        (_, __) => Task.CompletedTask,
                        Output.WriteLine,
                        CancellationToken.None)
                    .Wait();

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (Exception e)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
                Output.WriteLine("Error executing command: " + e.Message);
                Output.WriteLine("See log for more details: " + globalAppSettingsSnapshot.LogsDir());
            }

            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }
    }

    /// <summary>
    /// Parses backup arguments. The first argument is always the backup directory, and the rest are
    /// options in any order. On the first invalid option, Error is set and parsing stops.
    /// </summary>
    public class BackupCommandArguments
    {
        public BackupCommandArguments(string[] args)
        {
            // With no arguments at all, BackupDirectory stays null and the check after the loop
            // reports "Backup directory not set".
            if (args.Length > 0)
            {
                BackupDirectory = args[0];
            }

            foreach (var arg in args.Skip(1))
            {
                if (arg.StartsWith("/f:"))
                {
                    BackupFileName = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(BackupFileName))
                    {
                        Error = "Invalid backup file name";
                        return;
                    }
                }
                else if (arg.StartsWith("/n:"))
                {
                    BackupName = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(BackupName))
                    {
                        Error = "Invalid backup name";
                        return;
                    }
                }
                else if (arg.StartsWith("/l:"))
                {
                    // An unknown or mis-cased feature name makes Enum.Parse throw. An empty "/l:"
                    // makes GetArgumentValue return null, so Split throws. Both cases end here
                    // with "Invalid features list". Unlike the other options, this branch does not
                    // return, so a later bad argument replaces its message.
                    try
                    {
                        BackupFeatures = GetArgumentValue(arg).Split(',')
                            .Select(a => a.Trim(' '))
                            .Select(f => Enum.Parse<BackupFeature>(f))
                            .ToArray();
                    }
                    catch (Exception)
                    {
                        Error = "Invalid features list";
                    }
                }
                else if (arg == "/o")
                {
                    OverwriteOld = true;
                }
                else if (arg.StartsWith("/k:"))
                {
                    // Accepts only positive integers, so "/k:0" or "/k:x" is rejected.
                    if (!int.TryParse(GetArgumentValue(arg), out var value) || value <= 0)
                    {
                        Error = "Invalid number of backups";
                        return;
                    }

                    NoOfBackupsToKeep = value;
                }
                else if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }

            if (BackupDirectory == null)
            {
                Error = "Backup directory not set";
                return;
            }

            if (BackupName != null && BackupFileName != null)
            {
                Error = "Backup name and file name cannot be both set";
                return;
            }

            // When /k is absent, the lifted comparison null > 0 is false, so /o alone passes.
            if (OverwriteOld && NoOfBackupsToKeep > 0)
            {
                Error = "Overwrite old and number of backups to keep cannot be both set";
            }
        }

        public string Error { get; private set; }

        public string BackupDirectory { get; private set; }

        public string DatabaseDirectory { get; private set; }

        public string BackupFileName { get; private set; }

        public string BackupName { get; private set; }

        public BackupFeature[] BackupFeatures { get; private set; }

        public bool OverwriteOld { get; private set; }

        public int? NoOfBackupsToKeep { get; private set; }

        /// <summary>
        /// Returns the trimmed text after the first colon, or null if there is no colon or only
        /// whitespace follows it. For example, "/f: my.bak " gives "my.bak", and "/f:C:\x.bak"
        /// keeps "C:\x.bak" because only the first colon splits.
        /// </summary>
        private static string GetArgumentValue(string arg)
        {
            var splitter = arg.IndexOf(':');
            if (splitter != -1)
            {
                var value = arg.Substring(splitter + 1);
                if (value.Trim() != string.Empty)
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
