/*
 * An immutable bundle handed to a command. It holds the database, reports and temporary paths, the
 * logs directory, whether the two databases exist, and the cancellation token. Every value is
 * fixed in the constructor.
 */
namespace Mtc.Commands
{
    public class CommandExecutionContext
    {
        public CommandExecutionContext(
            string databaseDirectory,
            string temporaryDirectory,
            string databasePath,
            string reportsDatabasePath,
            string temporaryDatabasePath,
            string temporaryReportsDatabasePath,
            string logsDirectory,
            bool databaseExists,
            bool reportsDatabaseExists,
            CancellationToken cancellationToken)
        {
            DatabaseDirectory = databaseDirectory;
            TemporaryDirectory = temporaryDirectory;
            DatabasePath = databasePath;
            ReportsDatabasePath = reportsDatabasePath;
            TemporaryDatabasePath = temporaryDatabasePath;
            TemporaryReportsDatabasePath = temporaryReportsDatabasePath;
            LogsDirectory = logsDirectory;
            DatabaseExists = databaseExists;
            ReportsDatabaseExists = reportsDatabaseExists;
            CancellationToken = cancellationToken;
        }

        public string DatabaseDirectory { get; }

        public string TemporaryDirectory { get; }

        public string DatabasePath { get; }

        public string ReportsDatabasePath { get; }

        public string TemporaryDatabasePath { get; }

        public string TemporaryReportsDatabasePath { get; }

        public string LogsDirectory { get; }

        /// <summary>
        /// Existence is recorded when the context is built and is not checked again later.
        /// </summary>
        public bool DatabaseExists { get; }

        public bool ReportsDatabaseExists { get; }

        /// <summary>
        /// The token a running command observes to stop early.
        /// </summary>
        public CancellationToken CancellationToken { get; }
    }
}
