/*
 * Raises Changed when one file is created, changed, deleted or renamed, or when a rename of its
 * folder moves the file. Two FileSystemWatcher instances are rooted one level above the file's
 * folder: one is filtered to the file name and the other sees every rename. Start replaces any
 * earlier pair and Stop disposes them. Both share a lock with the file-event handler.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object lockObject = new object();
        /// <summary>
        /// Starts as an empty delegate that the remove accessor never takes out, so HandleEvent can
        /// invoke it without a null check.
        /// </summary>
        private EventHandler eventHandler = delegate { };
        private FileSystemWatcher fullPathWatcher;
        private FileSystemWatcher folderWatcher;
        private readonly string path;
        private readonly string fileName;
        private readonly string folderPath;
        private readonly string parentFolderPath;

        public event EventHandler Changed
        {
            add
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                EventHandler currentHandler;
                oldHandler = eventHandler;
                do
                {
                    currentHandler = oldHandler;
                    // Builds the combined delegate from a snapshot and publishes it only if the
                    // field still holds that snapshot. Otherwise it retries with the value another
                    // thread wrote.
                    newHandler = (EventHandler)Delegate.Combine(currentHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref eventHandler, newHandler, currentHandler);
                }
                while (oldHandler != currentHandler);
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                EventHandler currentHandler;
                oldHandler = eventHandler;
                do
                {
                    currentHandler = oldHandler;
                    newHandler = (EventHandler)Delegate.Remove(currentHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref eventHandler, newHandler, currentHandler);
                }
                while (oldHandler != currentHandler);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;

            fileName = Path.GetFileName(path);
            // For C:\a\b\t.txt: fileName t.txt, folderPath C:\a\b, parentFolderPath C:\a.
            folderPath = Path.GetDirectoryName(path);
            // For a file directly under a drive root, parentFolderPath is null, so building the
            // watchers in Start throws and the error is logged.
            parentFolderPath = Path.GetDirectoryName(this.folderPath);
        }

        public void Start()
        {
            lock (lockObject)
            {
                try
                {
                    // Tearing down first lets Start be called again to rebuild the watchers. The
                    // lock is reentrant, so Stop can take it inside this one.
                    Stop();

                    // Because subdirectories are included, the name filter also matches files with
                    // the same name in any subfolder, so the handler compares full paths. Rooting
                    // at the parent puts renames of the file's own folder inside the watched tree.
                    fullPathWatcher = new FileSystemWatcher(parentFolderPath, fileName);
                    folderWatcher = new FileSystemWatcher(parentFolderPath);

                    fullPathWatcher.Changed += FullPathWatcherHandleEvent;
                    fullPathWatcher.Created += FullPathWatcherHandleEvent;
                    fullPathWatcher.Deleted += FullPathWatcherHandleEvent;
                    fullPathWatcher.Renamed += FullPathWatcherHandleEvent;

                    folderWatcher.Renamed += FolderWatcherHandleEvent;

                    fullPathWatcher.IncludeSubdirectories = true;
                    folderWatcher.IncludeSubdirectories = true;

                    fullPathWatcher.EnableRaisingEvents = true;
                    folderWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // Failures, such as a directory that doesn't exist, are only logged, and the
                    // watchers may be left null or not enabled.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (fullPathWatcher != null)
                {
                    fullPathWatcher.EnableRaisingEvents = false;
                    fullPathWatcher.Renamed -= FullPathWatcherHandleEvent;
                    fullPathWatcher.Changed -= FullPathWatcherHandleEvent;
                    fullPathWatcher.Deleted -= FullPathWatcherHandleEvent;
                    fullPathWatcher.Created -= FullPathWatcherHandleEvent;
                    fullPathWatcher.Dispose();
                    fullPathWatcher = null;
                }

                if (folderWatcher != null)
                {
                    folderWatcher.EnableRaisingEvents = false;
                    folderWatcher.Renamed -= FolderWatcherHandleEvent;
                    folderWatcher.Dispose();
                    folderWatcher = null;
                }
            }
        }

        private void FullPathWatcherHandleEvent(object sender, FileSystemEventArgs e)
        {
            lock (lockObject)
            {
                // The null check drops events that arrive after Stop has cleared the watcher. The
                // match ignores case, so C:\A\T.TXT equals c:\a\t.txt.
                if (fullPathWatcher != null && string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    HandleEvent();
                }
            }
        }

        private void FolderWatcherHandleEvent(object sender, RenamedEventArgs e)
        {
            // Fires in three cases: the folder is renamed away and the file exists under the new
            // name, a folder is renamed to the watched folder path and now holds the file, or the
            // file itself is renamed away. Unlike the file handler, this one takes no lock.
            if ((string.Compare(e.OldFullPath, folderPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)))
                || (string.Compare(e.FullPath, folderPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)))
                || (string.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) == 0))
            {
                HandleEvent();
            }
        }

        private void HandleEvent()
        {
            // Runs subscribers synchronously on the watcher's callback thread. When called from
            // the file handler, lockObject is still held.
            eventHandler(this, EventArgs.Empty);
        }
    }
}
