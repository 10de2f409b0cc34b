/*
 * Runs one named command from the command line. It parses the arguments, sends output to a console
 * or to a window, builds settings and an Autofac container, and picks the command type by name,
 * falling back to help when the name is unknown. Before the command runs, it waits for the listed
 * processes to exit and starts the startup services named by the command's attribute. A single
 * clean-up then stops those services in reverse order and disposes the database context, which may
 * copy temporary databases back. In window mode the work runs on a background task while the WPF
 * loop keeps the window open, and the exit code is the status that clean-up recorded.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.SystemInformation;
using Finkit.ManicTime.Common.Startup;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Shared.SystemInformation;
using Finkit.ManicTime.Tracker.Main;
using ManicTime.Client;
using Microsoft.Data.Sqlite;
using Mtc.Commands;
using Mtc.Helpers;
using Mtc.Outputs;
using ApplicationLog = Finkit.ManicTime.Shared.Logging.ApplicationLog;

namespace Mtc;

internal class Program
{
    /// <summary>
    /// Passed to AppInitializer.Initialize as the log name for this program.
    /// </summary>
    private const string LogName = "Mtc";

    /// <summary>
    /// Captured when the type initializes and given to WindowsSystemInfo as the start time.
    /// </summary>
    private static readonly DateTimeOffset ApplicationStartTime = DateTimeOffset.Now;
    /// <summary>
    /// Set only by InitializeOutput when the UI flag is given. Null means console mode; this value
    /// chooses the branch in Main and decides whether a WPF application loop runs before exit.
    /// </summary>
    private static OutputWindow? _outputWindow;
    /// <summary>
    /// Assigned in Main before ConfigureServices, which registers it as an instance.
    /// </summary>
    private static ApplicationSettings? _applicationSettings;
    /// <summary>
    /// Assigned from the initializer's result before ConfigureServices runs. The assembly resolver
    /// and CreateCommandDatabaseContext read snapshots from it.
    /// </summary>
    private static GlobalAppSettings? _globalAppSettings;

    /// <summary>
    /// WPF windows need a single-threaded apartment, and the output window is created and run on
    /// this thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // When true, StartCleanUp leaves the exit code at Error, so falling back to help after a
        // bad command name still returns Error.
        var isUnknownCommand = false;
        // Only StartCleanUp changes this value, so any failure before clean-up runs makes Main
        // return Error.
        var commandResultStatusCode = CommandResultStatusCodes.Error;
        try
        {
            MainAssembly.Current = typeof(Program).Assembly;
            // This must come before ConfigureServices, which registers
            // SynchronizationContext.Current in the container.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            // The handler is hooked before any plugin-backed type is touched, so failed loads
            // reach CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            var mtcStartupArguments = new MtcStartupArguments(args);

            try
            {
                CommandResult? commandResult = null;
                // Output is set up first so that errors in every later step have somewhere to be
                // written; in UI mode this already shows the window.
                InitializeOutput(mtcStartupArguments);
                Output.WriteLine();

                SystemInfo.Current = new WindowsSystemInfo(ApplicationStartTime, args);

                var startupArguments = new Finkit.ManicTime.Common.StartupArguments(args);

                var initializedApp = AppInitializer.Initialize(args, LogName, new DynamicSettings(), () => new Rd().G());

                _globalAppSettings = initializedApp.AppSettings;
                _applicationSettings = new ApplicationSettings(startupArguments, _globalAppSettings);

                // The container is built only after both settings fields are set, because
                // ConfigureServices registers them.
                var container = ConfigureServices(args, initializedApp.FileLoggerWriter);
                var serviceProvider = new AutofacServiceProvider(container);

                initializedApp.ServicesConfigured(serviceProvider);

                var commandTypes = CommandHelper.FindAssemblyCommandTypes(typeof(Program).Assembly);
                // With no command given, help runs.
                var commandName = mtcStartupArguments.Command ?? "help";
                var commandType = commandTypes.GetCommandTypeWithName(commandName);
                // For an unknown name, a message is printed and help runs instead; the second
                // lookup expects a command named help to exist.
                if (commandType == null)
                {
                    isUnknownCommand = true;

                    Output.WriteLine("Error executing command: " + commandName);
                    Output.WriteLine();

                    commandName = "help";

                    commandType = commandTypes.GetCommandTypeWithName(commandName);
                }

                // The attribute supplies UseTemporaryDatabase, CanCancel, DisplayText and
                // StartupServices, which drive the rest of Main. Passing false means inherited
                // attributes are not searched.
                var commandAttributes = commandType.GetCustomAttribute<CommandAttribute>(false);

                // One token is shared by the process wait, the startup services, the background
                // task, the window's cancel action, the Ctrl+C handler and the command execution
                // context.
                var cancellationTokenSource = new CancellationTokenSource();

                var commonCommandArguments = new CommonCommandArguments(mtcStartupArguments.CommandArgs);

                // When a shell command is given, StartProcess launches it after the command and
                // its clean-up have finished; null means nothing is launched.
                var processStartInfo = commonCommandArguments.ShellCommand == null ?
                    null :
                    new ProcessStartInfo(commonCommandArguments.ShellCommand, commonCommandArguments.ShellCommandArguments);

                // This can throw, for example when the database directory is missing; the outer
                // catch then reports the error.
                var context = CreateCommandDatabaseContext(commonCommandArguments, commandName, commandAttributes.UseTemporaryDatabase, cancellationTokenSource.Token);

                // StartCleanUp calls Dispose(result) on this object, passing the command's result.
                var disposeContext = context.DisposableWithResult;

                var waitProcessIds = commonCommandArguments.ProcessIds;

                // The application log is added only after initialization, so only later output
                // also goes to the log.
                Output.Outs.Add(new ApplicationLogOutput());

                // A second builder adds this assembly's modules, the execution context, a single
                // CommandFactory, every command type and each startup service type.
                // UpdateContainer merges them into the existing container so that CreateCommand
                // and StartUpServices can resolve them.
                var builder = new ContainerBuilder();
                builder.RegisterAssemblyModules(Assembly.GetExecutingAssembly());
                builder.RegisterInstance(context.CommandExecutionContext);
                builder.Register(c => new CommandFactory(c)).SingleInstance();

                commandTypes.Each(t => builder.RegisterType(t));
                // Distinct registers a startup service only once, even when several commands list
                // it.
                commandTypes.SelectMany(t => t.GetCommandAttribute().StartupServices).Distinct().Each(t => builder.RegisterType(t));

                builder.UpdateContainer(container);

                _globalAppSettings.InitializeP(container.Resolve<SettingsFileUpdater>());

                // Holds the resolved services in the order they started, and StartCleanUp stops
                // them in reverse. A service is added before its StartAsync, so a service that
                // fails to start is still stopped.
                var startupServiceList = new List<IStartupService>();
                // Makes StartCleanUp run once, because both the startup-failure path and the final
                // continuation or finally block call it.
                var cleanedUp = false;

                if (_outputWindow != null)
                {
                    // The cancel action is set here only for cancellable commands. Inside the task
                    // it is set without this check, so waiting for processes and starting services
                    // can be cancelled from the window for every command.
                    if (commandAttributes.CanCancel)
                    {
                        _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());
                    }

                    _outputWindow.SetTitle(commandName);

                    // The work runs on a thread-pool thread so the main thread can reach
                    // Application.Run and keep the window responsive. Because the token is passed
                    // to StartNew, a cancel before the task starts marks it cancelled without
                    // running the body.
                    _ = Task.Factory
                        .StartNew(() =>
                            {
                                _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());

                                // Blocks until every listed process has exited, or throws when the
                                // token is cancelled.
                                ProcessHelper.WaitForProcessShutdownAsync(waitProcessIds, cancellationTokenSource.Token)
                                    .GetAwaiter().GetResult();

                                if (!string.IsNullOrEmpty(commandAttributes.DisplayText))
                                {
                                    Output.WriteLine(commandAttributes.DisplayText);
                                }

                                try
                                {
                                    StartUpServices(cancellationTokenSource.Token).GetAwaiter().GetResult();
                                }
                                catch (Exception e) when (e is not OperationCanceledException)
                                {
                                    Output.WriteLine($"Error starting services\n{e}");
                                    StartCleanUp(CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error), CancellationToken.None)
                                        .WaitAsync(TimeSpan.FromSeconds(10))
                                        .Wait();
                                    throw;
                                }

                                var command = CreateCommand(commandType);

                                _outputWindow.AllowClose();
                                if (commandAttributes.CanCancel)
                                {
                                    _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());
                                }

                                // The result is stored in the captured variable as well as
                                // returned, because the continuation reads commandResult to pick
                                // the clean-up result and the window behaviour.
                                return commandResult = command!.Execute(mtcStartupArguments.CommandArgs);
                            },
                            cancellationTokenSource.Token)
                        .ContinueWith(t =>
                        {
                            try
                            {
                                // The clean-up result is chosen in order: an Error result that
                                // waits for the button if the task faulted, then the command's own
                                // result, then a Cancelled close when the task was cancelled
                                // before producing a result.
                                StartCleanUp(t.Exception != null ? CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error) : commandResult ?? CommandResult.Close(CommandResultStatusCodes.Cancelled), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)).Wait();
                            }
                            catch (Exception e)
                            {
                                // Clean-up errors are logged and shown but not rethrown, so the
                                // outcome handling below still runs.
                                ApplicationLog.WriteError(e);
                                Output.WriteLine(e.ToString());
                            }

                            // On a fault the window stays open showing the error and the logs
                            // folder, and the shell command is not started.
                            if (t.Exception != null)
                            {
                                ApplicationLog.WriteError(t.Exception);
                                Output.StartBuffer();
                                Output.WriteLine($"Error executing command: {t.Exception}");
                                Output.WriteLine("See log for more details: " + _globalAppSettings.GetSnapshot().LogsDir());
                                Output.FlushBuffer();
                                _outputWindow.AllowClose();
                                return;
                            }

                            // On cancellation the window closes after the message, and no shell
                            // command starts.
                            if (t.IsCanceled)
                            {
                                _outputWindow.Close(() => Output.WriteLine("Cancelled."));
                            }
                            else
                            {
                                // Otherwise the shell command runs when the window closes.
                                // WaitForCloseButton keeps the window open until the user closes
                                // it.
                                if (commandResult?.WaitForCloseButton is true)
                                {
                                    _outputWindow.AllowClose(() => StartProcess(processStartInfo));
                                }
                                else
                                {
                                    _outputWindow.Close(() => StartProcess(processStartInfo));
                                }
                            }
                        });
                }
                else
                {
                    // Console mode. The lock makes the Ctrl+C handler read a consistent value of
                    // cancellable.
                    var cancellationLock = new object();
                    // Stays true while waiting for processes and starting services, so Ctrl+C
                    // cancels without ending the process. Afterwards it follows CanCancel: false
                    // leaves e.Cancel false, and the console then ends the process.
                    var cancellable = true;

                    try
                    {
                        // The handler is removed in finally, so Ctrl+C after clean-up is no longer
                        // handled.
                        Console.CancelKeyPress += HandleCancelKeyPress;

                        ProcessHelper.WaitForProcessShutdownAsync(waitProcessIds, cancellationTokenSource.Token)
                            .GetAwaiter().GetResult();

                        if (!string.IsNullOrEmpty(commandAttributes.DisplayText))
                        {
                            Output.WriteLine(commandAttributes.DisplayText);
                        }

                        try
                        {
                            StartUpServices(cancellationTokenSource.Token).GetAwaiter().GetResult();
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        {
                            Output.WriteLine($"Error starting services\n{e}");
                            StartCleanUp(CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error), CancellationToken.None)
                                .WaitAsync(TimeSpan.FromSeconds(10))
                                .Wait();
                            throw;
                        }

                        cancellable = commandAttributes.CanCancel;

                        var command = CreateCommand(commandType);
                        if (command == null)
                        {
                            // The return value is taken before finally runs clean-up. Clean-up
                            // records Cancelled here, but the exit code returned is still Error.
                            return (int)CommandResultStatusCodes.Error;
                        }

                        commandResult = command.Execute(mtcStartupArguments.CommandArgs);

                        Output.WriteLine();
                    }
                    catch (OperationCanceledException e) when (e.CancellationToken == cancellationTokenSource.Token)
                    {
                        Output.WriteLine("Cancelled.");
                    }
                    finally
                    {
                        Console.CancelKeyPress -= HandleCancelKeyPress;
                        // Without a result, as after Ctrl+C or an exception from the command,
                        // clean-up records Cancelled. Waiting stops after 10 seconds.
                        StartCleanUp(commandResult ?? CommandResult.Close(CommandResultStatusCodes.Cancelled), CancellationToken.None)
                            .WaitAsync(TimeSpan.FromSeconds(10))
                            .Wait();
                    }

                    // The shell command starts only when no exception escaped, so it also starts
                    // after a handled cancellation.
                    if (processStartInfo != null)
                    {
                        StartProcess(processStartInfo);
                    }

                    return (int)commandResultStatusCode;

                    void HandleCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
                    {
                        lock (cancellationLock)
                        {
                            cancellationTokenSource.Cancel();
                            e.Cancel = cancellable;
                        }
                    }
                }

                // Resolves the factory from the updated container. On a null command it prints the
                // name the user typed, not help.
                ICommand? CreateCommand(Type type)
                {
                    var command = container.Resolve<CommandFactory>().Create(type);
                    if (command == null)
                    {
                        Output.WriteLine("'" + mtcStartupArguments.Command + "' is not a valid command.");
                    }

                    return command;
                }

                // Starts the services one at a time in the attribute's order. A Failed result
                // throws, so later services are never started.
                async Task StartUpServices(CancellationToken cancellationToken)
                {
                    foreach (var type in commandAttributes.StartupServices)
                    {
                        var startupService = (IStartupService)container.Resolve(type);

                        startupServiceList.Add(startupService);
                        var result = await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
                        if (result == StartupServiceStartResult.Failed)
                        {
                            throw new Exception("Failed to start startup service " + type.Name + ".");
                        }
                    }
                }

                // Runs once. It records the status, stops the started services in reverse (A then
                // B started means B stops first) and always disposes the database context in
                // finally, even when stopping a service throws.
                async Task StartCleanUp(CommandResult result, CancellationToken cancellationToken)
                {
                    if (cleanedUp)
                    {
                        return;
                    }

                    cleanedUp = true;

                    // An unknown command keeps Error as the exit code, even though help ran.
                    if (isUnknownCommand == false)
                    {
                        commandResultStatusCode = result.StatusCode;
                    }

                    try
                    {
                        // The list is copied to an array before reversing, so the loop does not
                        // enumerate the live list.
                        foreach (var service in startupServiceList.ToArray().Reverse())
                        {
                            await service.StopAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        disposeContext.Dispose(result);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Output.StartBuffer();
                Output.WriteLine($"Error executing command: {e.Message}");
                Output.WriteLine("See log for more details: " + _globalAppSettings.GetSnapshot().LogsDir());
                Output.FlushBuffer();
                _outputWindow?.AllowClose();
            }
        }
        catch (Exception e)
        {
            // Last resort for failures in the earliest setup, such as parsing the arguments; the
            // full exception text is written.
            Output.WriteLine(e.ToString());
        }

        if (_outputWindow != null)
        {
            // Runs the WPF loop on this STA thread until the window closes, so in window mode Main
            // returns only after the window closes.
            new System.Windows.Application().Run(_outputWindow);
        }

        return (int)commandResultStatusCode;
    }

    /// <summary>
    /// Maps names that contain two storage assembly names to copies in the plugin packages. Any
    /// other name is looked for next to the requesting assembly. Errors are printed and null is
    /// returned, so the runtime reports the load failure.
    /// </summary>
    private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
    {
        try
        {
            // Contains matches anywhere in the full display name, so any version or culture of
            // this assembly resolves here.
            if (args.Name.Contains("Shared.Storage.Sqlite"))
            {
                return ResolvePluginAssembly("ManicTime.Storage.Sqlite", "Shared.Storage.Sqlite.dll");
            }

            if (args.Name.Contains("Shared.ScreenshotStorage.LocalDisk"))
            {
                return ResolvePluginAssembly("ManicTime.ScreenshotStorage.LocalDisk", "Shared.ScreenshotStorage.LocalDisk.dll");
            }

            if (TryResolvePluginDependencyAssembly(args, out var requestedAssembly))
            {
                return requestedAssembly;
            }

            return null;
        }
        catch (Exception e)
        {
            Output.WriteLine($"Error resolving assembly '{args.Name}' from {args.RequestingAssembly?.FullName}': {e}");
            return null;
        }
    }

    /// <summary>
    /// Copies a plugin's whole Lib folder into the temporary directory under the plugin's name,
    /// then loads the requested assembly from that copy. The plugin folder itself is only read.
    /// </summary>
    private static Assembly ResolvePluginAssembly(string pluginName, string assemblyName)
    {
        // ManicTime.Storage.Sqlite is not loaded by default
        var snapshot = _globalAppSettings.GetSnapshot();
        // The path is built as the application folder, then Plugins, Packages, the plugin name and
        // Lib.
        var pluginPath = new DirectoryInfo(Path.Combine(Path.Combine(Paths.ApplicationDir, "Plugins", "Packages"), pluginName + "\\Lib"));
        var tempPath = new DirectoryInfo(Path.Combine(snapshot.TempDir(), pluginName));
        var sourcePath = new FileInfo(Path.Combine(pluginPath.FullName, assemblyName));
        var targetPath = new FileInfo(Path.Combine(tempPath.FullName, assemblyName));

        if (sourcePath.Exists == false)
        {
            // The resolver catches this exception, prints it and returns null.
            throw new FileNotFoundException(sourcePath.FullName);
        }

        // Only the requested file is compared. When its size and last write time match, the copy
        // is reused and the other files in the folder are not checked.
        if (targetPath.Exists == false || targetPath.Length != sourcePath.Length || targetPath.LastWriteTime != sourcePath.LastWriteTime)
        {
            if (tempPath.Exists == false)
            {
                tempPath.Create();
            }

            foreach (var sourceFile in pluginPath.GetFiles("*.*", SearchOption.AllDirectories))
            {
                // Subfolder layout is kept, so files in nested folders land at the same relative
                // place under the temporary folder.
                var relativePath = Paths.GetRelativePath(pluginPath.FullName, sourceFile.DirectoryName!);
                var destinationFolder = new DirectoryInfo(Path.Join(tempPath.FullName, relativePath));

                if (destinationFolder.Exists == false)
                {
                    destinationFolder.Create();
                }

                var destinationFilePath = Path.Combine(destinationFolder.FullName, sourceFile.Name);

                sourceFile.CopyTo(destinationFilePath, overwrite: true);

                // Copied files that FileHelper reports as blocked are unblocked before the
                // assembly is loaded.
                if (FileHelper.IsBlocked(destinationFilePath))
                {
                    FileHelper.Unblock(destinationFilePath);
                }
            }
        }

        return AssemblyLoadHelper.LoadAssembly(targetPath.FullName);
    }

    /// <summary>
    /// Looks for the simple name plus .dll in the requesting assembly's folder; version and culture
    /// in the request are ignored. It returns false when there is no requesting assembly or its
    /// location is empty, such as for an assembly loaded from bytes.
    /// </summary>
    private static bool TryResolvePluginDependencyAssembly(ResolveEventArgs args, out Assembly? requestedAssembly)
    {
        var folder = args.RequestingAssembly == null ? null : Path.GetDirectoryName(args.RequestingAssembly.Location);
        if (string.IsNullOrEmpty(folder))
        {
            requestedAssembly = null;
            return false;
        }

        var assemblyName = new AssemblyName(args.Name);
        var sourcePath = new FileInfo(Path.Combine(folder, assemblyName.Name + ".dll"));

        if (sourcePath.Exists == false)
        {
            requestedAssembly = null;
            return false;
        }

        // LoadFile loads from that exact path.
        requestedAssembly = Assembly.LoadFile(sourcePath.FullName);
        return true;
    }

    /// <summary>
    /// A null start does nothing. Launch failures are only logged, so the exit code is unaffected.
    /// </summary>
    private static void StartProcess(ProcessStartInfo? start)
    {
        if (start == null)
        {
            return;
        }

        try
        {
            Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteInfo("Starting {0} {1}", start.FileName, start.Arguments);
            System.Diagnostics.Process.Start(start);
        }
        catch (Exception e)
        {
            Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// In UI mode the window is shown at once with placeholder text and becomes an output sink;
    /// otherwise output goes to the console.
    /// </summary>
    private static void InitializeOutput(MtcStartupArguments args)
    {
        if (args.Ui)
        {
            _outputWindow = new OutputWindow();
            _outputWindow.OutputTextBox.Text = "Initializing...";
            _outputWindow.Show();

            Output.Outs.Add(_outputWindow);
        }
        else
        {
            Output.Outs.Add(new ConsoleOutput());
        }
    }

    /// <summary>
    /// Registers both settings objects, a settings snapshot taken at first resolve and then kept as
    /// a single instance, the current synchronization context, and the modules of five assemblies.
    /// </summary>
    private static IContainer ConfigureServices(string[] commandLineArgs, FileLoggerWriter fileLoggerWriter)
    {
        var configServices = new ContainerBuilder();

        configServices.RegisterInstance(_applicationSettings!);
        configServices.RegisterInstance(_globalAppSettings!);
        configServices.Register(c => _globalAppSettings.GetSnapshot()).SingleInstance();
        configServices.RegisterInstance(SynchronizationContext.Current);

        configServices.RegisterAssemblyModules(typeof(CommonModule).Assembly);
        configServices.RegisterAssemblyModules(typeof(CommonOModule).Assembly);
        configServices.RegisterAssemblyModules(typeof(TrackerModule).Assembly);
        configServices.RegisterAssemblyModules(typeof(ManicTimeClientModule).Assembly);
        configServices.RegisterAssemblyModules(typeof(SharedModule).Assembly);
        IContainer? container = null;
        // The container registers itself through a closure. The variable is assigned only after
        // Build returns, so resolving it during the build gives null.
        configServices.Register(c => container);

        configServices
            .RegisterClientCore(_globalAppSettings, fileLoggerWriter, commandLineArgs)
            .RegisterWindowsClientCore();

        return container = configServices.Build();
    }

    /// <summary>
    /// Without a temporary database it returns the context with a disposer that does nothing. With
    /// one, connection strings are pointed at temporary copies, the disposer that moves them back
    /// is built, and the databases are copied.
    /// </summary>
    private static (CommandExecutionContext CommandExecutionContext, DisposableWithResult<CommandResult> DisposableWithResult) CreateCommandDatabaseContext(
        CommonCommandArguments? arguments,
        string commandName,
        bool useTemporaryDatabase,
        CancellationToken cancellationToken)
    {
        // Directories given on the command line take precedence over the settings.
        var databaseDirectory = arguments?.DatabaseDirectory ?? _globalAppSettings!.GetSnapshot().DataDir();
        var temporaryDirectory = arguments?.TemporaryDirectory ?? _globalAppSettings!.GetSnapshot().TempDir();
        var logs = _globalAppSettings!.GetSnapshot().LogsDir();
        var databasePath = Path.Combine(databaseDirectory, "ManicTimeCore.db");
        var databaseExists = System.IO.File.Exists(databasePath);
        var reportsDatabasePath = Path.Combine(databaseDirectory, "ManicTimeReports.db");
        var reportsDatabaseExists = System.IO.File.Exists(reportsDatabasePath);

        // Temporary paths come from PathGenerator with "." plus the command name as the suffix, so
        // they sit in the temporary directory.
        var temporaryDatabasePath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeCore.db"), "." + commandName);
        var temporaryReportsDatabasePath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeReports.db"), "." + commandName);
        var context = new CommandExecutionContext(
            databaseDirectory,
            temporaryDirectory,
            databasePath,
            reportsDatabasePath,
            temporaryDatabasePath,
            temporaryReportsDatabasePath,
            logs,
            databaseExists,
            reportsDatabaseExists,
            cancellationToken);

        if (useTemporaryDatabase == false)
        {
            return (context, new DisposableWithResult<CommandResult>(_ => { }));
        }

        // Only databases that exist get an override; a missing one keeps its configured connection
        // string.
        var settings = new DynamicSettings();
        if (databaseExists)
        {
            settings = settings.Update("database.connectionString", new SqliteConnectionStringBuilder { DataSource = temporaryDatabasePath }.ConnectionString);
        }

        if (reportsDatabaseExists)
        {
            settings = settings.Update("reporting.database.connectionString", new SqliteConnectionStringBuilder { DataSource = temporaryReportsDatabasePath }.ConnectionString);
        }

        // The overrides are added before the directory check below, so they stay in place even
        // when that check throws.
        _globalAppSettings.AddReadOnlySource(new MemorySettingsSource(settings));

        if (Directory.Exists(databaseDirectory) == false)
        {
            throw new DirectoryNotFoundException("Database directory does not exist.");
        }

        // A null result restores nothing. For any other result the core database is replaced by
        // its temporary copy, while the reports database is replaced only when
        // RestoreTemporaryReportsDatabase is set. Temporary files are deleted in every case.
        var disposeContext = new DisposableWithResult<CommandResult>(result =>
        {
            try
            {
                if (result != null)
                {
                    if (System.IO.File.Exists(databasePath))
                    {
                        RestoreDatabase(databasePath, temporaryDatabasePath, restoreFromTemp: true);
                    }

                    if (System.IO.File.Exists(reportsDatabasePath))
                    {
                        RestoreDatabase(reportsDatabasePath, temporaryReportsDatabasePath, restoreFromTemp: result.RestoreTemporaryReportsDatabase);
                    }
                }
            }
            finally
            {
                if (System.IO.File.Exists(temporaryDatabasePath))
                {
                    System.IO.File.Delete(temporaryDatabasePath);
                }

                if (System.IO.File.Exists(temporaryReportsDatabasePath))
                {
                    System.IO.File.Delete(temporaryReportsDatabasePath);
                }
            }

            // Moves the live file to a backup path in the temporary directory, then moves the
            // temporary copy into place. If that second move throws, the backup is moved back and
            // the error is rethrown.
            void RestoreDatabase(string sourcePath, string tempPath, bool restoreFromTemp)
            {
                if (!restoreFromTemp || !System.IO.File.Exists(tempPath))
                {
                    return;
                }

                var filePath = Path.GetFileName(sourcePath);
                var sourceBackupFilePath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, filePath), ".Backup");

                // backup current database
                System.IO.File.Move(sourcePath, sourceBackupFilePath);

                try
                {
                    // replace current database with the temp database
                    System.IO.File.Move(tempPath, sourcePath);
                }
                catch (Exception e)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);

                    // if restoring database fails restore backup database
                    System.IO.File.Move(sourceBackupFilePath, sourcePath);
                    throw;
                }
            }
        });

        // clone database to prevent changes when command fails
        try
        {
            if (databaseExists)
            {
                // Overwrite replaces a leftover file at the temporary path.
                System.IO.File.Copy(databasePath, temporaryDatabasePath, overwrite: true);
            }

            if (reportsDatabaseExists)
            {
                System.IO.File.Copy(reportsDatabasePath, temporaryReportsDatabasePath, overwrite: true);
            }
        }
        catch (Exception e)
        {
            Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);

            Output.WriteLine($"Error occurred: {e.Message}\nSee log for more details:\n{logs}");
            disposeContext.Dispose();
            throw;
        }

        return (context, disposeContext);
    }
}
