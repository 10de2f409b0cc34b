/*
 * Parses the startstopwatch switches, then asks the tracker over a message client to start a
 * stopwatch, timer or pomodoro, with an optional tag combination, notes and duration.
 * StartStopwatchCommandArguments validates everything up front; if it sets Error, the command
 * prints that error and returns without connecting. Otherwise ExecuteAsync connects with a one
 * second timeout and builds the start request in StartStopwatchAsync, where GetControllerName maps
 * the mode to a name. It then sends the request and disconnects in finally if still connected.
 * Execute blocks on ExecuteAsync and unwraps cancellation, and all other failures are logged and
 * printed with the logs directory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.StartStopwatch
{
    [Command(Info, Help, ShowInMenu = true, OutputIfStarted = "Starting stopwatch...", CanCancel = true)]
    public class StartStopwatchCommand : ICommand
    {
        private readonly MessageClient _messageClient;
        private readonly CommandExecutionContext _executionContext;
        private readonly GlobalAppSettings _globalAppSettings;

        public const string Info = "Starts stopwatch";
        /// <summary>
        /// The third example has a tag value that itself contains a colon. GetArgumentValue splits
        /// only at the first colon, so that value survives intact.
        /// </summary>
        public const string Help = "Usage: " +
                             "mtc startstopwatch [/t:<tagcombination>] [/tl] [/n:<notes>] [/m:<mode>] [/d:<timer duration>]\n" +
                             "You can stop started stopwatch with 'mtc stopstopwatch' command.\n" +
                             "\n" +
                             "  /t:<tag combination>     Tag combination\n" +
                             "  /n:<notes>               Notes\n" +
                             "  /tl                      Applies last used tag combination and notes.\n" +
                             "  /m:<mode>                One of the following: stopwatch/timer/pomodoro. If not set, it defaults to stopwatch.\n" +
                             "  /d:<timer duration>      Timer duration in seconds. Only supported when starting timer or pomodoro.\n" +
                             "\n" +
                             "Example: mtc startstopwatch /t:Client,Project,Task\n" +
                             "Example: mtc startstopwatch /tl\n" +
                             "Example: mtc startstopwatch /t:Client,Project,BillableTaskWithNotes,:billable /n:Notes /m:Timer /d:180";

        public bool CanCancel => true;

        public StartStopwatchCommand(MessageClient messageClient, CommandExecutionContext executionContext, GlobalAppSettings globalAppSettings)
        {
            _messageClient = messageClient;
            _executionContext = executionContext;
            _globalAppSettings = globalAppSettings;
        }


        public CommandResult Execute(string[] args)
        {
            try
            {
                // Blocking on Result wraps failures in an AggregateException, which is unwrapped
                // below only for cancellation.
                return ExecuteAsync(args, _executionContext.CancellationToken).Result;
            } catch (AggregateException e)
            {
                // After flattening, a cancellation is rethrown unwrapped; any other failure keeps
                // its AggregateException wrapper.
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
            var logDirSnapshot = _globalAppSettings.GetSnapshot();
            // Parsing happens before any connection, so a bad switch fails fast without needing
            // the tracker.
            var commandArguments = new StartStopwatchCommandArguments(args);
            
            if (!string.IsNullOrEmpty(commandArguments.Error))
            {
                Output.WriteLine(commandArguments.Error);
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
            }

            try
            {
                try
                {
                    // A TimeoutException within the one second limit is reported as the tracker
                    // not running; the return still passes through finally.
                    await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Output.WriteLine("Unable to establish connection with ManicTime Tracker. Add tag command requires ManicTime Tracker to be running.");
                    return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
                }

                // Parsed values are forwarded as given. Switches that were not supplied stay null,
                // false or the enum's default value.
                await StartStopwatchAsync(commandArguments.TagCombination, commandArguments.StartWithLastUsedTag, commandArguments.Notes,
                    commandArguments.TimerDuration, commandArguments.Mode, cancellationToken).ConfigureAwait(false);

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (MessageHandlerException e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error starting stopwatch: {e.ExceptionInfo.Message}\n"
                    + $"See log for more details:\n{logDirSnapshot.LogsDir()}");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine($"Error starting stopwatch: {e.Message}\n"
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

            // Reached only after one of the logging handlers above has printed the error.
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        private async Task StartStopwatchAsync(string tagCombination, bool startWithLastUsed, string notes, TimeSpan? timerDuration,
            StartStopwatchMode mode, CancellationToken cancellationToken)
        {
            // GetControllerName runs while the request is built, inside ExecuteAsync's try, so an
            // unmapped mode ends in the general Exception handler as a printed error.
            var startStopwatchRequest = new MtcStartStopwatchRequest(tagCombination, startWithLastUsed, notes,
                timerDuration, GetControllerName(mode));

            await _messageClient.SendAsync(startStopwatchRequest, true, cancellationToken).ConfigureAwait(false);
        }

        private string GetControllerName(StartStopwatchMode mode)
        {
            switch (mode)
            {
                case StartStopwatchMode.Stopwatch:
                    return "Stopwatch";
                case StartStopwatchMode.Timer:
                    return "Timer";
                case StartStopwatchMode.Pomodoro:
                    return "Pomodoro";
                default:
                    // Any value outside the three listed cases throws ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
    }

    /// <summary>
    /// Parses the switches into properties in one pass. Error is set at the first invalid switch
    /// and parsing stops there, keeping properties already set and ignoring later arguments. A
    /// switch given twice keeps its last value.
    /// </summary>
    internal class StartStopwatchCommandArguments
    {
        public string Error { get; }

        public StartStopwatchMode Mode { get; }
        public string TagCombination { get; }
        public string Notes { get; }
        public TimeSpan? TimerDuration { get; }
        public bool StartWithLastUsedTag { get; }

        public StartStopwatchCommandArguments(string[] args)
        {
            // Each branch tests an exact prefix. '/tl' has no colon, so it can never match the
            // '/t:' branch.
            foreach (var arg in args)
            {
                if (arg == "/tl")
                {
                    StartWithLastUsedTag = true;
                }
                else if (arg.StartsWith("/t:"))
                {
                    var tagCombination = GetArgumentValue(arg);
                    // GetArgumentValue returns null for '/t:' or '/t:   ', so an empty value
                    // becomes an error rather than clearing the tag.
                    if (string.IsNullOrEmpty(tagCombination))
                    {
                        Error = "Invalid 'tag command' parameter";
                        return;
                    }
                    else
                    {
                        TagCombination = tagCombination;
                    }
                }
                else if (arg.StartsWith("/n:"))
                {
                    var notes = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(notes))
                    {
                        Error = "Invalid 'notes' parameter";
                        return;
                    }
                    else
                    {
                        Notes = notes;
                    }
                }
                else if (arg.StartsWith("/m:"))
                {
                    // Parsing is case-insensitive, so '/m:timer' and '/m:Timer' both succeed. A
                    // missing value gives null, which TryParse rejects.
                    var isArgValueValid = Enum.TryParse(GetArgumentValue(arg), true, out StartStopwatchMode mode);
                    if (!isArgValueValid)
                    {
                        Error = "Invalid 'mode' parameter";
                        return;
                    }

                    Mode = mode;
                }
                else if (arg.StartsWith("/d:"))
                {
                    // Only whole positive seconds pass: '/d:180' becomes three minutes, while
                    // '/d:0', '/d:-5' or '/d:1.5' set Error.
                    var isArgValueValid = int.TryParse(GetArgumentValue(arg), out var timerDurationInSeconds) && timerDurationInSeconds > 0;
                    if (!isArgValueValid)
                    {
                        Error = "Invalid 'duration' parameter";
                        return;
                    }

                    TimerDuration = TimeSpan.FromSeconds(timerDurationInSeconds);

                }
                else if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }
        }

        private static string GetArgumentValue(string arg)
        {
            // Splits at the first colon only, so for '/t:Client,:billable' the value is
            // 'Client,:billable'. Surrounding whitespace is trimmed, and a value that is empty
            // after trimming, or an argument with no colon, yields null.
            var separatorIndex = arg.IndexOf(':');
            if (separatorIndex != -1)
            {
                var rest = arg.Substring(separatorIndex + 1);
                if (rest.Trim() != "")
                {
                    return rest.Trim();
                }
            }

            return null;
        }
    }
}
