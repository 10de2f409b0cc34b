/*
 * Restores the databases from a backup file by first moving the current core and reports databases
 * to temporary paths, then writing the backup in their place. The backup is either copied directly
 * or unpacked from a zip archive, along with any screenshots it holds. Execute drives the
 * sequence: DatabasesMoved must succeed before anything is written, and if a later step throws,
 * the moved files are put back over whatever was partly restored. Errors are logged and printed,
 * and the command returns an error status instead of throwing.
 */
using System.IO.Compression;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Events;

namespace Mtc.Commands.Restore
{
	[Command(Info, Help,
		null, "Restoring database...", false, false, new Type[] { typeof(ScreenshotStorageConfigurationService) })]
	public class RestoreCommand : ICommand
	{
		// Top-level folder of screenshot entries in a zip backup; this prefix is stripped from
		// each entry to get its path under the device folder.
		private const    string                   ScreenshotRoot = "Screenshots";
		private readonly ScreenshotStorageService _screenshotStorageService;
		private readonly ScreenshotDeviceService  _screenshotDeviceService;
		private readonly GlobalAppSettings        _globalAppSettings;
		private readonly CommandExecutionContext  _executionContext;

		public const string Info = "Restores ManicTime database from backup";

		public const string Help = "Warning: ManicTime must not be running during restore\n\n" +
		                           "Usage: mtc restore <backup file path> [/d:<db directory>] [/t:<temp directory>] [/c:<shell command>]\n" +
		                           "                                      [/ca:<shell command args>] [/w:<process id list>]\n" +
		                           "\n" +
		                           "  <backup file path>       Backup file path\n" +
		                           "  /d:<db directory>        Data directory\n" +
		                           "                           If not set, default data directory will be used\n" +
		                           "  /t:<temp directory>      Directory for temporary files\n" +
		                           "                           If not set, data directory will be used\n" +
		                           "  /w:<process id list>     Comma-separated id list of processes to wait\n" +
		                           "  /c:<shell command>       Shell command to execute after restore\n" +
		                           "  /ca:<shell command args> Shell command arguments\n" +
		                           "\n" +
		                           "Example:  mtc restore c:\\backup\\ManicTime.zip";

		public RestoreCommand(ScreenshotStorageService screenshotStorageService,
			ScreenshotDeviceService screenshotDeviceService,
			GlobalAppSettings globalAppSettings,
			CommandExecutionContext executionContext)
		{
			_screenshotStorageService = screenshotStorageService;
			_screenshotDeviceService  = screenshotDeviceService;
			_globalAppSettings        = globalAppSettings;
			_executionContext         = executionContext;
		}

		public CommandResult Execute(string[] args)
		{
			var arguments = new RestoreCommandArguments(args);
			if (!string.IsNullOrEmpty(arguments.Error))
			{
				Output.WriteLine(arguments.Error);
				return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
			}

			try
			{
				if (!File.Exists(arguments.BackupFilePath))
				{
					throw new FileNotFoundException("Backup file does not exist");
				}

				var databasePath                = _executionContext.DatabasePath;
				var reportsDatabasePath         = _executionContext.ReportsDatabasePath;
				var temporaryDatabasePath       = _executionContext.TemporaryDatabasePath;
				var temporaryReportsDatabasePath= _executionContext.TemporaryReportsDatabasePath;

				// Moves the live databases aside before anything is written; on false, any file
				// already moved has been put back, so returning here leaves the data directory
				// unchanged.
				if (!DatabasesMoved(databasePath, reportsDatabasePath, temporaryDatabasePath,
					    temporaryReportsDatabasePath))
					return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);

				try
				{
					Output.WriteLine($"Restoring data from '{arguments.BackupFilePath}' to '{databasePath}'");

					if (!File.Exists(arguments.BackupFilePath))
					{
						throw new ArgumentException("Backup file not found.");
					}

					// The extension picks the format: .sdf is refused, .zip is unpacked, and any
					// other file is copied as the core database only, so the reports database
					// stays absent after it was moved aside.
					switch (Path.GetExtension(arguments.BackupFilePath))
					{
						case ".sdf":
							throw new NotSupportedException("Restoring old database (.sdf) is not supported.");
						case ".zip":
							RestoreZip(arguments, databasePath, reportsDatabasePath);
							break;
						default:
							File.Copy(arguments.BackupFilePath, databasePath);
							break;
					}

					Output.WriteLine("Data restored successfully!");

					return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
				}
				catch (Exception)
				{
					// Rollback uses the overwrite flag so the moved originals replace files the
					// failed restore already wrote; the exception is then rethrown for the outer
					// handler to log.
					if (File.Exists(temporaryDatabasePath))
						File.Move(temporaryDatabasePath, databasePath, true);

					if (File.Exists(temporaryReportsDatabasePath))
						File.Move(temporaryReportsDatabasePath, reportsDatabasePath, true);

					Output.WriteLine("Current databases moved back to original location.");

					throw;
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				Output.WriteLine("Error restoring data: " +
				                 ex.Message +
				                 "\nSee log for more details:\n" + _globalAppSettings.GetSnapshot().LogsDir());
			}

			return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
		}

