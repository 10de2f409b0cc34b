/*
 * Turns a tracked application's window title into a document (group name plus document name) using
 * tab-separated rules from a local and a common rules file. Rules are parsed lazily into a cached
 * array, and a file watcher on the local file clears that array so the next lookup reloads both
 * files. GetDocument first checks a recent-file cache, then walks the rules for the matching
 * process and applies either regex replacement or first-capture-group extraction. When jump-list
 * lookup is enabled, the document name may be swapped for a recent file path. All access to the
 * rules, the watcher and the cache runs under one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Languages;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        #region Private fields

        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        /// <summary>
        /// Guards rules, customTitleFileWatcher and recentFileCache, which GetDocument, Dispose and
        /// the watcher's change handler all touch.
        /// </summary>
        private readonly object locker = new object();
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private CustomTitleFileWatcher customTitleFileWatcher;
        private string localRulesFile;
        private string commonRulesFile;
        /// <summary>
        /// Null means the rules must be (re)loaded from disk on the next Rules access.
        /// </summary>
        private Rule[] rules;

        #endregion Private fields

        #region Private properties

        private string LocalRulesFile
        {
            get
            {
                // The first access resolves the path and then starts the watcher. InitializeRules
                // reads this property again, but localRulesFile is already set by then, so there
                // is no recursion. After Dispose the path stays set, so no new watcher is created.
                if (localRulesFile == null)
                {
                    localRulesFile = GetLocalRulesFilePath();
                    InitializeRules();
                }
                return localRulesFile;
            }
        }

        private string CommonRulesFile => commonRulesFile ?? (commonRulesFile = GetCommonRulesFilePath());

        /// <summary>
        /// Rule does not override equality, so Union keeps every parsed rule from both files, local
        /// rules first, and that order is the order GetDocument tries them in.
        /// </summary>
        private Rule[] Rules =>
            rules ??
            (rules = GetCustomTitleRulesFromFile(LocalRulesFile).Union(GetCustomTitleRulesFromFile(CommonRulesFile)).ToArray());

        #endregion Private properties

        #region Constructor

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }

        #endregion Constructor

        #region Public methods

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, CustomTitlePlugin.CommonRulesFileName);
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, CustomTitlePlugin.LocalRulesFileName);
        }


        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            DocumentInfo retval;
            lock (locker)
            {
                if (Rules != null)
                {
                    // A cache hit skips rule evaluation entirely.
                    DocumentInfo cachedDocument = recentFileCache.GetOrClearFromCache(application);
                    if (cachedDocument != null)
                    {
                        retval = cachedDocument;
                    }
                    else
                    {
                        // Each rule for this process is tried in order; the first one that yields
                        // a non-empty group name returns from inside the lock.
                        foreach (Rule customTitleRule in Rules.Where(r =>
                            string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                        {
                            string documentGroupName = "";
                            string documentName = "";

                            if (customTitleRule.TitleReplacement != null)
                            {
                                // With a replacement, the group name is the whole title after
                                // substitution. A non-matching pattern skips this rule and moves
                                // on to the next one.
                                if (!GetMatch(
                                    application.WindowTitle,
                                    customTitleRule.TitlePattern,
                                    customTitleRule.TitleReplacement,
                                    out var replacedName))
                                {
                                    continue;
                                }

                                documentGroupName = replacedName;
                            }
                            else
                            {
                                // Without a replacement, the first capture group whose trimmed
                                // text is non-empty becomes the group name. For example, pattern
                                // "(x)?(.+) - Ed" on "Plan - Ed" skips empty group 1 and takes
                                // "Plan". If every group is empty, the value stays empty and the
                                // rule produces nothing.
                                Match matchInfo = Regex.Match(application.WindowTitle, customTitleRule.TitlePattern);
                                if (matchInfo.Success && matchInfo.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < matchInfo.Groups.Count; i++)
                                    {
                                        documentGroupName = matchInfo.Groups[i].ToString().Trim();
                                        if (string.IsNullOrEmpty(documentGroupName))
                                        {
                                            continue;
                                        }

                                        break;
                                    }
                                }
                            }

                            if (customTitleRule.DocumentNamePattern != null)
                            {
                                if (customTitleRule.DocumentNameReplacement != null)
                                {
                                    // A document-name replacement that does not match discards
                                    // this rule, even when the title part already matched.
                                    if (!GetMatch(
                                        application.WindowTitle,
                                        customTitleRule.DocumentNamePattern,
                                        customTitleRule.DocumentNameReplacement,
                                        out var documentNameResult))
                                    {
                                        continue;
                                    }

                                    documentName = documentNameResult;
                                }
                                else
                                {
                                    Match matchInfo = Regex.Match(application.WindowTitle, customTitleRule.DocumentNamePattern);
                                    if (matchInfo.Success && matchInfo.Groups.Count >= 2)
                                    {
                                        for (int i = 1; i < matchInfo.Groups.Count; i++)
                                        {
                                            documentName = matchInfo.Groups[i].ToString().Trim();
                                            if (string.IsNullOrEmpty(documentName))
                                            {
                                                continue;
                                            }

                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With no document-name pattern, the document name is the same as
                                // the group name.
                                documentName = documentGroupName;
                            }

                            // An empty group name means this rule produced no document, so the
                            // loop continues with the next rule.
                            if (!string.IsNullOrEmpty(documentGroupName))
                            {
                                DocumentInfo retrievedDocument;
                                if (jumpListRecentFileRetriever.IsEnabled)
                                {
                                    (string recentFilePathOrName, bool cacheable) = 
                                        jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);
                                    retrievedDocument = new DocumentInfo
                                    {
                                        DocumentGroupName = documentGroupName,
                                        DocumentName = recentFilePathOrName ?? documentName,
                                        DocumentType = LanguageResources.Project
                                    };
                                    // A result is cached only when the retriever marks it
                                    // cacheable, and then only if a path was found or the cache's
                                    // jump-list retry check allows caching anyway. Otherwise the
                                    // next call asks the jump list again.
                                    if (cacheable && (recentFilePathOrName != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
                                    {
                                        recentFileCache.Cache(application, retrievedDocument);
                                    }
                                }
                                else
                                {
                                    retrievedDocument = new DocumentInfo
                                    {
                                        DocumentGroupName = documentGroupName,
                                        DocumentName = documentName,
                                        DocumentType = LanguageResources.Project
                                    };
                                    // Without jump-list lookup, every produced document is cached.
                                    recentFileCache.Cache(application, retrievedDocument);
                                }

                                return retrievedDocument;
                            }
                        }

                        retval = null;
                    }
                }
                else
                {
                    retval = null;
                }
            }

            return retval;
        }

        /// <summary>
        /// Regex.Replace rewrites every match and leaves unmatched text as it is, while the
        /// evaluator counts matches so that "no match" can be told apart from an unchanged result.
        /// For example, title "Report.docx - Ed", pattern "^(.*) - Ed$" and replacement "$1" give
        /// "Report.docx" and return true.
        /// </summary>
        private bool GetMatch(string windowTitle, string matchPattern, string replacement, out string replacedPattern)
        {
            var i = 0;
            replacedPattern = Regex.Replace(windowTitle, matchPattern, m =>
            {
                i++;
                return m.Result(replacement);
            });
            return i > 0;
        }

        public void Dispose()
        {
            // Taken under the lock so that stopping the watcher cannot interleave with a lookup or
            // a change notification.
            lock (locker)
            {
                DisposeWatcher();
            }
        }

        #endregion Public methods

        private void InitializeRules()
        {
            try
            {
                // Drops any earlier watcher and its subscription before a new one is created.
                DisposeWatcher();

                customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFile);
                customTitleFileWatcher.Start();
                customTitleFileWatcher.Changed += OnRulesFileChanged;
            }
            catch (Exception x)
            {
                // If the watcher fails, the error is logged and rules still load. They just are
                // not reloaded when the file changes.
                ApplicationLog.WriteError(x);
            }
        }

        private void DisposeWatcher()
        {
            if (customTitleFileWatcher != null)
            {
                customTitleFileWatcher.Stop();
                // Unsubscribing stops a stopped watcher from still clearing rules.
                customTitleFileWatcher.Changed -= OnRulesFileChanged;
                customTitleFileWatcher = null;
            }
        }

        private void OnRulesFileChanged(object sender, EventArgs e)
        {
            // Only the cache is cleared here; both files are re-read lazily on the next
            // GetDocument, which also picks up changes to the common file at that point.
            lock (locker)
            {
                rules = null;
            }
        }

        private static Rule[] GetCustomTitleRulesFromFile(string file)
        {
            try
            {
                string content = "";
                // A missing file leaves content empty, which yields an empty rule array rather
                // than an error.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(file))
                        content = File.ReadAllText(file, Encoding.UTF8);
                });
                // A line is kept only if it is not a comment and has a tab after at least one
                // character, so a line starting with a tab is dropped. Columns are: process, title
                // pattern, document name pattern, title replacement, document name replacement.
                // For example, "notepad\t(.*) - Notepad" gives a rule with only the first two
                // columns set.
                return content.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith(CustomTitleFileWatcher.CommentIndicator) &&
                                   line.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(line =>
                    {
                        var lineParts = line.Split('\t', StringSplitOptions.None);
                        return new Rule
                        {
                            ProcessName = lineParts[0].Trim(), TitlePattern = lineParts[1].Trim(),
                            DocumentNamePattern = GetTrimmedPart(lineParts, 2),
                            TitleReplacement = GetTrimmedPart(lineParts, 3),
                            DocumentNameReplacement = GetTrimmedPart(lineParts, 4)
                        };
                    })
                    .ToArray();
            }
            catch (Exception x)
            {
                // On a read or parse failure the error is logged and no rules are returned.
                ApplicationLog.WriteError(x);
            }

            return new Rule[0];
        }

        /// <summary>
        /// Returns null for a missing column or one that is empty after trimming. This lets
        /// GetDocument treat a blank column as "not set", which selects capture-group extraction
        /// instead of replacement.
        /// </summary>
        internal static string GetTrimmedPart(string[] source, int index)
        {
            if (source.Length > index)
            {
                var item = source[index]?.Trim();
                if (item != null && !string.IsNullOrEmpty(item))
                    return item;
            }

            return null;
        }

        #region Private classes

        private class Rule
        {
            #region Public properties

            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentNamePattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentNameReplacement { get; set; }

            #endregion Public properties
        }

        #endregion Private classes
    }
}
