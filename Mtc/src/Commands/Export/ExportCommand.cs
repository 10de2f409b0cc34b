/*
 * Exports one local timeline to a CSV or Excel file by asking the running tracker to do the work
 * over the message bus. ExportCommandArguments validates the positional schema and path and the
 * optional date range, query and format. ExecuteAsync then connects the MessageClient, streams
 * progress responses while the tracker exports, and always disconnects afterwards. Execute is the
 * synchronous entry point: it blocks on ExecuteAsync and unwraps cancellation so callers see an
 * OperationCanceledException instead of an AggregateException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Common.Export.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DataExport;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.Export
{
    [Command(
        Info,
        Help,
        null,
        "Exporting...",
        startMessageBus: true,
        CanCancel = true)]
    public class ExportCommand : ICommand
    {
        public bool CanCancel => true;

        /// <summary>
        /// Shared with ExportCommandArguments. Month and day may have one or two digits, so
        /// "2017-1-1" and "2017-01-31" both parse.
        /// </summary>
        public const string InputDateFormat = "yyyy-M-d";

        public const string Info = "Exports timeline activities";

        public const string Help = @"Usage: mtc export <timeline schema> <file path> [/fd:<from date>] [/td:<to date>]
                                                [/excel] [/q:<query filter>]

  <timeline schema>        Schema of local timeline to export
                           Available schemas:
                           ManicTime/Tags
                           ManicTime/ComputerUsage
                           ManicTime/Applications
                           ManicTime/Documents
  <file path>              Full path with file name
  /fd:<from date>          From date (yyyy-mm-dd)
  /td:<to date>            To date (yyyy-mm-dd)
  /excel                   Export data to MS Excel file 
                           (default is Comma-separated values(CSV) file)
  /q:<query filter>        Filter

Example: mtc export ManicTime/Tags C:\path\filename.csv /fd:2017-1-1 /td:2017-1-31";

        private readonly MessageClient _messageClient;

        private readonly CommandExecutionContext _executionContext;

        private readonly GlobalAppSettings _globalAppSettings;

        public ExportCommand(MessageClient messageClient, CommandExecutionContext executionContext, GlobalAppSettings globalAppSettings)
        {
            _messageClient = messageClient;
            _executionContext = executionContext;
            _globalAppSettings = globalAppSettings;
        }

        public CommandResult Execute(string[] args)
        {
            try
            {
                // Blocking on Result wraps every failure in an AggregateException.
                return ExecuteAsync(args, _executionContext.CancellationToken).Result;
            }
            catch (AggregateException e)
            {
                // If the flattened aggregate's first inner exception is a cancellation, it is
                // thrown on its own so the caller can recognise it. Any other failure is rethrown
                // still wrapped.
                var inner = e.Flatten().InnerException;

                if (inner is OperationCanceledException canceledException)
                {
                    throw canceledException;
                }

                throw;
            }
        }

        public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var arguments = new ExportCommandArguments(args);

            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
            }

            try
            {
                try
                {
                    // The tracker must already be running. If it does not answer within one
                    // second, the TimeoutException is reported as a plain message with Error
                    // status.
                    await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Output.WriteLine("Unable to establish connection with ManicTime Tracker. Export command requires ManicTime Tracker to be running.");
                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
                }

                await ExportAsync(
                        arguments.TimelineSchema,
                        arguments.FilePath,
                        arguments.From,
                        arguments.To,
                        arguments.ExportType,
                        orderAscending: true,
                        arguments.QueryText,
                        cancellationToken)
                    .ConfigureAwait(false);

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (MessageHandlerException e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error exporting timeline: {e.ExceptionInfo.Message}" +
                                 $"\nSee log for more details:\n{globalAppSettingsSnapshot.LogsDir()}");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error exporting timeline: {e.Message}" +
                                 $"\nSee log for more details:\n{globalAppSettingsSnapshot.LogsDir()}");
            }
            finally
            {
                // Runs on success, failure and cancellation alike. It uses CancellationToken.None
                // so that a cancelled export still disconnects cleanly.
                if (_messageClient.IsConnected)
                {
                    await _messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }

            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        private async Task ExportAsync(
            string timelineSchema,
            string fileName,
            int? fromDate,
            int? toDate,
            ExportType type,
            bool orderAscending,
            string queryText,
            CancellationToken cancellationToken)
        {
            // Starts at -1 so the very first computed percentage is always printed.
            var lastReportedProgress = -1;

            // Each streamed progress response is printed through ReportProgress, and the handler
            // completes with true for every item.
            await _messageClient.EnumerateAsync<ExportActivityProgressResponse>(
                    new ExportActivityRequest(timelineSchema, fileName, type, fromDate, toDate, orderAscending, queryText),
                    (t, ct) =>
                    {
                        ReportProgress(t.CurrentProgress, t.MaximumProgress);
                        return Task.FromResult(true);
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // Makes sure 100% is shown at the end. It prints nothing more if 100% was already the
            // last value reported.
            ReportProgress(100, 100);

            void ReportProgress(int currentProgress, int maximumProgress)
            {
                // Rounds the ratio to one decimal place, so progress moves in steps of ten. For
                // example, 37 of 100 gives 0.37, rounds to 0.4 and prints 40%. Any later value
                // that still rounds to 40 is skipped.
                var calculatedProgress = (int)(Math.Round((double)currentProgress / maximumProgress, 1) * 100);

                if (calculatedProgress != lastReportedProgress)
                {
                    // The assignment inside the interpolation records the value just printed.
                    Output.WriteLine($"{lastReportedProgress = calculatedProgress}%");
                }
            }
        }
    }

    /// <summary>
    /// Parses export arguments. The first two arguments are the timeline schema and the output
    /// path, and options follow. Option errors stop parsing at once. The checks after the loop do
    /// not return, so the last failing check's message is the one kept.
    /// </summary>
    public class ExportCommandArguments
    {
        public ExportCommandArguments(string[] args)
        {
            // With only one argument, neither value is taken, so both are reported as missing.
            if (args.Length > 1)
            {
                TimelineSchema = args[0];
                FilePath = args[1];
            }

            foreach (var arg in args.Skip(2))
            {
                if (arg.StartsWith("/fd:"))
                {
                    if (!DateTime.TryParseExact(
                            GetArgumentValue(arg),
                            ExportCommand.InputDateFormat,
                            DateTimeFormatInfo.CurrentInfo,
                            DateTimeStyles.AssumeLocal,
                            out var d))
                    {
                        Error = "Invalid 'from date' parameter";
                        return;
                    }

                    // The parsed local date is stored through Date's int conversion, which is the
                    // form the export request takes.
                    From = (int)new Date(d);
                }
                else if (arg.StartsWith("/td:"))
                {
                    if (!DateTime.TryParseExact(
                            GetArgumentValue(arg),
                            ExportCommand.InputDateFormat,
                            DateTimeFormatInfo.CurrentInfo,
                            DateTimeStyles.AssumeLocal,
                            out var d))
                    {
                        Error = "Invalid 'to date' parameter";
                        return;
                    }

                    To = (int)new Date(d);
                }
                else if (arg.StartsWith("/q:"))
                {
                    QueryText = GetArgumentValue(arg);
                }
                else if (arg == "/excel")
                {
                    ExportType = ExportType.ExcelFile;
                }
                else if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }

            if (TimelineSchema == null)
            {
                // If both the schema and the path are missing, the path check below overwrites
                // this message.
                Error = "Timeline schema not set";
            }

            if (FilePath == null)
            {
                Error = "File path not set";
            }

            // A date range must be closed. Giving only /fd or only /td is an error, while giving
            // neither exports without a date limit.
            if (From.HasValue || To.HasValue)
            {
                if (!From.HasValue || !To.HasValue)
                {
                    Error = "When limiting export date, both 'from' and 'to' parameters have to be specified.";
                }
            }
        }

        public string Error { get; }

        public string TimelineSchema { get; }

        public string FilePath { get; }

        public int? From { get; }

        public int? To { get; }

        public ExportType ExportType { get; }

        public string QueryText { get; }

        /// <summary>
        /// Same parsing as the backup arguments: the trimmed text after the first colon, or null
        /// when that text is empty. An empty "/q:" therefore leaves QueryText null.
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
