/*
 * Runs mtc commands in-process for tests. Each Run builds an Autofac container from the client and
 * common registrations, derives the execution context from the arguments and the test's settings,
 * and starts the command's startup services. It then executes the command and stops those services
 * in reverse order. The host registers itself as the only entry in the static output list, so
 * every line a command writes lands in a list exposed as Text. Settings live under a temporary
 * Root that Dispose deletes, and CreateDatabase and ReadDatabase give tests one-row SQLite files
 * to seed and check.
 */
using System.Reflection;
using Autofac;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Tracker.Main;
using ManicTime.Client;
using Microsoft.Data.Sqlite;
using Mtc;
using Mtc.Commands;
using Mtc.Helpers;
using Mtc.Outputs;

namespace Tests.Mtc;

/// <summary>Resolves and runs an mtc command the way Program does, minus Windows' dispatcher, on a settings folder of the test's own.</summary>
public sealed class MtcHost : IDisposable, IOutput
{
    /// <summary>
    /// Lines captured through IOutput.WriteLine; Run clears them, so Text shows only the latest
    /// command.
    /// </summary>
    private readonly List<string> _lines = new();

    public MtcHost()
    {
        // Each host gets its own temporary root holding the settings, the data and the log file.
        Root = Directory.CreateTempSubdirectory("mtc-").FullName;
        Settings = new GlobalAppSettings(Path.Combine(Root, "Settings"), new DynamicSettings(), () => new Rd().G());
        // The data folder must exist before commands run; DataDir is read from a new settings
        // snapshot on every access.
        Directory.CreateDirectory(DataDir);
        // Output.Outs is static, so clearing it and adding this host routes Output.WriteLine into
        // _lines until Dispose removes the host.
        Output.Outs.Clear();
        Output.Outs.Add(this);
    }

    public string Root { get; }

    public GlobalAppSettings Settings { get; }

    public string DataDir => Settings.GetSnapshot().DataDir();

    public string Text => string.Join("\n", _lines);

    public string DatabasePath => Path.Combine(DataDir, "ManicTimeCore.db");

    /// <summary>Creates a database with one row that tells it apart.</summary>
    public static void CreateDatabase(string path, string content, string password = null)
    {
        // ReadWriteCreate creates the file if it is missing; a non-null password opens it
        // encrypted, which the setpassword tests rely on.
        using var connection = SqliteDatabase.Open(path, password, SqliteOpenMode.ReadWriteCreate);
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE Content (Value TEXT); INSERT INTO Content VALUES ($value)";
        command.Parameters.AddWithValue("$value", content);
        command.ExecuteNonQuery();
    }

    public static string ReadDatabase(string path, string password = null)
    {
        using var connection = SqliteDatabase.Open(path, password);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Content";
        // Returns the single Value written by CreateDatabase; reading without the right password
        // throws a SqliteException, which the setpassword test checks.
        return (string)command.ExecuteScalar();
    }

