// Stand-in for the tracker's plug-in contract (not rebuilt): configurators, document retrievers and the plug-in context.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        /// <summary>The plug-in's package name.</summary>
        public string Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }

        public int? ProductMajorPart { get; set; }

        public int? ProcessId { get; set; }

        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        Cache,
        PerProcess
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        /// <summary>Retrievers are asked in ascending call order.</summary>
        public int CallOrder { get; set; } = 10;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using global::ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
            => CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
