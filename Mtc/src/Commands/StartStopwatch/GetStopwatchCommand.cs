/*
 * Asks the running tracker over a message client for the current stopwatch and prints its tag
 * combination, notes, duration, mode and whether it is paused or running. Execute blocks on
 * ExecuteAsync using the execution context's cancellation token. ExecuteAsync connects with a one
 * second timeout, sends a single get request through GetStopwatchStatusAsync, prints the reply,
 * and disconnects in finally if the client is still connected. Failures are logged and printed
 * along with the logs directory, then end in an error result. Cancellation of the command's own
 * token propagates as an exception.
 */
using Autofac;
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Messaging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.StartStopwatch
{
    [Command(Info, Help, ShowInMenu = true, CanCancel = true)]
    public class GetStopwatchCommand : ICommand
    {
        private readonly MessageClient _messageClient;
        private readonly CommandExecutionContext _executionContext;
        private readonly GlobalAppSettings _globalAppSettings;

        public const string Info = "Get started stopwatch status";
        public const string Help = "Usage: " + "mtc getstopwatch\n";
        public bool CanCancel => true;

        public GetStopwatchCommand(MessageClient messageClient, CommandExecutionContext executionContext,
            GlobalAppSettings globalAppSettings)
        {
            _messageClient = messageClient;
            _executionContext = executionContext;
            _globalAppSettings = globalAppSettings;
        }


        public CommandResult Execute(string[] args)
        {
            try
            {
                // Blocking on Result wraps any failure of the task in an AggregateException, which
                // the handler below unwraps for cancellation.
                return ExecuteAsync(args, _executionContext.CancellationToken).Result;
            }
            catch (AggregateException e)
            {
                // Flatten merges nested aggregates, so InnerException is the first underlying
                // exception. A cancellation is rethrown bare so callers can catch
                // OperationCanceledException directly, while anything else keeps its
                // AggregateException wrapper.
                var innerException = e.Flatten().InnerException;
                if (innerException is OperationCanceledException)
                {
                    throw innerException;
                }

                throw;
            }
        }

        public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
        {
            // Taken before the try so the catch blocks can print the logs directory without
            // reading the settings again after a failure.
            var logDirSnapshot = _globalAppSettings.GetSnapshot();
            try
            {
                try
                {
                    // The connection gets one second. A TimeoutException here is reported as the
                    // tracker not running, and the early return below still passes through the
                    // finally block.
                    await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Output.WriteLine(
                        "Unable to establish connection with ManicTime Tracker. Command requires ManicTime Tracker to be running.");
                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
                }

                var stopwatch = await GetStopwatchStatusAsync(cancellationToken).ConfigureAwait(false);
                // A null stopwatch in the reply means none is active, which is reported as success
                // rather than an error.
                if (stopwatch == null)
                {
                    Output.WriteLine("No stopwatch is running");
                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
                }

                Output.WriteLine("tagCombination: " + stopwatch.TagCombination);
                Output.WriteLine("notes: " + stopwatch.Notes);
                Output.WriteLine($"duration: {stopwatch.Duration}");
                Output.WriteLine("mode: " + stopwatch.Mode);
                Output.WriteLine("status: " + (stopwatch.IsPaused ? "paused" : "running"));

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (MessageHandlerException e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error getting stopwatch: {e.ExceptionInfo.Message}\n"
                                 + $"See log for more details:\n{logDirSnapshot.LogsDir()}");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error getting stopwatch: {e.Message}\n"
                                 + $"See log for more details:\n{logDirSnapshot.LogsDir()}");
            }
            finally
            {
                if (_messageClient.IsConnected)
                {
                    // CancellationToken.None lets the disconnect run even after the command's
                    // token has been cancelled.
                    await _messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }

            // Reached only after one of the two logging handlers above has printed the error.
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        private async Task<MtcStopwatchStatus> GetStopwatchStatusAsync(CancellationToken cancellationToken)
        {
            var result = await _messageClient.GetAsync(new MtcGetStopwatchRequest(), cancellationToken)
                .ConfigureAwait(false);
            return result.Stopwatch;
        }
    }
}
