/*
 * Turns raw FileSystemWatcher notifications into filtered, settled events. Each callback is
 * checked against the normalized extension set, then keyed by kind and path, so a burst keeps
 * restarting one one-shot timer and a single event per key fires once the burst goes quiet.
 * Watcher errors instead schedule a delayed rescan that diffs a fresh listing against the previous
 * snapshot, raising Created, Changed and Deleted for the differences and then Resynced. One lock
 * guards the snapshot and timer table, and handlers run outside it on thread-pool timer threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MagicView.Services
{
    /// <summary>
    /// Watches a folder for file events that pass the extension filter, collapses bursts per path
    /// and kind of event into one event after a quiet period, and after a watcher error rescans
    /// the folder and reports the differences against the last snapshot.
    /// </summary>
    public sealed class FolderMonitor : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly object _sync = new object();
        private readonly int _debounceMs;
        private Timer _resyncTimer;
        private readonly HashSet<string> _exts;

        /// <summary>
        /// Maps each path to its length and last-write time, case-insensitively; only the
        /// constructor and Resync replace it, so debounced events leave it untouched and a rescan
        /// compares against the previous rescan or the initial listing.
        /// </summary>
        private Dictionary<string, FileStamp> _snapshot = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds one pending one-shot timer per debounce key, such as "CHG:" plus the full path; an
        /// entry exists only while its quiet period is still running.
        /// </summary>
        private readonly Dictionary<string, Timer> _debounceTimers = new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);

        public event Action<string> Created;
        public event Action<string> Deleted;
        public event Action<string> Changed;
        public event Action<string, string> Renamed;
        public event Action<string> Resynced;

        public FolderMonitor(string folderPath, IEnumerable<string> extensions = null, bool includeSubdirectories = true, int debounceMs = 200)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) throw new ArgumentException("folderPath 不能为空", nameof(folderPath));
            if (!Directory.Exists(folderPath)) throw new DirectoryNotFoundException(folderPath);

            _debounceMs = debounceMs;

            // Extensions are normalized to a leading dot and lower case, so " JPG" becomes ".jpg";
            // blank entries are ignored, and an empty set lets every path pass.
            _exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (extensions != null)
            {
                foreach (var ext in extensions)
                {
                    if (string.IsNullOrWhiteSpace(ext)) continue;
                    var e = ext.Trim();
                    if (!e.StartsWith('.')) e = "." + e;
                    _exts.Add(e.ToLowerInvariant());
                }
            }

            // A 64 KB buffer makes overflows rarer, and an overflow surfaces through Error, which
            // is handled by a rescan. Directory names are watched too, so with no extension filter
            // folder events are reported as well.
            _watcher = new FileSystemWatcher(folderPath)
            {
                Filter = "*.*",
                IncludeSubdirectories = includeSubdirectories,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 64 * 1024
            };

            // Each kind has its own key, so a file created and then deleted or changed within the
            // quiet period reports both events, not only the first.
            _watcher.Created += (_, e) => HandleEvent("NEW:", e.FullPath, () => Created?.Invoke(e.FullPath));
            _watcher.Deleted += (_, e) => HandleEvent("DEL:", e.FullPath, () => Deleted?.Invoke(e.FullPath));
            _watcher.Changed += (_, e) => HandleEvent("CHG:", e.FullPath, () => Changed?.Invoke(e.FullPath));
            _watcher.Renamed += (_, e) =>
            {
                // A rename counts if either name passes the filter, so renaming "a.tmp" to "a.jpg"
                // under a ".jpg" filter is still reported.
                if (PassFilter(e.OldFullPath) || PassFilter(e.FullPath))
                {
                    Debounce("REN:" + e.OldFullPath + "=>" + e.FullPath, () => Renamed?.Invoke(e.OldFullPath, e.FullPath));
                }
            };
            _watcher.Error += (_, __) => ScheduleResync();

            _snapshot = BuildSnapshot(folderPath, includeSubdirectories);
        }

        public void Start() => _watcher.EnableRaisingEvents = true;

        public void Stop() => _watcher.EnableRaisingEvents = false;

        public void Dispose()
        {
            Stop();
            lock (_sync)
            {
                _resyncTimer?.Dispose();
                _resyncTimer = null;
                // Pending debounced events are dropped with the monitor.
                foreach (var timer in _debounceTimers.Values) timer.Dispose();
                _debounceTimers.Clear();
            }

            _watcher.Dispose();
        }

        private void HandleEvent(string kind, string path, Action fire)
        {
            if (!PassFilter(path)) return;
            Debounce(kind + path, fire);
        }

        private void Debounce(string key, Action action)
        {
            lock (_sync)
            {
                if (_resyncTimer == null)
                {
                    _resyncTimer = new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
                }
            }
            DebounceByKey(key, action);
        }

        private void DebounceByKey(string key, Action action)
        {
            lock (_sync)
            {
                // An existing timer is pushed back to a full quiet period: three Changed events
                // for one file 50 ms apart, with the default 200 ms, give one Changed about 200 ms
                // after the third.
                if (_debounceTimers.TryGetValue(key, out var t))
                {
                    t.Change(_debounceMs, Timeout.Infinite);
                }
                else
                {
                    Timer newT = null;
                    // The callback finds its timer by key rather than capturing newT, removes and
                    // disposes it under the lock, then runs the action outside the lock so a slow
                    // handler does not keep other watcher events waiting on _sync.
                    newT = new Timer(_ =>
                    {
                        lock (_sync)
                        {
                            if (_debounceTimers.TryGetValue(key, out var cur))
                            {
                                _debounceTimers.Remove(key);
                                cur.Dispose();
                            }
                        }
                        action();
                    }, null, _debounceMs, Timeout.Infinite);

                    _debounceTimers[key] = newT;
                }
            }
        }

        private void ScheduleResync()
        {
            lock (_sync)
            {
                // Each error replaces any pending rescan, so a run of errors leads to a single
                // rescan 300 ms after the last one.
                _resyncTimer?.Dispose();
                _resyncTimer = new Timer(_ => Resync(), null, 300, Timeout.Infinite);
            }
        }

        private void Resync()
        {
            var folder = _watcher.Path;
            // The listing touches the disk, so it is built outside the lock; only the swap of
            // snapshots is locked.
            var current = BuildSnapshot(folder, _watcher.IncludeSubdirectories);

            Dictionary<string, FileStamp> old;
            lock (_sync)
            {
                old = _snapshot;
                _snapshot = current;
            }

            // These events bypass debouncing and go straight to the handlers, with deletions
            // raised after creations and changes.
            foreach (var (path, stamp) in current)
            {
                if (!old.TryGetValue(path, out var oldStamp))
                {
                    if (PassFilter(path)) Created?.Invoke(path);
                }
                else if (!oldStamp.Equals(stamp) && PassFilter(path))
                {
                    Changed?.Invoke(path);
                }
            }

            foreach (var path in old.Keys)
            {
                if (!current.ContainsKey(path) && PassFilter(path))
                    Deleted?.Invoke(path);
            }

            Resynced?.Invoke(folder);
        }

        private Dictionary<string, FileStamp> BuildSnapshot(string folder, bool recursive)
        {
            var dict = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
            // Subfolders that cannot be read are skipped; otherwise the lazy enumeration would
            // throw inside the loop below. Win32 matching and no skipped attributes keep "*.*"
            // listing every file.
            var opt = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, MatchType = MatchType.Win32, AttributesToSkip = 0 };

            IEnumerable<string> files;
            try
            {
                // If starting the listing throws, an empty snapshot is returned, and the rescan
                // using it then reports every previously known file as deleted.
                files = Directory.EnumerateFiles(folder, "*.*", opt);
            }
            catch
            {
                return dict;
            }

            foreach (var p in files)
            {
                if (!PassFilter(p)) continue;
                // A file that vanishes or cannot be read between listing and FileInfo is left out,
                // so a rescan treats it as absent.
                try
                {
                    var fi = new FileInfo(p);
                    dict[p] = new FileStamp(fi.Length, fi.LastWriteTimeUtc);
                }
                catch { }
            }
            return dict;
        }

        private bool PassFilter(string path)
        {
            // With a filter set, a path without an extension such as "README" is rejected, while
            // "photo.JPG" matches ".jpg" after lowering.
            if (_exts.Count == 0) return true;
            var ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            return _exts.Contains(ext.ToLowerInvariant());
        }

        /// <summary>
        /// Change detection rests only on size and UTC write time, so an edit that keeps both the
        /// same is not reported by a rescan.
        /// </summary>
        private readonly struct FileStamp
        {
            public readonly long Length;
            public readonly DateTime LastWriteUtc;
            public FileStamp(long length, DateTime lastWriteUtc)
            {
                Length = length;
                LastWriteUtc = lastWriteUtc;
            }
            public bool Equals(FileStamp other) =>
                Length == other.Length && LastWriteUtc == other.LastWriteUtc;
        }
    }
}
