// Stand-in for the host's settings (GlobalAppSettings, its sources and the settings file updater), not rebuilt:
// a JSON settings file in a settings directory, default folders under it, and read-only sources laid over it.
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Common.UserSettings;
using Microsoft.Data.Sqlite;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class DynamicSettings
    {
        public DynamicSettings()
            : this(ImmutableDictionary.Create<string, object>(StringComparer.OrdinalIgnoreCase))
        {
        }

        private DynamicSettings(ImmutableDictionary<string, object> values)
        {
            Values = values;
        }

        public ImmutableDictionary<string, object> Values { get; }

        public DynamicSettings Update(string key, object value) => new DynamicSettings(Values.SetItem(key, value));
    }

    public class MemorySettingsSource
    {
        public MemorySettingsSource(DynamicSettings settings)
        {
            Settings = settings;
        }

        public DynamicSettings Settings { get; }
    }

    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();

        string TempDir();

        string LogsDir();

        string Getdbp();

        string DatabasePath();

        string ReportsDatabasePath();
    }

    public class GlobalAppSettings
    {
        public const string DatabasePasswordKey = "database.password";

        private readonly object _syncRoot = new object();
        private readonly DynamicSettings _defaults;
        private readonly List<MemorySettingsSource> _readOnlySources = new List<MemorySettingsSource>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();
        private IPE _ipe;

        public GlobalAppSettings(string settingsDirectory, DynamicSettings defaults, Func<string> keyProvider)
        {
            SettingsDirectory = settingsDirectory;
            KeyProvider = keyProvider;
            _defaults = defaults ?? new DynamicSettings();
        }

        public string SettingsDirectory { get; }

        public string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

        public Func<string> KeyProvider { get; }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_syncRoot)
            {
                var values = _defaults.Values.SetItems(ReadFile());
                foreach (var source in _readOnlySources)
                {
                    values = values.SetItems(source.Settings.Values);
                }

                return new Snapshot(this, values, _ipe);
            }
        }

        public Dictionary<string, object> ReadFile()
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFilePath)) ?? new();
            return values.ToDictionary(v => v.Key, v => (object)v.Value, StringComparer.OrdinalIgnoreCase);
        }

        public void AddReadOnlySource(MemorySettingsSource source)
        {
            lock (_syncRoot)
            {
                _readOnlySources.Add(source);
            }

            NotifySubscribers();
        }

        public void InitializeP(SettingsFileUpdater settingsFileUpdater)
        {
            _ipe = settingsFileUpdater.Ipe;
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onUpdated)
        {
            lock (_syncRoot)
            {
                _subscribers.Add(onUpdated);
            }

            return new Subscription(() =>
            {
                lock (_syncRoot)
                {
                    _subscribers.Remove(onUpdated);
                }
            });
        }

        public void NotifySubscribers()
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_syncRoot)
            {
                subscribers = _subscribers.ToArray();
            }

            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                }
            }
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(GlobalAppSettings settings, ImmutableDictionary<string, object> values, IPE ipe) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var value) || value == null)
                {
                    return default;
                }

                return value switch
                {
                    T typed => typed,
                    JsonElement element => element.Deserialize<T>(),
                    string text => JsonSerializer.Deserialize<T>(text),
                    _ => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))
                };
            }

            public string DataDir() => Get<string>("dataDir") ?? Path.Combine(settings.SettingsDirectory, "Data");

            public string TempDir() => Get<string>("tempDir") ?? DataDir();

            public string LogsDir() => Get<string>("logsDir") ?? Path.Combine(settings.SettingsDirectory, "Logs");

            public string Getdbp()
            {
                var encrypted = Get<string>(DatabasePasswordKey);
                return encrypted == null ? null : ipe?.DOrNull(encrypted);
            }

            public string DatabasePath() => DataSource("database.connectionString") ?? Path.Combine(DataDir(), "ManicTimeCore.db");

            public string ReportsDatabasePath() => DataSource("reporting.database.connectionString") ?? Path.Combine(DataDir(), "ManicTimeReports.db");

            private string DataSource(string key)
            {
                var connectionString = Get<string>(key);
                return connectionString == null ? null : new SqliteConnectionStringBuilder(connectionString).DataSource;
            }
        }
    }
}

namespace Finkit.ManicTime.Common.UserSettings
{
    using Finkit.ManicTime.Shared.AppSettings;

    public class ApplicationSettings
    {
        public ApplicationSettings(StartupArguments startupArguments, GlobalAppSettings globalAppSettings)
        {
            StartupArguments = startupArguments;
            GlobalAppSettings = globalAppSettings;
        }

        public StartupArguments StartupArguments { get; }

        public GlobalAppSettings GlobalAppSettings { get; }
    }

    public class SettingsFileUpdater
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public SettingsFileUpdater(GlobalAppSettings globalAppSettings, IPE ipe)
        {
            _globalAppSettings = globalAppSettings;
            Ipe = ipe;
        }

        public IPE Ipe { get; }

        public async Task<Updater> GetUpdaterAsync(CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Updater(this, _globalAppSettings.ReadFile());
        }

        public sealed class Updater : IDisposable
        {
            private readonly SettingsFileUpdater _owner;
            private readonly Dictionary<string, object> _values;
            private bool _disposed;

            internal Updater(SettingsFileUpdater owner, Dictionary<string, object> values)
            {
                _owner = owner;
                _values = values;
            }

            public void SetDatabasePassword(string password)
            {
                if (string.IsNullOrEmpty(password))
                {
                    _values.Remove(GlobalAppSettings.DatabasePasswordKey);
                }
                else
                {
                    _values[GlobalAppSettings.DatabasePasswordKey] = _owner.Ipe.E(password);
                }
            }

            public async Task CommitAsync(CancellationToken cancellationToken)
            {
                var settings = _owner._globalAppSettings;
                Directory.CreateDirectory(settings.SettingsDirectory);
                await File.WriteAllTextAsync(settings.SettingsFilePath, JsonSerializer.Serialize(_values), cancellationToken).ConfigureAwait(false);
                settings.NotifySubscribers();
            }

            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _owner._lock.Release();
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects secrets kept in settings: AES with a key derived from the host's key provider.</summary>
    public class IPE
    {
        private readonly Func<string> _keyProvider;

        public IPE(Func<string> keyProvider)
        {
            _keyProvider = keyProvider;
        }

        public string E(string plainText)
        {
            using var aes = CreateAes();
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public string DOrNull(string encrypted)
        {
            try
            {
                var data = Convert.FromBase64String(encrypted);
                using var aes = CreateAes();
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
            catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
            {
                return null;
            }
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_keyProvider()));
            return aes;
        }
    }
}
