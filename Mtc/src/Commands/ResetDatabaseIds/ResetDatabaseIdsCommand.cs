/*
 * Resets the ids of the ManicTime database with the message bus and tracker started and the
 * database startup services initialized first, as the attribute requests. The argument parser
 * accepts only the shared common arguments. Execute blocks on ExecuteAsync, which delegates to
 * ResetDatabaseIdsService, logs any non-cancellation failure and turns it into a failed result.
 * Cancellation is unwrapped and rethrown so callers see it directly.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseInitialization;
using ManicTime.Client.ResetDatabaseIds;

namespace Mtc.Commands.ResetDatabaseIds
{
    [Command(
        Info,
        Help,
        "resetdb",
        "Resetting database ids...",
        startMessageBus: true,
        startTracker: true,
        [typeof(DatabaseInitializationStartupService), typeof(DatabaseSettingsSourceStartupService)])]
    public class ResetDatabaseIdsCommand : ICommand
    {
        public const string Info = "Resets database ids for ManicTime database";

        public const string Help = @"Warning: ManicTime must not be running during database ids reset

Usage: mtc resetdb    [/c:<shell command>]
                               [/ca:<shell command args>] [/w:<process id list>]

  /w:<process id list>     Comma-separated id list of processes to wait
  /c:<shell command>       Shell command to execute after restore
  /ca:<shell command args> Shell command arguments

Example:  mtc resetdb";

        private readonly CommandExecutionContext _executionContext;
        private readonly ResetDatabaseIdsService _resetDatabaseIdsService;

        public ResetDatabaseIdsCommand(CommandExecutionContext executionContext, ResetDatabaseIdsService resetDatabaseIdsService)
        {
            _executionContext = executionContext;
            _resetDatabaseIdsService = resetDatabaseIdsService;
        }

        public CommandResult Execute(string[] args)
        {
            try
            {
                var arguments = new ResetDatabaseIdsCommandArguments(args);

                if (!string.IsNullOrEmpty(arguments.Error))
                {
                    Output.WriteLine(arguments.Error);

                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
                }

                // Blocking on Result wraps failures in an AggregateException. The catch below lets
                // only cancellation out on its own.
                return ExecuteAsync(arguments, _executionContext.CancellationToken).Result;
            }
            catch (AggregateException e)
            {
                var inner = e.Flatten().InnerException;

                if (inner is OperationCanceledException canceledException)
                {
                    throw canceledException;
                }

                throw;
            }
        }

        public async Task<CommandResult> ExecuteAsync(ResetDatabaseIdsCommandArguments arguments, CancellationToken cancellationToken)
        {
            // Success closes right away, while failure waits for a button press so the message can
            // be read.
            if (await ResetDatabaseIdsAsync(cancellationToken).ConfigureAwait(false))
            {
                Output.WriteLine("Database ids reset successfully!");
                return CommandResult.Close(CommandResultStatusCodes.Success);
            }

            Output.WriteLine("Failed to reset database ids!");

            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        /// <summary>
        /// Converts every failure except cancellation into false after logging it. Cancellation
        /// propagates to Execute, which unwraps it.
        /// </summary>
        private async Task<bool> ResetDatabaseIdsAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _resetDatabaseIdsService.ResetAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                return false;
            }                                       
        }
    }

    public class ResetDatabaseIdsCommandArguments
    {
        /// <summary>
        /// Each argument must start with one of the common prefixes. The first one that does not
        /// sets Error and stops parsing. An empty array leaves Error null.
        /// </summary>
        public ResetDatabaseIdsCommandArguments(string[] args)
        {
            // Parse arguments.
            foreach (var arg in args)
            {
                if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }
        }

        public string Error { get; }
    }
}
