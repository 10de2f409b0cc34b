/*
 * Recognises Bluebeam Revu processes and maps the active window's title to a full document path
 * using Revu's recent-files file. GetDocumentInfo needs the product major version. It pulls a name
 * from the title with a primary regex pattern and falls back to an alternate one. It then
 * refreshes the cache for that version and builds the result from the matching record's folder and
 * file name. The two dictionaries share state keyed by major version: one holds parsed lookups,
 * the other the file write times they came from. Failures are logged and yield null, meaning no
 * document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None)]
    public partial class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Write time of the recent-files file that was last parsed for each major version; used to
        /// skip re-parsing.
        /// </summary>
        private readonly Dictionary<int, DateTime> fileInfoTimestamps = new Dictionary<int, DateTime>();
        /// <summary>
        /// Per major version, a lookup from file name without extension to the newest matching
        /// record.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyDictionary<string, CachedDocument>> recentFilesMap = new Dictionary<int, IReadOnlyDictionary<string, CachedDocument>>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            var appName = application.ProcessName;
            if (appName == null)
            {
                return false;
            }

            // The match is case-insensitive against the 32- and 64-bit executable names.
            return appName.IsAnyOfIgnoringCase("BluebeamRevu.exe", "BluebeamRevuX64.exe");
        }

        protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
        {
            // Without a major version, the per-version recent-files folder cannot be located.
            if (!application.ProductMajorPart.HasValue)
            {
                return null;
            }

            try
            {
                var file = GetFileName(application.WindowTitle);
                if (file == null)
                {
                    return null;
                }

                UpdateRecentFilesList(application.ProductMajorPart.Value);

                // Trailing underscores are trimmed so the title text can match a key such as
                // "Plan" built from "Plan.pdf".
                var raw = this.recentFilesMap.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(file.TrimEnd('_'));
                if (raw == null)
                {
                    ApplicationLog.WriteInfo($"{file} not found in recent files list, using as-is");
                    return null;
                }

                return GetDocumentInfo(raw);
            }
            catch (Exception ex)
            {
                // Any failure along the path is logged and reported as no document instead of
                // propagating.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        private string? GetFileName(string? windowTitle)
        {
            if (string.IsNullOrEmpty(windowTitle))
            {
                return null;
            }

            // The alternate pattern is tried only when the primary one yields nothing.
            var title = GetTitleFromPattern(DocumentNameRegexPattern);
            if (title == null)
            {
                title = GetTitleFromPattern(DocumentNameRegexPatternAlt);
            }

            return title;

            string? GetTitleFromPattern(string pattern)
            {
                Match match;
                try
                {
                    match = Regex.Match(windowTitle, pattern);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    return null;
                }

                // A count below two means the pattern matched but has no capture group.
                if (!match.Success || match.Groups.Count < 2)
                {
                    return null;
                }

                // Only the first capture group is returned, trimmed; it is an empty string if that
                // group did not participate.
                return match.Groups.Cast<Group>().Skip(1).Select(g => g.ToString().Trim()).FirstOrDefault();
            }
        }

        private void UpdateRecentFilesList(int productMajorVersion)
        {
            var fileInfo = new FileInfo(this.GetRecentFilesPath(productMajorVersion));
            if (!fileInfo.Exists)
            {
                // An empty map is added only on the first miss, so the error is logged once; an
                // earlier loaded map survives if the file disappears later.
                if (!this.recentFilesMap.ContainsKey(productMajorVersion))
                {
                    ApplicationLog.WriteError($"Revu recent files file {fileInfo.FullName} is missing, resetting");
                    this.recentFilesMap.Add(productMajorVersion, ReadOnlyDictionary<string, CachedDocument>.Empty);
                }

                return;
            }

            // Re-parsing is skipped when a map exists and the write time is unchanged. An empty
            // placeholder has no stored time, so a file that appears later still gets parsed.
            if ((this.recentFilesMap.GetValueOrDefault(productMajorVersion) != null) &&
                (fileInfo.LastWriteTimeUtc == this.fileInfoTimestamps.GetValueOrDefault(productMajorVersion)))
            {
                return;
            }

            // Entries sharing a name without extension collapse to the one with the latest
            // LastWriteUtc. For example, a\x.pdf at 10:00 and b\x.pdf at 11:00 leave b\x.pdf under
            // "x"; keys compare case-sensitively.
            this.recentFilesMap[productMajorVersion] = ReadFromRecentFilesFile(fileInfo)
                                                       .Select(r => new { Key = Path.GetFileNameWithoutExtension(r.FileName), Value = r })
                                                       .GroupBy(r => r.Key)
                                                       .Select(g => g.OrderByDescending(t => t.Value.LastWriteUtc).First())
                                                       .ToDictionary(e => e.Key, e => e.Value);
            // The time is recorded even after a failed parse, so a corrupt file is not re-read
            // until it changes.
            this.fileInfoTimestamps[productMajorVersion] = fileInfo.LastWriteTimeUtc;
        }

        private CachedDocument[] ReadFromRecentFilesFile(FileInfo fileInfo)
        {
            try
            {
                using var stream = fileInfo.OpenRead();
                using var br     = new BinaryReader(stream, Encoding.UTF8);
                return DocumentReader.ReadDocuments(br);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError($"Failed to parse Revu recent files tracking file {fileInfo.FullName}", e);
                // An empty result leaves an empty lookup for this version.
                return [];
            }
        }

        private DocumentInfo GetDocumentInfo(CachedDocument record)
        {
            // The group name is the bare file name with extension, and the document name is the
            // folder joined with that file name.
            return new DocumentInfo
            {
                DocumentGroupName = record.FileName,
                DocumentName = Path.Combine(record.Folder, record.FileName),
                DocumentType = RevuDocumentType
            };
        }

        private string GetRecentFilesPath(int productMajorVersion)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Yields %AppData%\{RevuFolderPrefix}{version}\{RecentFilesFileName}; for version 20
            // the folder is RevuFolderPrefix followed by "20".
            return Path.Combine(Path.Combine(appData, $"{RevuFolderPrefix}{productMajorVersion}"), RecentFilesFileName);
        }
    }
}