		// Tries up to three times, with a five-second pause after each IOException, for example a
		// locked file or an existing file at the temporary path. With i = 0, 1, 2 the attempts
		// left are 2, 1 and 0, so the third failure is rethrown. Returns false when no file exists
		// at databasePath.
		private static bool MoveDatabaseFile(string databasePath, string temporaryDatabasePath, string databaseType)
		{
			if (File.Exists(databasePath))
			{
				for (var i = 0; i < 3; i++)
				{
					Output.WriteLine("Moving current " + databaseType + " database to temporary location.");
					try
					{
						File.Move(databasePath, temporaryDatabasePath);
						return true;
					}
					catch (IOException ex)
					{
						var attemptsLeft = 3 - i - 1;
						if (attemptsLeft == 0)
							throw;
						ApplicationLog.WriteError(ex);
						Output.WriteLine(
							$"Unable to move {databaseType} database. Please make sure ManicTime is not running.\n" +
							$"Retrying in 5 seconds. {attemptsLeft} {(attemptsLeft == 1 ? "attempt" : "attempts")} left.");
						Thread.Sleep(5000);
					}
				}
			}

			return false;
		}

		// Database entries are matched by exact name, and screenshot entries by a case-insensitive
		// prefix built with the platform separator. The core entry is required and the reports
		// entry is optional. Screenshot storage is initialized before any database is extracted,
		// so a failure there aborts while the target paths are still empty. ExtractToFile runs
		// without overwrite and depends on the earlier move having cleared those paths.
		private void RestoreZip(RestoreCommandArguments arguments, string databasePath, string reportsDatabasePath)
		{
			using var backupFile = File.OpenRead(arguments.BackupFilePath);
			using var archive    = new ZipArchive(backupFile, ZipArchiveMode.Read);

			ZipArchiveEntry? coreDatabaseEntry    = null;
			ZipArchiveEntry? reportsDatabaseEntry = null;

			var screenshotsDirectoryEntries = new List<ZipArchiveEntry>();

			foreach (var archiveEntry in archive.Entries)
			{
				switch (archiveEntry.FullName)
				{
					case "ManicTimeCore.db":
						coreDatabaseEntry = archiveEntry;
						break;
					case "ManicTimeReports.db":
						reportsDatabaseEntry = archiveEntry;
						break;
					default:
						if (archiveEntry.FullName.StartsWith($"{ScreenshotRoot}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
						{
							screenshotsDirectoryEntries.Add(archiveEntry);
						}

						break;
				}
			}

			// Throwing here makes Execute move the original databases back.
			if (coreDatabaseEntry is null)
			{
				throw new ArgumentException("Invalid Backup data, core database not found.");
			}

			var hasScreenshotsDirectory = screenshotsDirectoryEntries.Any();

			if (hasScreenshotsDirectory)
			{
				try
				{
					_screenshotStorageService.Initialize(ignoreDbError: true).Wait();
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException("Unable to establish screenshots directory.", ex);
				}
			}

			Output.WriteLine("Restoring core database...");
			coreDatabaseEntry.ExtractToFile(databasePath);

			if (reportsDatabaseEntry is not null)
			{
				Output.WriteLine("Restoring reports database...");
				reportsDatabaseEntry.ExtractToFile(reportsDatabasePath);
			}

			if (hasScreenshotsDirectory)
			{
				RestoreZipScreenshots(arguments, screenshotsDirectoryEntries);
			}
		}

		// Deletes the current device's screenshots, then extracts each archived one under the
		// device folder. A failing entry is logged and skipped, and a failure of the whole step is
		// logged without rethrowing, so the database restore still reports success.
		private void RestoreZipScreenshots(RestoreCommandArguments arguments,
			List<ZipArchiveEntry> screenshotsDirectoryEntries)
		{
			try
			{
				Output.WriteLine("Restoring screenshots...");

				var device = _screenshotDeviceService.BuildDevice();
				_screenshotDeviceService.DeleteDeviceAsync(device, ScreenshotDeleteReason.User, CancellationToken.None)
					.Wait();

				var entriesCount = screenshotsDirectoryEntries.Count;
				// The trailing separator stops a sibling folder from passing the prefix check: a
				// path under 'dev2' does not start with a root ending in 'dev' plus a separator.
				var deviceRoot   = Path.TrimEndingDirectorySeparator(Path.GetFullPath(device.Path)) + Path.DirectorySeparatorChar;

				foreach (var (screenshotEntry, i) in screenshotsDirectoryEntries.Select((x, i) => (x, i)))
				{
					Output.WriteLine($"Restoring screenshots ({i}/{entriesCount})");

					try
					{
						var fileRelativePath = GetRelativeFileFullName(ScreenshotRoot, screenshotEntry.FullName);
						// GetFullPath resolves '..' segments, so an entry that would land outside
						// the device folder fails the check and is logged like any other entry
						// error.
						var newPath          = Path.GetFullPath(Path.Combine(device.Path, fileRelativePath));
						if (!newPath.StartsWith(deviceRoot, StringComparison.Ordinal))
						{
							throw new IOException("Screenshot entry is outside the screenshots directory: " + screenshotEntry.FullName);
						}

						IOHelper.PerformIOActionWithRetry(() =>
						{
							var fileInfo = new FileInfo(newPath);
							var directory = fileInfo.Directory;
							if (directory is null)
							{
								return;
							}

							if (!directory.Exists)
							{
								directory.Create();
							}

							screenshotEntry.ExtractToFile(newPath, true);
						});
					}
					catch (Exception ex)
					{
						ApplicationLog.WriteError(ex);
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		// Leading separators are trimmed because Path.Combine returns a rooted second argument as
		// is, which would drop the device path.
		internal static string GetRelativeFileFullName(string rootDir, string path)
		{
			return Paths.GetRelativePath(rootDir, path)
				.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		// Moves the core database and then the reports database, returning true only when each
		// existing file was moved. If a move returns false or throws, hasError makes the finally
		// block move back any file already moved. A reports failure therefore puts the core
		// database back before the result reaches Execute.
		private static bool DatabasesMoved(string databasePath, string reportsDatabasePath,
			string temporaryDatabasePath, string temporaryReportsDatabasePath)
		{
			string? coreDatabaseBackupPath    = null;
			string? reportDatabaseBackupPath  = null;
			var     hasError               = false;

			try
			{
				if (File.Exists(databasePath))
				{
					if (!MoveDatabaseFile(databasePath, temporaryDatabasePath, "core"))
					{
						Output.WriteLine("Error restoring core database.");
						hasError = true;
						return false;
					}

					coreDatabaseBackupPath = temporaryDatabasePath;
				}

				if (File.Exists(reportsDatabasePath))
				{
					if (!MoveDatabaseFile(reportsDatabasePath, temporaryReportsDatabasePath, "reports"))
					{
						Output.WriteLine("Error restoring reports database.");
						hasError = true;
						return false;
					}

					reportDatabaseBackupPath = temporaryReportsDatabasePath;
				}
			}
			catch
			{
				hasError = true;
				throw;
			}
			finally
			{
				if (hasError)
				{
					if (coreDatabaseBackupPath is not null)
						File.Move(temporaryDatabasePath, databasePath);

					if (reportDatabaseBackupPath is not null)
						File.Move(reportDatabaseBackupPath, reportsDatabasePath);
				}
			}

			return true;
		}
	}
}
