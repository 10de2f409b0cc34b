/*
 * Watches one file and raises Changed when that file is changed, created, deleted or renamed, or
 * when its directory is renamed while the file exists under the new name. Start builds two
 * FileSystemWatcher instances: one on the file's directory, filtered to its name, and one on the
 * grandparent directory for renames. Stop disposes both, and Start calls Stop first, so calling
 * Start again restarts watching. Start, Stop and the file handler share syncRoot, and the file
 * handler ignores events once watcherFile is null.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        public const string CommentIndicator = "#";

        private readonly object syncRoot = new object();

        /// <summary>
        /// Starts with an empty handler so RaiseChanged can invoke it without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };

        private FileSystemWatcher watcherFile;
        private FileSystemWatcher watcherDirectory;
        private readonly string path;
        private readonly string filter;
        private readonly string watchedDirectory;
        private readonly string grandparentDirectory;

        /// <summary>
        /// For a path such as C:\a\b\title.txt, filter becomes title.txt, watchedDirectory becomes
        /// C:\a\b and grandparentDirectory becomes C:\a.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            this.path = path;
            this.filter = Path.GetFileName(path);
            this.watchedDirectory = Path.GetDirectoryName(path);
            this.grandparentDirectory = Path.GetDirectoryName(this.watchedDirectory);
        }

        public void Start()
        {
            // The lock is reentrant for the same thread, so the nested Stop call below can take it
            // again without blocking.
            lock (syncRoot)
            {
                try
                {
                    // let's first stop the watchers
                    this.Stop();

                    // file watcher
                    watcherFile = new FileSystemWatcher(watchedDirectory, filter);
                    watcherFile.IncludeSubdirectories = false;
                    watcherFile.Changed += FileSystemWatcherEvent;
                    watcherFile.Created += FileSystemWatcherEvent;
                    watcherFile.Deleted += FileSystemWatcherEvent;
                    watcherFile.Renamed += FileSystemWatcherEvent;
                    watcherFile.EnableRaisingEvents = true;

                    // directory watcher
                    watcherDirectory = new FileSystemWatcher(grandparentDirectory);
                    watcherDirectory.IncludeSubdirectories = false;
                    watcherDirectory.Renamed += DirectoryFileSystemWatcherEvent;
                    watcherDirectory.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // Errors are logged and swallowed; if creating the directory watcher throws,
                    // the file watcher enabled just before it keeps running.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                // file watcher
                if (watcherFile != null)
                {
                    // Events are switched off before the handlers are detached and the watcher is
                    // disposed.
                    watcherFile.EnableRaisingEvents = false;
                    watcherFile.Changed -= FileSystemWatcherEvent;
                    watcherFile.Created -= FileSystemWatcherEvent;
                    watcherFile.Deleted -= FileSystemWatcherEvent;
                    watcherFile.Renamed -= FileSystemWatcherEvent;
                    watcherFile.Dispose();
                    watcherFile = null;
                }

                if (watcherDirectory != null)
                {
                    watcherDirectory.EnableRaisingEvents = false;
                    watcherDirectory.Renamed -= DirectoryFileSystemWatcherEvent;
                    watcherDirectory.Dispose();
                    watcherDirectory = null;
                }
            }
        }

        private void FileSystemWatcherEvent(object sender, FileSystemEventArgs e) 
        {
            lock (syncRoot)
            {
                // Paths are compared case-insensitively, and a null watcherFile means Stop has
                // run, so events that arrive late are dropped.
                if (watcherFile != null && String.Compare(e.FullPath, this.path, StringComparison.InvariantCultureIgnoreCase) == 0)
                    this.RaiseChanged();
            }
        }

        private void DirectoryFileSystemWatcherEvent(object sender, RenamedEventArgs e)
        {
            // Fires when the watched directory is renamed away or something is renamed to its
            // name, provided the file exists under the new name; unlike the file handler, this
            // handler takes no lock.
            if (
                (String.Compare(e.OldFullPath, watchedDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, filter))) ||
                (String.Compare(e.FullPath, watchedDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, filter))) ||
                (String.Compare(e.OldFullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
                )
                this.RaiseChanged();
        }

        private void RaiseChanged() 
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
