using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Collections.Generic;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache)]
    public class AutoCADRetriever : DocumentRetreiverBase
    {
        private const uint RpcServerCallRetryLater = 2147549450u;

        protected override bool CheckForProcess(ApplicationInfo application)
            => string.Equals(application.ProcessName, "acad");

        private readonly Dictionary<string, DocumentInfo> documentNames = new();
    }
}
