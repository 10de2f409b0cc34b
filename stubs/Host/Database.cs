// Stand-in for the host's database services (encryption, initialization, database settings, id reset), not rebuilt:
// they work on the real SQLite files that the settings name, encrypted with SQLite3 Multiple Ciphers.
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using Microsoft.Data.Sqlite;

namespace Finkit.ManicTime.Shared.DatabaseEncryption
{
    public static class SqliteDatabase
    {
        static SqliteDatabase()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public static SqliteConnection Open(string path, string password, SqliteOpenMode mode = SqliteOpenMode.ReadWrite)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Password = password ?? string.Empty,
                Mode = mode,
                Pooling = false
            }.ToString());
            try
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT count(*) FROM sqlite_master";
                command.ExecuteScalar();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public static void Rekey(SqliteConnection connection, string password)
        {
            using var quote = connection.CreateCommand();
            quote.CommandText = "SELECT quote($password)";
            quote.Parameters.AddWithValue("$password", password ?? string.Empty);
            using var rekey = connection.CreateCommand();
            rekey.CommandText = "PRAGMA rekey = " + (string)quote.ExecuteScalar();
            rekey.ExecuteNonQuery();
        }
    }

    public interface IDatabaseEncryptionService
    {
        Task EncryptAsync(string newPassword, string oldPassword, bool mainDatabase, bool reportsDatabase, CancellationToken cancellationToken);
    }

    public class DatabaseEncryptionService : IDatabaseEncryptionService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public DatabaseEncryptionService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task EncryptAsync(string newPassword, string oldPassword, bool mainDatabase, bool reportsDatabase, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var paths = new List<string>();
            if (mainDatabase)
            {
                paths.Add(snapshot.DatabasePath());
            }

            if (reportsDatabase)
            {
                paths.Add(snapshot.ReportsDatabasePath());
            }

            // open every database with the old password first, so that a wrong one changes none
            var connections = new List<SqliteConnection>();
            try
            {
                foreach (var path in paths.Where(File.Exists))
                {
                    connections.Add(SqliteDatabase.Open(path, oldPassword));
                }

                foreach (var connection in connections)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SqliteDatabase.Rekey(connection, newPassword);
                }
            }
            finally
            {
                connections.ForEach(c => c.Dispose());
            }

            return Task.CompletedTask;
        }
    }
}

namespace Finkit.ManicTime.Shared.DatabaseInitialization
{
    using Finkit.ManicTime.Shared.DatabaseEncryption;

    public class DatabaseInitializationStartupService : IStartupService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public DatabaseInitializationStartupService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                var snapshot = _globalAppSettings.GetSnapshot();
                var path = snapshot.DatabasePath();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using var connection = SqliteDatabase.Open(path, snapshot.Getdbp(), SqliteOpenMode.ReadWriteCreate);
                using var command = connection.CreateCommand();
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS DatabaseIds (Id INTEGER PRIMARY KEY CHECK (Id = 1), DatabaseId TEXT NOT NULL, EnvironmentId TEXT NOT NULL);" +
                    "INSERT OR IGNORE INTO DatabaseIds (Id, DatabaseId, EnvironmentId) VALUES (1, $databaseId, $environmentId);";
                command.Parameters.AddWithValue("$databaseId", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("$environmentId", Guid.NewGuid().ToString());
                command.ExecuteNonQuery();
                return Task.FromResult(StartupServiceStartResult.Started);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return Task.FromResult(StartupServiceStartResult.Failed);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class DatabaseSettingsSourceStartupService : IStartupService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public DatabaseSettingsSourceStartupService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            using var connection = SqliteDatabase.Open(snapshot.DatabasePath(), snapshot.Getdbp());
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT DatabaseId, EnvironmentId FROM DatabaseIds";
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return Task.FromResult(StartupServiceStartResult.Failed);
            }

            _globalAppSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings()
                .Update("database.id", reader.GetString(0))
                .Update("database.environmentId", reader.GetString(1))));
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace ManicTime.Client.ResetDatabaseIds
{
    using Finkit.ManicTime.Shared.DatabaseEncryption;

    public class ResetDatabaseIdsService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public ResetDatabaseIdsService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task ResetAsync(CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            using var connection = SqliteDatabase.Open(snapshot.DatabasePath(), snapshot.Getdbp());
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE DatabaseIds SET DatabaseId = $databaseId, EnvironmentId = $environmentId";
            command.Parameters.AddWithValue("$databaseId", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("$environmentId", Guid.NewGuid().ToString());
            if (command.ExecuteNonQuery() == 0)
            {
                throw new InvalidOperationException("Database ids not found.");
            }

            return Task.CompletedTask;
        }
    }
}
