/*
 * Finds the full path of a recent file by its name, using the Windows automatic jump list files
 * under the roaming application data folder. Each file is parsed with the JumpList library and the
 * result is cached by file path until that file's last write time changes. Lookups and clearing
 * share one lock, and disabling clears the cache.
 */
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle
{
    /// <summary>Finds the full path of a recent file by its name in the user's jump lists.</summary>
    public class JumpListRecentFileRetriever
    {
        private const string JumpListFilePattern = "*.automaticDestinations-ms";

        private readonly object locker = new object();
        /// <summary>
        /// The key is the jump list's full path, compared without case. Entries are dropped only
        /// when the retriever is disabled, so files removed from the folder stay cached until then.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volatile, so reads of IsEnabled from other threads see the latest value without taking
        /// the lock.
        /// </summary>
        private volatile bool isEnabled;

        public bool IsEnabled => isEnabled;

        public void SetIsEnabled(bool enabled)
        {
            isEnabled = enabled;
            if (!enabled)
            {
                lock (locker)
                {
                    jumpLists.Clear();
                }
            }
        }

        /// <summary>The full path of the newest recent file of that name, or null; and whether the answer may be cached.</summary>
        public (string RecentFilePathOrName, bool Cacheable) GetRecentFilePathDocument(string name, int processId)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
                if (!Directory.Exists(folder))
                {
                    return (null, true);
                }

                lock (locker)
                {
                    // Every jump list is searched, and the matching entry with the newest
                    // LastModified wins. For example, the name "Plan" matches both "C:\a\Plan.dwg"
                    // and "C:\b\plan".
                    var entry = Directory.GetFiles(folder, JumpListFilePattern)
                        .Select(LoadJumpList)
                        .SelectMany(d => d.AutomaticDestination.DestListEntries)
                        .Where(e => IsFileNamed(e.Path, name))
                        .OrderByDescending(e => e.LastModified)
                        .FirstOrDefault();
                    // A missing file is still cacheable; only an exception marks the answer as not
                    // cacheable.
                    return (entry?.Path, true);
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                return (null, false);
            }
        }

        private AutomaticDestinationWithTimestamp LoadJumpList(string file)
        {
            // Each call reads the timestamp, and a list is parsed again only when its timestamp
            // changed.
            var timestamp = File.GetLastWriteTimeUtc(file);
            if (!jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
            {
                jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                jumpLists[file] = jumpList;
            }

            return jumpList;
        }

        /// <summary>
        /// Matches the file name with or without its extension, ignoring case.
        /// </summary>
        private static bool IsFileNamed(string path, string name)
            => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase);
    }
}
