/*
 * Lets callers watch single files for creation and deletion while sharing one FileSystemWatcher
 * per parent folder. WatchFile resolves the file's parent, reuses or creates that folder's
 * watcher, and adds a Callback to the folder's set. The watcher raises FileCreated or FileDeleted
 * for file name changes anywhere in that folder. Those handlers look the folder up again and offer
 * the event to every Callback registered there, and each Callback fires only for its own file. All
 * three paths share m_watchers under its lock, and Dispose stops every watcher and empties it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace            Harmony.Grounds.FileSystem
{
    /// <summary>
    /// Groups file watches by their parent directory, so that every watched file of the same folder is
    /// served by a single <see cref="FileSystemWatcher"/> that dispatches the notifications to the
    /// callbacks registered for that folder.
    /// </summary>
    /// <seealso cref="IDisposable" />
    public sealed class FileWatcher : IDisposable
    {
        /// <summary>
        /// Keyed by the parent Folder, whose equality is its full path plus its type, so two files
        /// in the same folder land on one entry; the set gains one Callback per WatchFile call.
        /// </summary>
        private readonly Dictionary<Folder, (FileSystemWatcher watcher, HashSet<Callback> notifications)>  m_watchers;


        /// <summary>
        /// Initializes a new instance of the <see cref="FileWatcher"/> class.
        /// </summary>
        public                                  FileWatcher()
        {
            m_watchers              = new Dictionary<Folder, (FileSystemWatcher, HashSet<Callback>)>();
        }


        /// <summary>
        /// Releases managed and unmanaged resources used by this <see cref="FileWatcher"/>
        /// </summary>
        public void                             Dispose()
        {
            lock (m_watchers)
            {
                foreach ((FileSystemWatcher watcher, var _) in m_watchers.Values)
                {
                    watcher.Dispose();
                }

                m_watchers.Clear();
            }
        }


        /// <summary>
        /// Watches a File and notifies the <see cref="FileWatcher"/> when it is either created or deleted.
        /// </summary>
        /// <param name="target">The file you wish to watch for events on</param>
        /// <param name="OnCreate">Callback called when the target gets created</param>
        /// <param name="OnDelete">Callback called when the target gets deleted</param>
        /// <returns>Error codes</returns>
        /// <seealso cref="AAOK"/>
        /// <seealso cref="AAERROR_INVALID_PARAM"/>
        /// <seealso cref="AAERROR_NOT_FOUND"/>
        public Result<_>                        WatchFile(File target, Action<File> OnCreate,
                                                            Action<File> OnDelete)
        {
            // A path that does not exist yet passes this check, so a future creation can be
            // watched; only an existing directory is rejected.
            if (target.Exists() && target.IsFolder())
            {
                return Error.AAERROR_INVALID_PARAM;
            }

            // When Dirname fails, for instance on a root path with no parent, its error is
            // returned unchanged and nothing is registered.
            return target.Dirname().Match(
                        parent =>
                        {
                            lock (m_watchers)
                            {
                                if (m_watchers.TryGetValue(parent, out var callbacksPair))
                                {
                                    // Callback has no equality override, so the set compares by
                                    // reference: calling WatchFile twice for the same file keeps both
                                    // entries, and both fire.
                                    callbacksPair.notifications.Add(new Callback(target, OnCreate, OnDelete));
                                }
                                else
                                {
                                    var watcher             = new FileSystemWatcher(parent.Path);
                                    var notifications       = new HashSet<Callback>
                                    {
                                        new Callback(target, OnCreate, OnDelete)
                                    };
                                    // FileName limits notifications to file name changes, which covers
                                    // the creation and deletion events subscribed below.
                                    watcher.NotifyFilter    = NotifyFilters.FileName;
                                    watcher.Created         += FileCreated;
                                    watcher.Deleted         += FileDeleted;
                                    // Events start flowing only once this is set, after both handlers
                                    // are attached.
                                    watcher.EnableRaisingEvents = true;

                                    m_watchers.Add(parent, (watcher, notifications));
                                }

                                Logger.INF($"New file watcher now listening on directory [{parent}] " +
                                        $"(file {target})");
                                return Error.AAOK;
                            }
                        },
                        error => error);
        }


        private void                            FileCreated(object sender,
                                                            FileSystemEventArgs fileEvent)
        {
            // The event path is rebuilt into a File so that its Dirname gives the same Folder key
            // WatchFile stored; for example, creating /data/app/b.txt looks up /data/app.
            var target                              = new File(fileEvent.FullPath);
            var maybeParentFolder                   = target.Dirname();

            if (maybeParentFolder.Ok())
            {
                lock (m_watchers)
                {
                    if (m_watchers.TryGetValue(maybeParentFolder.Value, out (FileSystemWatcher watcher,
                                            HashSet<Callback> notifications) watchers))
                    {
                        // Every callback of the folder is offered the event; with a watch on
                        // /data/app/a.txt, creating b.txt reaches that Callback, which compares the
                        // paths and stays silent.
                        foreach (var callback in watchers.notifications)
                        {
                            callback.CallbackCreate(target);
                        }
                    }
                    else
                    {
                        Logger.ERR($"For some reasons, the file [{target}] got modified but the notification isn't attached to " +
                                    "any watcher ! (this should never happen)");
                        return;
                    }
                }
            }
            else
            {
                Logger.ERR($"Failure in retrieving the dirname of created file [{target}], the procedure " +
                            $"returned the following result: {maybeParentFolder.Error})");
            }
        }


        private void                            FileDeleted(object sender,
                                                            FileSystemEventArgs fileEvent)
        {
            // Mirrors FileCreated, but dispatches to CallbackDelete instead.
            var target                              = new File(fileEvent.FullPath);
            var maybeParentFolder                   = target.Dirname();

            if (maybeParentFolder.Ok())
            {
                lock (m_watchers)
                {
                    if (m_watchers.TryGetValue(maybeParentFolder.Value, out (FileSystemWatcher watcher,
                                            HashSet<Callback> notifications) watchers))
                    {
                        foreach (var callback in watchers.notifications)
                        {
                            callback.CallbackDelete(target);
                        }
                    }
                    else
                    {
                        Logger.ERR($"For some reasons, the file [{target}] got modified but the notification isn't attached to any " +
                                    "watcher ! (this should never happen)");
                        return;
                    }
                }
            }
            else
            {
                Logger.ERR($"Failure in retrieving the dirname of deleted file [{target}], the procedure " +
                            $"returned the following result: {maybeParentFolder.Error})");
            }
        }


        /// <summary>
        /// Pairs a watched file with its optional create and delete actions, and narrows the
        /// folder-wide events down to that one file.
        /// </summary>
        private sealed class Callback
        {
            private readonly File       m_target;
            private readonly Action<File>? m_onCreate;
            private readonly Action<File>? m_onDelete;


            public                          Callback(File target, Action<File>? OnCreate,
                                                            Action<File>? OnDelete)
            {
                m_target                    = target;
                m_onCreate                  = OnCreate;
                m_onDelete                  = OnDelete;
            }


            public void                     CallbackCreate(File target)
            {
                // The event is ignored when the path differs or no action was given, so passing
                // null for OnCreate turns off creation notices for this entry.
                if (target == m_target && m_onCreate != null)
                {
                    m_onCreate(target);
                }
            }


            public void                     CallbackDelete(File target)
            {
                if (target == m_target && m_onDelete != null)
                {
                    m_onDelete(target);
                }
            }
        }
    }
}
