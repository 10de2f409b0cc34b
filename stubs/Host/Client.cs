// Stand-in for the desktop client host (not rebuilt): timelines, activities and groups, the registries that the
// timeline plug-ins register with, the day view and fetch contracts, and the wizard types. Called members only.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Shared.Entities
{
    public abstract class Entity
    {
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
            {
                return default;
            }

            return value is JsonElement element ? element.Deserialize<T>() : (T)value;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineTypeSource
    {
        public string MasterPluginGuid { get; set; }
    }

    public class TimelineType
    {
        public TimelineType(string spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType(string pluginName, string sourceTypeName, string typeName, string displayNameKey, Func<Timeline> createTimeline)
            : this(pluginName, typeName, () => displayNameKey)
        {
            SourceTypeName = sourceTypeName;
            CreateTimeline = createTimeline;
        }

        public string Spec { get; }

        public string TypeName { get; }

        public string SourceTypeName { get; }

        public Func<string> GetDefaultDisplayName { get; }

        public Func<Timeline> CreateTimeline { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineTypeSource TimelineTypeSource { get; } = new TimelineTypeSource();

        public Func<Timeline, ITranslator, (string Key, string Name)[]> GetFolderSelectors { get; set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }
    }

    public class Timeline : Shared.Entities.Entity
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public Func<Timeline, string> GetDefaultDisplayName { get; }

        public string DisplayName { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        public long Timestamp { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");

        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DetailsDescription { get; set; }

        public string TooltipDescription { get; set; }

        public Group Group { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity whose timeline shows one group a row.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The client's translator; this stand-in has no translations and answers with the key.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }

        public Func<string> GetDisplayName { get; }

        public int Order { get; }

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views.DayView;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Plugins.Utils
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Client.Views.DayView;

    /// <summary>The client's registries of timeline types and sources, and the factories that read them.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory, ITimelineFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();

        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();

        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();

        public Dictionary<string, SourceType> SourceTypes { get; } = new();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterTimeline(TimelineType timelineType)
        {
            TimelineTypes[timelineType.TypeName] = timelineType;
            if (timelineType.CreateTimeline != null)
            {
                TimelineFactories[timelineType.TypeName] = timelineType.CreateTimeline;
            }
        }

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel) => AddTimelineViewModelFactories[timelineTypeName] = createViewModel;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var createActivity))
            {
                return (T)(object)createActivity();
            }

            return Activator.CreateInstance<T>();
        }

        /// <summary>Creates a timeline of the registered type whose name, or its last part, is the type name given.</summary>
        public Timeline Create(string sourceTypeName, string timelineTypeName)
        {
            var factory = TimelineFactories.FirstOrDefault(f => f.Key == timelineTypeName || f.Key.Split('/').Last() == timelineTypeName).Value
                          ?? throw new KeyNotFoundException($"No timeline type '{timelineTypeName}' is registered.");
            var timeline = factory();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public record SaveTimelineResult(long Timestamp);

    /// <summary>Saves timelines to the client's server; this stand-in keeps them in memory.</summary>
    public class TimelinesMessageClient
    {
        private long _timestamp;

        public ConcurrentDictionary<Timeline, long> SavedTimelines { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            var timestamp = Interlocked.Increment(ref _timestamp);
            SavedTimelines[timeline] = timestamp;
            return Task.FromResult(new SaveTimelineResult(timestamp));
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb)
            => System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => _execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The client's UI strings; this stand-in has none and answers with the key.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key, params object[] args] => args.Length == 0 ? key : key + " " + string.Join(" ", args);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        OkCancel,
        Cancel
    }

    public class ViewControl : UserControl
    {
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string title, string message, MessageButtons buttons)
            => MessageBox.Show(owner, message, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
            {
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public List<Timeline> AddedTimelines { get; } = new();

        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
        where TState : new()
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; } = new TState();

        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set
            {
                _showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
