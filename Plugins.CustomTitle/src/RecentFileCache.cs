using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// The document last named for a window: kept while the window's process and title stay the same, cleared when
    /// they change. While the jump lists do not yet hold the file, the lookups for the window are counted.
    /// </summary>
    public class RecentFileCache
    {
        private const int JumpListFileRetries = 5;

        private string key;
        private DocumentInfo document;
        private int jumpListFileRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            var applicationKey = GetKey(application);
            if (applicationKey == key)
            {
                return document;
            }

            key = applicationKey;
            document = null;
            jumpListFileRetries = 0;
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            key = GetKey(application);
            document = documentInfo;
        }

        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            if (increment)
            {
                jumpListFileRetries++;
            }

            return jumpListFileRetries > JumpListFileRetries;
        }

        private static string GetKey(ApplicationInfo application)
            => application.ProcessName + "\n" + application.ProcessId + "\n" + application.WindowTitle;
    }
}
