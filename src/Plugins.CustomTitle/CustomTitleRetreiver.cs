/*
 * Derives a document group name and a document name from a window title, using tab-separated regex
 * rules read from a local and a common Rules.ini file. GetDocument runs under one lock. It loads
 * the rules lazily, returns a cached result if there is one, and otherwise tries each rule whose
 * process name matches, case-insensitively. The first rule that yields a non-empty group name
 * wins. When the jump-list retriever is enabled, the group name is used to look up a recent file
 * path, which can replace the document name. A watcher on the local rules file clears the loaded
 * rules so the next call rereads both files, and Dispose stops that watcher.
 */
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using File = System.IO.File;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(CallOrder = 11, DocumentCacheOption = DocumentCacheOption.None)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        #region SubClasses

        /// <summary>
        /// One parsed line of a rules file; the optional pattern and replacement properties are
        /// null when their column is missing or blank.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }

        #endregion

        #region private members

        /// <summary>
        /// Guards _rules, _fileWatcher and the recent-file cache across GetDocument, Dispose and
        /// the watcher callback, which can run on another thread.
        /// </summary>
        private readonly object _threadLocker = new();        
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache;

        private CustomTitleFileWatcher _fileWatcher;
        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        /// <summary>
        /// Null until first read through Rules, and set back to null by the watcher so the next
        /// read reloads both files.
        /// </summary>
        private TitleRule[] _rules;

        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    // The field must be assigned before InitLocalRulesFileWatcher runs, because
                    // that method reads this property again; with the field still null it would
                    // recurse.
                    _localRulesFilePath = GetLocalRulesFilePath();
                    InitLocalRulesFileWatcher();
                }
                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath => _commonRulesFilePath ??= GetCommonRulesFilePath();

        /// <summary>
        /// Local rules come first, so they are tried before common ones. TitleRule does not
        /// override Equals, so Union compares by reference and keeps every parsed rule, duplicates
        /// included.
        /// </summary>
        private TitleRule[] Rules =>
            _rules ??=
                LoadRules(LocalRulesFilePath)
                    .Union(LoadRules(CommonRulesFilePath))
                    .ToArray();

        #endregion        
        #region public members

        public string GetCommonRulesFilePath() => Path.Combine(_commonRulesDir, "Rules.ini");

        public string GetLocalRulesFilePath() => Path.Combine(_localRulesDir, "Rules.ini");

        #endregion

        #region [Constructor]

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="commonRulesDir">Specify the directory of all user's rules file.</param>
        /// <param name="localRulesDir">Specify the directory of the current user's rules file.</param>
        /// <param name="jumpListRecentFileRetriever">Specify the <seealso cref="JumpListRecentFileRetriever"/> to be used to get recent file.</param>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        #endregion

        #region IDocumentRetreiver

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_threadLocker)
            {
                if (Rules == null)
                    return null;

                // A non-null cached result is returned as it stands, before any rule is evaluated.
                var cachedDocumentInfo = _recentFileCache.GetOrClearFromCache(application);
                if (cachedDocumentInfo != null)
                    return cachedDocumentInfo;

                foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName,
                    StringComparison.InvariantCultureIgnoreCase)))
                {
                    string groupName = "";
                    string documentName = "";
                    // With a title replacement, the group name is the whole title with each match
                    // replaced; a title that does not match skips this rule. Example: title
                    // "Report.docx - Word", pattern "^(.*) - Word$", replacement "$1" gives
                    // "Report.docx".
                    if (rule.TitleReplacement != null)
                    {
                        // primary regex for creating group name and document name
                        if (!TryGetMatch(application.WindowTitle, rule.TitlePattern,
                                rule.TitleReplacement,
                                out string windowMatchGroupName))
                            continue;

                        groupName = windowMatchGroupName;
                    }
                    else
                    {
                        // Without a replacement, the first capture group that is non-empty after
                        // trimming becomes the group name. With no match, groupName stays empty
                        // and the check further down moves on to the next rule.
                        var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        if (match.Success && match.Groups.Count >= 2)
                        {
                            // skip first match, because it's equal to entire window title
                            for (int index = 1; index < match.Groups.Count; index++)
                            {
                                groupName = match.Groups[index].ToString().Trim();
                                if (!string.IsNullOrEmpty(groupName))
                                    break;
                            }
                        }
                    }

                    if (rule.DocumentPattern != null)
                    {
                        // When the document replacement does not match, the whole rule is skipped,
                        // even if a group name was already found.
                        if (rule.DocumentReplacement != null)
                        {
                            // full match
                            if (!TryGetMatch(application.WindowTitle, rule.DocumentPattern,
                                    rule.DocumentReplacement,
                                    out string windowTitleDocumentName))
                                continue;

                            documentName = windowTitleDocumentName;
                        }
                        else
                        {
                            // Unlike the replacement branch, a failed match here leaves
                            // documentName empty but still lets the rule produce a result.
                            var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                // skip first match, because it's equal to entire window title
                                for (int index = 1; index < match.Groups.Count; index++)
                                {
                                    documentName = match.Groups[index].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName))
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // skip window title pattern, use value from primary regex
                        documentName = groupName;
                    }

                    // Only a non-empty group name produces a result; otherwise the loop tries the
                    // next matching rule.
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        if (_jumpListRecentFileRetriever.IsEnabled)
                        {
                            // if we have full match for recent jump list file, replace document name group
                            // otherwise just show recent file name
                            var (path, exactMatch) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId.Value);
                            var docInfo = new DocumentInfo
                            {
                                DocumentGroupName = groupName,
                                DocumentName = path ?? documentName,
                                DocumentType = "CustomTitle"
                            };

                            // Only exact matches are cached, so a non-exact result is returned
                            // uncached and the jump list is queried again on the next call.
                            if (exactMatch)
                            {
                                // An exact match without a path is returned uncached until the
                                // cache's retry check returns true. After that, it is cached with
                                // the title-derived document name.
                                if (path is null &&
                                    !_recentFileCache.CheckJumpListFileRetryExceeded(true))
                                {
                                    // File has not been found in JumpList yet, let's retry
                                    return docInfo;
                                }

                                _recentFileCache.Cache(application, docInfo);
                            }

                            return docInfo;                            
                        }                        

                        // With the jump-list retriever disabled, every successful result is
                        // cached.
                        var docInfo2 = new DocumentInfo
                        {
                            DocumentGroupName = groupName,
                            DocumentName = documentName, 
                            DocumentType = "CustomTitle"
                        };
                        _recentFileCache.Cache(application, docInfo2);
                        return docInfo2;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Regex.Replace calls the evaluator once per match, so the counter tells whether anything
        /// matched. The result keeps unmatched text and expands replaceBy for each match. Example:
        /// "a - b" with "- b" and "x" gives "a x" and true.
        /// </summary>
        private bool TryGetMatch(string search, string expression, string replaceBy, out string result)
        {
            int i = 0;
            result = Regex.Replace(search, expression, m =>
            {
                i++;
                return m.Result(replaceBy);
            });
            return i > 0;
        }

        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            // Taking the lock keeps the watcher from being torn down while another call is using
            // it.
            lock (_threadLocker)
            {
                DisposeLocalRulesFileWatcher();
            }
        }

        #endregion

        #region [File Watcher]

        private void InitLocalRulesFileWatcher()
        {
            try
            {
                // Any earlier watcher is released first, so only one Changed subscription exists.
                DisposeLocalRulesFileWatcher();
                
                _fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _fileWatcher.Start();
                _fileWatcher.Changed += LocalRulesFileWatcherChanged;
                
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; rules still load, but edits to the local file
                // then go unnoticed.
                ApplicationLog.WriteError(ex);
            }
        }

        private void DisposeLocalRulesFileWatcher()
        {
            if (_fileWatcher != null)
            {
                // Setting the field to null below makes repeated calls, such as a second Dispose,
                // do nothing.
                _fileWatcher.Changed -= LocalRulesFileWatcherChanged;
                _fileWatcher.Stop();
                _fileWatcher = null;
            }
        }

        private void LocalRulesFileWatcherChanged(object sender, EventArgs args)
        {
            lock (_threadLocker)
            {
                // Only the rules are dropped; the paths and the watcher stay, so a reload does not
                // create a new watcher.
                _rules = null;
            }    
        }

        #endregion

        #region [Functional - Parse Rules]

        private static TitleRule[] LoadRules(string path)
        {
            string content = null;

            TitleRule[] DoParseRules()
            {
                // Lines are split on Environment.NewLine. Lines starting with "#" are dropped, as
                // are lines whose first tab is missing or at position 0. Columns read: 0 process,
                // 1 title pattern, 4 document pattern, 6 document replacement, 7 title
                // replacement. Example: "word\t^(.*)$" gives only ProcessName and TitlePattern.
                return content.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
                    .Where(r => !(r.StartsWith("#")) && r.IndexOfAny(['\t']) > 0)
                    .Select(r => r.Split('\t'))
                    .Select(r => new TitleRule
                    {
                        ProcessName = r[0].Trim(),
                        TitlePattern = r[1].Trim(),
                        DocumentPattern = GetTrimmedPart(r, 4),
                        TitleReplacement = GetTrimmedPart(r, 7),
                        DocumentReplacement = GetTrimmedPart(r, 6)
                    })
                    .ToArray();
            }

            try
            {
                // Starting from an empty string means a missing file parses to an empty array
                // instead of failing.
                content = "";
                // The existence check and the read both run inside IOHelper's retry wrapper.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                    {
                        content = File.ReadAllText(path, Encoding.UTF8);
                    }
                });
                return DoParseRules();
            }
            catch (Exception exception)
            {
                // Any read or parse error yields an empty rule set, so one bad file still lets the
                // other file's rules load.
                ApplicationLog.WriteError(exception);
                return new TitleRule[0];
            }
        }

        /// <summary>
        /// Returns the trimmed part at the specified index, or null if it is missing or empty.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static string GetTrimmedPart(string[] rule, int index)
        {
            // A short line simply lacks its optional columns, and a whitespace-only cell trims to
            // empty and also returns null.
            if (rule.Length <= index)
                return null;

            var match = rule[index]?.Trim();
            if (match == null)
                return null;

            if (string.IsNullOrEmpty(match))
                return null;

            return match;
        }

        #endregion
    }
}
