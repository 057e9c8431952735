using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Remembers the document of the last window, and how often the jump list was asked for it
    /// without an answer.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private ApplicationInfo application;
        private DocumentInfo documentInfo;
        private int jumpListFileRetries;

        /// <summary>The cached document of the same window; for another window it forgets the last one and its retries.</summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (IsSameWindow(this.application, application))
                return documentInfo;

            this.application = application;
            documentInfo = null;
            jumpListFileRetries = 0;
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            this.application = application;
            this.documentInfo = documentInfo;
        }

        /// <summary>Counts a retry for the current window when asked to; true once more than a few have passed.</summary>
        public bool CheckJumpListFileRetryExceeded(bool countRetry)
        {
            if (countRetry)
                jumpListFileRetries++;
            return jumpListFileRetries > MaxJumpListFileRetries;
        }

        private static bool IsSameWindow(ApplicationInfo cached, ApplicationInfo application) =>
            cached != null
            && cached.ProcessName == application.ProcessName
            && cached.ProcessId == application.ProcessId
            && cached.WindowTitle == application.WindowTitle;
    }
}
