/*
 * Runs the add-tag command: it parses the arguments, connects to the tracker through the message
 * client, sends one add-tag request and then disconnects. Execute is the synchronous entry point.
 * It blocks on ExecuteAsync with the execution context's cancellation token and unwraps a
 * cancellation so it surfaces as OperationCanceledException. Argument errors are reported before
 * any connection is tried. Every outcome except a matching cancellation returns a result that
 * waits for a button press before closing, with a success or error status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.AddTag
{
    [Command(Info, Help, null, "Tagging...", true, false, new Type[] { }, CanCancel = true)]
    public class AddTagCommand : ICommand
    {
        // Shared with the argument parser. The format has no offset, so parsed times carry no zone
        // and are taken as local: "2023-11-15T12:00:00" matches, but "2023-11-15 12:00" does not.
        public const string InputDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        public const string Info = "Creates a tag";

        public const string Help =
            "Usage: mtc addtag /st:<start time> /et:<end time> /t:<tagcombination> [/n:<notes>]\n\n" +
            "  /t:<tag combination>    Tag combination\n" +
            "  /st:<start time>         Start time (yyyy-MM-ddTHH:mm:ss)\n" +
            "  /et:<end time>           End time (yyyy-MM-ddTHH:mm:ss)\n" +
            "  /n:<notes>               Notes\n\n" +
            "Example: mtc addtag /st:2023-11-15T12:00:00 /et:2023-11-15T13:00:00 /t:Client,Project,Task\n" +
            "Example: mtc addtag /st:2023-11-15T13:57:31 /et:2023-11-15T14:16:13 /t:Client,Project,BillableTaskWithNotes,:billable /n:Notes";

        public bool CanCancel => true;
        
        private readonly MessageClient _messageClient;
        private readonly CommandExecutionContext _executionContext;
        private readonly GlobalAppSettings _globalAppSettings;

        // The dependencies are only stored here; no connection is opened until ExecuteAsync runs.
        public AddTagCommand(MessageClient messageClient, CommandExecutionContext executionContext, GlobalAppSettings globalAppSettings)
        {
            _messageClient = messageClient;
            _executionContext = executionContext;
            _globalAppSettings = globalAppSettings;
        }

        public CommandResult Execute(string[] args)
        {
            try
            {
                // Blocks the calling thread until the async work ends, so any fault arrives
                // wrapped in an AggregateException.
                return ExecuteAsync(args, _executionContext.CancellationToken).Result;
            }
            catch (AggregateException ex)
            {
                // Flatten merges nested aggregates, so the exception checked is a real inner
                // exception and not another wrapper.
                var innerException = ex.Flatten().InnerException;
                if (innerException is OperationCanceledException)
                {
                    // A cancellation is rethrown unwrapped so callers can catch
                    // OperationCanceledException directly; any other fault keeps the aggregate.
                    throw innerException;
                }
                throw;
            }
        }

        public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
        {
            // Read up front so the catch blocks can print the logs directory.
            var snapshot = _globalAppSettings.GetSnapshot();
            
            var commandArguments = new AddTagCommandArguments(args);
            // A parse error returns before connecting, so there is nothing to disconnect.
            if (!string.IsNullOrEmpty(commandArguments.Error))
            {
                Output.WriteLine(commandArguments.Error);
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
            }
            
            try
            {
                try
                {
                    // Waits at most one second. A TimeoutException means the tracker did not
                    // answer and is reported as an error, not thrown; the finally block still runs
                    // on that return.
                    await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Output.WriteLine("Unable to establish connection with ManicTime Tracker. Add tag command requires ManicTime Tracker to be running.");
                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
                }
                
                // The null-forgiving operators hold because the parser sets Error whenever either
                // time is missing. Each DateTime converts implicitly to DateTimeOffset with the
                // local offset, so 12:00 local in a UTC+1 zone becomes 12:00 +01:00.
                await AddTagAsync(commandArguments.TagCombination, commandArguments.Notes, 
                        commandArguments.StartTime!.Value, commandArguments.EndTime!.Value, cancellationToken)
                    .ConfigureAwait(false);
                
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (MessageHandlerException ex) // exception sent from server handler  
            {
                // The handler's failure comes back as this exception, and its ExceptionInfo
                // carries the message that is printed.
                ApplicationLog.WriteError(ex);
                Output.WriteLine($"Error adding tag: {ex.ExceptionInfo.Message}\n" +
                                 $"See log for more details:\n" + 
                                 $"{snapshot.LogsDir()}");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                Output.WriteLine($"Error adding tag: {ex.Message}\n" + 
                                 $"See log for more details:\n" + 
         $"{snapshot.LogsDir()}");
            }
            finally
            {
                // The guard is needed because connecting may have failed or timed out.
                // CancellationToken.None lets the disconnect finish even after the command was
                // cancelled.
                if (_messageClient.IsConnected)
                {
                    await _messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }

            // Reached only after one of the error catches; success and timeout return earlier.
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }
        
        // Packs the tags, notes and time range into one request and sends it over the client,
        // which the caller must already have connected.
        private async Task AddTagAsync(
            string tagCombination, string notes, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken cancellationToken)
        {
            var message = new MtcAddTagRequest(tagCombination, notes, fromTime, toTime);
            await _messageClient.SendAsync(message, true, cancellationToken).ConfigureAwait(false);
        }
    }
}
