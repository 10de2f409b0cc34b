// Stand-in for the host's start-up: app initialization, the Autofac modules that register the host services
// (each backed by the stand-ins in this folder), and the start-up service contract.
using Autofac;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.DatabaseInitialization;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;

namespace Finkit.ManicTime.Common
{
    public class StartupArguments
    {
        public StartupArguments(string[] args)
        {
            Args = args;
        }

        public string[] Args { get; }
    }

    /// <summary>The host's per-user key source for protected settings.</summary>
    public class Rd
    {
        public string G() => Environment.UserName + "@" + Environment.MachineName;
    }

    public class CommonModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MessageClient>().AsSelf().InstancePerDependency();
        }
    }

    public class CommonOModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new IPE(c.Resolve<GlobalAppSettings>().KeyProvider)).SingleInstance();
            builder.RegisterType<SettingsFileUpdater>().SingleInstance();
        }
    }
}

namespace Finkit.ManicTime.Common.Startup
{
    public class InitializedApp
    {
        public InitializedApp(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter)
        {
            AppSettings = appSettings;
            FileLoggerWriter = fileLoggerWriter;
        }

        public GlobalAppSettings AppSettings { get; }

        public FileLoggerWriter FileLoggerWriter { get; }

        public IServiceProvider ServiceProvider { get; private set; }

        public void ServicesConfigured(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;
    }

    public static class AppInitializer
    {
        public static InitializedApp Initialize(string[] args, string logName, DynamicSettings defaults, Func<string> keyProvider)
        {
            var settingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Finkit", "ManicTime");
            var settings = new GlobalAppSettings(settingsDirectory, defaults, keyProvider);
            var writer = new FileLoggerWriter(Path.Combine(settings.GetSnapshot().LogsDir(), logName + ".log"));
            ApplicationLog.Writer = writer;
            return new InitializedApp(settings, writer);
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public class SharedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DatabaseEncryptionService>().As<IDatabaseEncryptionService>().SingleInstance();
            builder.RegisterType<ScreenshotStorageService>().SingleInstance();
            builder.RegisterType<ScreenshotDeviceService>().SingleInstance();
            builder.RegisterType<ScreenshotStorageConfigurationService>().SingleInstance();
            builder.RegisterType<DatabaseInitializationStartupService>();
            builder.RegisterType<DatabaseSettingsSourceStartupService>();
        }
    }
}

namespace Finkit.ManicTime.Tracker.Main
{
    public class TrackerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Finkit.ManicTime.Tracker.Backup.BackupService>().SingleInstance();
        }
    }
}

namespace ManicTime.Client
{
    public class ManicTimeClientModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ResetDatabaseIds.ResetDatabaseIdsService>().SingleInstance();
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders
{
    public static class ClientCoreRegistration
    {
        public static ContainerBuilder RegisterClientCore(this ContainerBuilder builder, GlobalAppSettings globalAppSettings, FileLoggerWriter fileLoggerWriter, string[] commandLineArgs)
        {
            builder.RegisterInstance(fileLoggerWriter);
            builder.RegisterInstance(new Finkit.ManicTime.Common.StartupArguments(commandLineArgs));
            return builder;
        }

        public static ContainerBuilder RegisterWindowsClientCore(this ContainerBuilder builder) => builder;
    }
}

namespace Finkit.ManicTime.Shared.Ioc.Autofac
{
    public static class ContainerBuilderExtensions
    {
        public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
        {
#pragma warning disable CS0618
            builder.Update(container);
#pragma warning restore CS0618
        }
    }
}

namespace Finkit.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        Started,
        Failed
    }

    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
