// Stand-in for the running tracker program (not rebuilt), reached in-process through MessageServer:
// it holds the tags it was sent and the stopwatch, and exports the tags timeline to CSV.
using System.Text;
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Export.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DataExport;

namespace Finkit.ManicTime.Tracker.Main
{
    public record TagActivity(string TagCombination, string Notes, DateTimeOffset StartTime, DateTimeOffset EndTime);

    public class TrackerStandIn : IMessageHost, IDisposable
    {
        public const string TagsSchema = "ManicTime/Tags";

        private readonly object _syncRoot = new object();
        private readonly List<TagActivity> _tags = new List<TagActivity>();
        private (string TagCombination, string Notes, DateTimeOffset Start, string Mode, TimeSpan? TimerDuration)? _stopwatch;
        private (string TagCombination, string Notes)? _lastUsed;

        public IReadOnlyList<TagActivity> Tags
        {
            get
            {
                lock (_syncRoot)
                {
                    return _tags.ToArray();
                }
            }
        }

        public TrackerStandIn Start()
        {
            MessageServer.Register(this);
            return this;
        }

        public void Dispose() => MessageServer.Unregister(this);

        public object Handle(object message)
        {
            lock (_syncRoot)
            {
                switch (message)
                {
                    case MtcAddTagRequest add:
                        if (string.IsNullOrWhiteSpace(add.TagCombination))
                        {
                            throw new ArgumentException("Tag combination must be set.");
                        }

                        if (add.EndTime <= add.StartTime)
                        {
                            throw new ArgumentException("End time must be after start time.");
                        }

                        _tags.Add(new TagActivity(add.TagCombination, add.Notes, add.StartTime, add.EndTime));
                        _lastUsed = (add.TagCombination, add.Notes);
                        return null;
                    case MtcStartStopwatchRequest start:
                        return StartStopwatch(start);
                    case MtcStopStopwatchRequest:
                        var stopwatch = _stopwatch ?? throw new InvalidOperationException("No stopwatch is running.");
                        _tags.Add(new TagActivity(stopwatch.TagCombination, stopwatch.Notes, stopwatch.Start, DateTimeOffset.Now));
                        _stopwatch = null;
                        return null;
                    case MtcGetStopwatchRequest:
                        return new MtcGetStopwatchResponse(_stopwatch is { } s
                            ? new MtcStopwatchStatus(s.TagCombination, s.Notes, DateTimeOffset.Now - s.Start, s.Mode, IsPaused: false)
                            : null);
                    default:
                        throw new NotSupportedException($"Message {message?.GetType().Name} is not supported.");
                }
            }
        }

        private object StartStopwatch(MtcStartStopwatchRequest start)
        {
            if (_stopwatch != null)
            {
                throw new InvalidOperationException("A stopwatch is already running.");
            }

            var (tagCombination, notes) = start.StartWithLastUsed
                ? _lastUsed ?? throw new InvalidOperationException("There is no last used tag.")
                : (start.TagCombination, start.Notes);
            if (string.IsNullOrWhiteSpace(tagCombination))
            {
                throw new ArgumentException("Tag combination must be set.");
            }

            if (start.TimerDuration != null && start.ControllerName == "Stopwatch")
            {
                throw new ArgumentException("Timer duration is only supported when starting timer or pomodoro.");
            }

            _stopwatch = (tagCombination, notes, DateTimeOffset.Now, start.ControllerName, start.TimerDuration);
            _lastUsed = (tagCombination, notes);
            return null;
        }

        public IEnumerable<object> Enumerate(object request)
        {
            if (request is not ExportActivityRequest export)
            {
                throw new NotSupportedException($"Request {request?.GetType().Name} is not supported.");
            }

            if (export.Type != ExportType.CsvFile)
            {
                throw new NotSupportedException("Only CSV export is supported.");
            }

            if (export.TimelineSchema != TagsSchema)
            {
                throw new ArgumentException($"Timeline '{export.TimelineSchema}' not found.");
            }

            var from = export.FromDate.HasValue ? ((Date)export.FromDate.Value).ToDateTime() : DateTime.MinValue;
            var to = export.ToDate.HasValue ? ((Date)export.ToDate.Value).ToDateTime().AddDays(1) : DateTime.MaxValue;
            var rows = Tags
                .Where(t => t.StartTime.LocalDateTime >= from && t.StartTime.LocalDateTime < to)
                .Where(t => string.IsNullOrEmpty(export.QueryText)
                            || (t.TagCombination + " " + t.Notes).Contains(export.QueryText, StringComparison.OrdinalIgnoreCase));
            var ordered = (export.OrderAscending ? rows.OrderBy(t => t.StartTime) : rows.OrderByDescending(t => t.StartTime)).ToArray();

            using var writer = new StreamWriter(export.FileName, false, Encoding.UTF8);
            writer.WriteLine("Name,Start,End,Duration,Notes");
            for (var i = 0; i < ordered.Length; i++)
            {
                var t = ordered[i];
                var duration = t.EndTime - t.StartTime;
                writer.WriteLine(string.Join(",", Csv(t.TagCombination), t.StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    t.EndTime.ToString("yyyy-MM-dd HH:mm:ss"), $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}", Csv(t.Notes)));
                yield return new ExportActivityProgressResponse(i + 1, ordered.Length);
            }
        }

        private static string Csv(string value)
            => value != null && value.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
