// Stand-in for the host's message bus between mtc and the running tracker (MessageClient and the request types).
// The client reaches a tracker that runs in this process (see Tracker.cs); with none running, the connect times out.
using Finkit.ManicTime.Shared.DataExport;

namespace Finkit.ManicTime.Common.Messaging
{
    public interface IMessageRequest<TResponse>
    {
    }

    public interface IMessageHost
    {
        object Handle(object message);

        IEnumerable<object> Enumerate(object request);
    }

    public static class MessageServer
    {
        private static IMessageHost _current;

        public static IMessageHost Current => Volatile.Read(ref _current);

        public static void Register(IMessageHost host) => Volatile.Write(ref _current, host);

        public static void Unregister(IMessageHost host) => Interlocked.CompareExchange(ref _current, null, host);
    }

    public class ExceptionInfo
    {
        public ExceptionInfo(string message, string typeName)
        {
            Message = message;
            TypeName = typeName;
        }

        public string Message { get; }

        public string TypeName { get; }
    }

    public class MessageHandlerException : Exception
    {
        public MessageHandlerException(ExceptionInfo exceptionInfo)
            : base(exceptionInfo.Message)
        {
            ExceptionInfo = exceptionInfo;
        }

        public ExceptionInfo ExceptionInfo { get; }
    }

    public class MessageClient
    {
        private IMessageHost _host;

        public bool IsConnected => _host != null;

        public async Task ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var deadline = DateTime.UtcNow + timeout;
            while ((_host = MessageServer.Current) == null)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Unable to connect to the tracker.");
                }

                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task SendAsync(object message, bool waitForResponse, CancellationToken cancellationToken)
        {
            Call(() => GetHost().Handle(message), cancellationToken);
            return Task.CompletedTask;
        }

        public Task<TResponse> GetAsync<TResponse>(IMessageRequest<TResponse> request, CancellationToken cancellationToken)
        {
            return Task.FromResult((TResponse)Call(() => GetHost().Handle(request), cancellationToken));
        }

        public async Task EnumerateAsync<T>(object request, Func<T, CancellationToken, Task<bool>> onItem, CancellationToken cancellationToken)
        {
            using var items = Call(() => GetHost().Enumerate(request).GetEnumerator(), cancellationToken);
            while (Call(items.MoveNext, cancellationToken))
            {
                if (!await onItem((T)items.Current, cancellationToken).ConfigureAwait(false))
                {
                    return;
                }
            }
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            _host = null;
            return Task.CompletedTask;
        }

        private IMessageHost GetHost() => _host ?? throw new InvalidOperationException("Not connected.");

        private static TResult Call<TResult>(Func<TResult> call, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return call();
            }
            catch (Exception e) when (e is not InvalidOperationException { Message: "Not connected." })
            {
                throw new MessageHandlerException(new ExceptionInfo(e.Message, e.GetType().FullName));
            }
        }
    }
}

namespace Finkit.ManicTime.Common.ActiveTags.Messaging
{
    using Finkit.ManicTime.Common.Messaging;

    public record MtcAddTagRequest(string TagCombination, string Notes, DateTimeOffset StartTime, DateTimeOffset EndTime);

    public record MtcStartStopwatchRequest(string TagCombination, bool StartWithLastUsed, string Notes, TimeSpan? TimerDuration, string ControllerName);

    public record MtcStopStopwatchRequest;

    public record MtcGetStopwatchRequest : IMessageRequest<MtcGetStopwatchResponse>;

    public record MtcGetStopwatchResponse(MtcStopwatchStatus Stopwatch);

    public record MtcStopwatchStatus(string TagCombination, string Notes, TimeSpan Duration, string Mode, bool IsPaused);
}

namespace Finkit.ManicTime.Common.Export.Messaging
{
    public record ExportActivityRequest(string TimelineSchema, string FileName, ExportType Type, int? FromDate, int? ToDate, bool OrderAscending, string QueryText);

    public record ExportActivityProgressResponse(int CurrentProgress, int MaximumProgress);
}

namespace Finkit.ManicTime.Shared.DataExport
{
    public enum ExportType
    {
        CsvFile,
        ExcelFile
    }
}
