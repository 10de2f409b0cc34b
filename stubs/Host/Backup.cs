// Stand-in for the host's backup and screenshot storage services, not rebuilt: a backup is a real zip of the
// database files; screenshots live in a real folder.
using System.IO.Compression;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage.Events;
using Finkit.ManicTime.Shared.StartupServices;

namespace Finkit.ManicTime.Tracker.Backup
{
    public enum BackupFeature
    {
        CoreDatabase,
        ReportsDatabase
    }

    public class BackupService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public BackupService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public async Task BackupAsync(
            string backupDirectory,
            string name,
            BackupFeature[] features,
            DateTime? date,
            bool overwrite,
            int? backupsToKeep,
            string databasePassword,
            Func<int, int, Task> reportProgress,
            Action<string> output,
            CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var databases = new List<string> { snapshot.DatabasePath() };
            if (features.Contains(BackupFeature.ReportsDatabase) && File.Exists(snapshot.ReportsDatabasePath()))
            {
                databases.Add(snapshot.ReportsDatabasePath());
            }

            foreach (var database in databases)
            {
                // the database must open with its password, or the backup could not be restored
                SqliteDatabase.Open(database, databasePassword).Dispose();
            }

            var fileName = date == null ? name : $"{name} {date:yyyy-MM-dd HH-mm-ss}";
            if (!Path.HasExtension(fileName))
            {
                fileName += ".zip";
            }

            Directory.CreateDirectory(backupDirectory);
            var backupPath = Path.Combine(backupDirectory, fileName);
            if (File.Exists(backupPath) && !overwrite)
            {
                throw new IOException($"Backup file '{backupPath}' already exists.");
            }

            var temporaryPath = backupPath + ".tmp";
            using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                for (var i = 0; i < databases.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output($"Backing up {Path.GetFileName(databases[i])}...");
                    archive.CreateEntryFromFile(databases[i], Path.GetFileName(databases[i]));
                    await reportProgress(i + 1, databases.Count).ConfigureAwait(false);
                }
            }

            File.Move(temporaryPath, backupPath, overwrite: true);
            output($"Backup created: {backupPath}");

            if (backupsToKeep > 0 && date != null)
            {
                foreach (var old in new DirectoryInfo(backupDirectory).GetFiles(name + " *" + Path.GetExtension(fileName))
                             .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                             .Skip(backupsToKeep.Value))
                {
                    output($"Deleting old backup {old.Name}");
                    old.Delete();
                }
            }
        }
    }
}

namespace ManicTime.Client.ScheduledBackup
{
    public static class DirectoryVariablesResolver
    {
        public static string ResolveDirectoryVariables(string directory) => Environment.ExpandEnvironmentVariables(directory);
    }
}

namespace Finkit.ManicTime.Shared.Screenshots
{
    public class ScreenshotStorageConfigurationService : IStartupService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotStorageConfigurationService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public string ScreenshotsDirectory { get; private set; }

        public string GetScreenshotsDirectory()
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            return ScreenshotsDirectory ??= snapshot.Get<string>("screenshots.dir") ?? Path.Combine(snapshot.DataDir(), "Screenshots");
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            GetScreenshotsDirectory();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Events
{
    public enum ScreenshotDeleteReason
    {
        User,
        Expired
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    public class ScreenshotDevice
    {
        public ScreenshotDevice(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ScreenshotStorageService
    {
        private readonly ScreenshotStorageConfigurationService _configuration;

        public ScreenshotStorageService(ScreenshotStorageConfigurationService configuration)
        {
            _configuration = configuration;
        }

        public Task Initialize(bool ignoreDbError)
        {
            Directory.CreateDirectory(_configuration.GetScreenshotsDirectory());
            return Task.CompletedTask;
        }
    }

    public class ScreenshotDeviceService
    {
        private readonly ScreenshotStorageConfigurationService _configuration;

        public ScreenshotDeviceService(ScreenshotStorageConfigurationService configuration)
        {
            _configuration = configuration;
        }

        public ScreenshotDevice BuildDevice() => new ScreenshotDevice(_configuration.GetScreenshotsDirectory());

        public Task DeleteDeviceAsync(ScreenshotDevice device, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
        {
            if (Directory.Exists(device.Path))
            {
                Directory.Delete(device.Path, recursive: true);
            }

            Directory.CreateDirectory(device.Path);
            return Task.CompletedTask;
        }
    }
}