    public CommandResult Run(params string[] args)
    {
        // Clearing first keeps Text limited to this run's output.
        _lines.Clear();
        var startupArguments = new MtcStartupArguments(args);
        var configServices = new ContainerBuilder();
        // A fresh container is built on every run, with the test's settings instance and a
        // snapshot resolved once per container.
        configServices.RegisterInstance(new ApplicationSettings(new StartupArguments(args), Settings));
        configServices.RegisterInstance(Settings);
        configServices.Register(c => Settings.GetSnapshot()).SingleInstance();
        configServices.RegisterAssemblyModules(typeof(CommonModule).Assembly);
        // Log output goes to mtc.log under Root.
        configServices.RegisterClientCore(Settings, new FileLoggerWriter(Path.Combine(Root, "mtc.log")), args).RegisterWindowsClientCore();
        var container = configServices.Build();

        var commandTypes = CommandHelper.FindAssemblyCommandTypes(typeof(CommandFactory).Assembly);
        // No command name means help; an unknown name prints an error line and then also falls
        // back to help.
        var commandName = startupArguments.Command ?? "help";
        var commandType = commandTypes.GetCommandTypeWithName(commandName);
        if (commandType == null)
        {
            Output.WriteLine("Error executing command: " + commandName);
            commandType = commandTypes.GetCommandTypeWithName("help");
        }

        // Only the attribute declared on the type itself is read, since inherit is false.
        var attribute = commandType.GetCustomAttribute<CommandAttribute>(false)!;
        var common = new CommonCommandArguments(startupArguments.CommandArgs);
        var snapshot = Settings.GetSnapshot();
        // The common arguments' DatabaseDirectory and TemporaryDirectory override the settings'
        // folders, and the paths and existence flags below follow whichever folder is chosen.
        var databaseDirectory = common.DatabaseDirectory ?? snapshot.DataDir();
        var temporaryDirectory = common.TemporaryDirectory ?? snapshot.TempDir();
        var context = new CommandExecutionContext(
            databaseDirectory,
            temporaryDirectory,
            Path.Combine(databaseDirectory, "ManicTimeCore.db"),
            Path.Combine(databaseDirectory, "ManicTimeReports.db"),
            PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeCore.db"), "." + commandName),
            PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeReports.db"), "." + commandName),
            snapshot.LogsDir(),
            File.Exists(Path.Combine(databaseDirectory, "ManicTimeCore.db")),
            File.Exists(Path.Combine(databaseDirectory, "ManicTimeReports.db")),
            CancellationToken.None);

        // A second builder adds the per-run context, the factory, every command type and each
        // distinct startup service type; UpdateContainer merges them into the container already
        // built.
        var builder = new ContainerBuilder();
        builder.RegisterInstance(context);
        builder.Register(c => new CommandFactory(c)).SingleInstance();
        commandTypes.ToList().ForEach(t => builder.RegisterType(t));
        commandTypes.SelectMany(t => t.GetCommandAttribute().StartupServices).Distinct().ToList().ForEach(t => builder.RegisterType(t));
        builder.UpdateContainer(container);
        // Settings receive the container's SettingsFileUpdater only after the merge, once
        // everything is registered.
        Settings.InitializeP(container.Resolve<SettingsFileUpdater>());

        var started = new List<IStartupService>();
        try
        {
            // Only the startup services named in this command's attribute are started, in their
            // declared order. Each one is added to started before StartAsync, so a service that
            // fails is still stopped.
            foreach (var type in attribute.StartupServices)
            {
                var service = (IStartupService)container.Resolve(type);
                started.Add(service);
                if (service.StartAsync(CancellationToken.None).Result == StartupServiceStartResult.Failed)
                {
                    // A Failed result aborts the run by throwing; the finally block still stops
                    // every service started so far.
                    throw new Exception("Failed to start startup service " + type.Name + ".");
                }
            }

            // The command receives only the arguments that follow its name.
            return container.Resolve<CommandFactory>().Create(commandType)!.Execute(startupArguments.CommandArgs);
        }
        finally
        {
            // Services stop in reverse start order, and each stop is waited for before the next.
            started.AsEnumerable().Reverse().ToList().ForEach(s => s.StopAsync(CancellationToken.None).Wait());
        }
    }

    /// <summary>
    /// Captures each line; buffering and console mode are no-ops for the host.
    /// </summary>
    void IOutput.WriteLine(string entry) => _lines.Add(entry);

    void IOutput.StartBuffer()
    {
    }

    void IOutput.FlushBuffer()
    {
    }

    void IOutput.SetConsoleMode(bool consoleMode)
    {
    }

    public void Dispose()
    {
        // Removing the host from the static output list first keeps it out of later hosts' output.
        Output.Outs.Remove(this);
        try
        {
            // Deleting Root removes the settings, the data and the log; an IOException, for
            // example from a file still open, is ignored so that disposal does not fail the test.
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
