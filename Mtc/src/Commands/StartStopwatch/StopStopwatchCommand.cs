/*
 * Asks the running tracker, over a message connection, to stop its stopwatch. Execute blocks on
 * ExecuteAsync and rethrows a cancellation wrapped in AggregateException as the bare
 * OperationCanceledException. ExecuteAsync connects, sends the stop request, and disconnects in
 * its finally block. Other errors are logged and printed, so only cancellation of the command's
 * own token escapes.
 */
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.StartStopwatch
{
	[Command(Info, Help, null, "Stopping stopwatch...", true, false, new Type[] { }, CanCancel = true)]
	public class StopStopwatchCommand : ICommand
	{
		public bool CanCancel                            => true;

		private readonly MessageClient _messageClient;
		private readonly CommandExecutionContext _executionContext;
		private readonly GlobalAppSettings _globalAppSettings;

		public const string Info = "Stops started stopwatch";
		
		public const string Help = "Usage: mtc stopstopwatch\n";

		public StopStopwatchCommand(MessageClient messageClient,
			CommandExecutionContext executionContext, GlobalAppSettings globalAppSettings)
		{
			_messageClient = messageClient;
			_executionContext = executionContext;
			_globalAppSettings = globalAppSettings;
		}

		public CommandResult Execute(string[] args)
		{
			try
			{
				return ExecuteAsync(args, _executionContext.CancellationToken).Result;
			}
			catch (AggregateException ex) when (ex.Flatten()
				                                    .InnerException
				is OperationCanceledException ocex)
			{
				throw ocex;
			}
		}

		public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
		{
			var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();
			// Starts as an error and becomes success only after the request has been sent.
			var result                 = CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
			try
			{
				try
				{
					try
					{
						// A connect that times out after one second is reported as the tracker
						// being unreachable, and nothing is sent.
						await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
					}
					catch (TimeoutException)
					{
						Output.WriteLine("Unable to establish connection with ManicTime Tracker. Add tag command requires ManicTime Tracker to be running.");
						return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
					}

					await StopStopwatchAsync(cancellationToken).ConfigureAwait(false);
					result = CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
				}
				catch (OperationCanceledException ocex) when (ocex.CancellationToken == cancellationToken)
				{
					throw;
				}
				catch (MessageHandlerException ex)
				{
					ApplicationLog.WriteError(ex);
					Output.WriteLine($"Error stopping stopwatch: {ex.ExceptionInfo.Message}\n" +
					                 $"See log for more details:\n{globalSettingsSnapshot.LogsDir()}");
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					Output.WriteLine($"Error stopping stopwatch: {ex.Message}\n" +
					                 $"See log for more details:\n{globalSettingsSnapshot.LogsDir()}");
				}
			}
			finally
			{
				if (_messageClient.IsConnected)
				{
					// CancellationToken.None cannot be cancelled, so the disconnect is not cut
					// short when the command's token was cancelled.
					await _messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
				}
			}

			return result;
		}

		private async Task StopStopwatchAsync(CancellationToken cancellationToken)
		{
			await _messageClient.SendAsync(new MtcStopStopwatchRequest(), true, cancellationToken).ConfigureAwait(false);
		}
	}
}
