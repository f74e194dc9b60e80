/*
 * Provides process-wide file logging and the locks used around it. SingleLock wraps a one-slot
 * SemaphoreSlim plus a count of held acquisitions. ScopeLock takes such a lock when built and
 * gives it back on Dispose, and Logger uses both to serialize writes to its log file. Logger is a
 * singleton: Initialize opens a dated file, and each file-level method formats one line and passes
 * it to Write, which first rotates to a new file when the day has changed. The SYS methods instead
 * forward to an optional Microsoft.Extensions.Logging logger.
 */
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using Harmony.Grounds.FileSystem;
using Microsoft.Extensions.Logging;
using Harmony.Application;
using File = Harmony.Grounds.FileSystem.File;

namespace Harmony.Grounds
{
    /// <summary>
    /// Represents a <see cref="ILockable"/> object which uses a <see cref="SemaphoreSlim"/> lock with a single increment/decrement allowed
    /// </summary>
    public sealed class SingleLock : ILockable, IDisposable
    {
        /// <summary>
        /// Lock instance used to control the locking/unlocking process
        /// </summary>
        private readonly SemaphoreSlim m_lock;

        /// <summary>
        /// Internal lock protecting the lock/unlock counter
        /// </summary>
        private readonly object m_internalLock;

        /// <summary>
        /// Counter which handles the lock/unlock count
        /// </summary>
        private int m_counter;

        /// <summary>
        /// Instantiates a new object of type <see cref="SingleLock"/>
        /// </summary>
        public SingleLock()
        {
            // An initial count of 1 lets one holder in at a time. No maximum is given, so each
            // Release adds a slot, and m_counter is what keeps Unlock from raising the count above
            // 1.
            m_lock = new SemaphoreSlim(1);
            m_internalLock = new object();
            m_counter = 0;
        }

        /// <inheritdoc/>
        public void Lock()
        {
            // The semaphore has no owner, so the lock is not reentrant: a second Lock from the
            // same thread blocks until some thread calls Unlock, and any thread may release it.
            try
            {
                m_lock.Wait();
                lock (m_internalLock)
                {
                    // Counts only successful acquisitions; Unlock reads it to know whether there
                    // is anything to release.
                    m_counter++;
                }
            }
            catch (System.ObjectDisposedException)
            {
                /* Semaphore is already disposed of, just do nothing since there is no lock to apply given that the object is disposed of */
            }
        }

        /// <inheritdoc/>
        public void Unlock()
        {
            lock (m_internalLock)
            {
                // With nothing held the call does nothing, so an extra Unlock cannot open a second
                // slot.
                if (m_counter > 0)
                {
                    try
                    {
                        m_lock.Release();
                        // Decremented only after Release returned, so a disposed semaphore takes
                        // the reset path below instead.
                        m_counter--;
                    }
                    catch (System.ObjectDisposedException)
                    {
                        /* If the object is already disposed of, then there is no need to unlock, as such just reset the counter */
                        m_counter = 0;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public bool TryLock(int timeout = 0)
        {
            // Any negative timeout becomes -1, which SemaphoreSlim.Wait treats as waiting forever.
            // 0 tries once without blocking, so TryLock(-5) waits like Lock while TryLock()
            // returns at once.
            if (timeout < 0)
            {
                timeout = -1;
            }
            bool success;
            try
            {
                success = m_lock.Wait(timeout);
                if (success == true)
                {
                    lock (m_internalLock)
                    {
                        m_counter++;
                    }
                }
            }
            catch (System.ObjectDisposedException)
            {
                /* Semaphore is already disposed of, just do nothing since no locking is required, and return false */
                success = false;
            }

            return success;
        }

        /// <inheritdoc/>
        public bool IsLocked()
        {
            // A zero count means a holder is inside; the answer is a snapshot that another thread
            // can change right after it returns.
            return (m_lock.CurrentCount == 0);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Release comes before disposal so a thread waiting in Lock or TryLock is let in
            // rather than left waiting. An exception here, such as on a second Dispose, is
            // ignored.
            try
            {
                /* Avoid deadlocking the application due to disposing a semaphore being hold */
                m_lock.Release();
            }
            catch { }
            m_lock.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Represents a type which performs automatic resource unlock when it goes out of scope
    /// </summary>
    public sealed class ScopeLock : IDisposable
    {
        /// <summary>
        /// Lock to unlock when out of scope
        /// </summary>
        private readonly ILockable m_lock;

        /// <summary>
        /// Instantiates a new object of type <see cref="ScopeLock"/>
        /// </summary>
        /// <param name="lockInstance">An instance to lock</param>
        public ScopeLock(ILockable lockInstance)
        {
            /* Instantiate the lock */
            m_lock = lockInstance;
            // Blocks until the lock is free, so a ScopeLock created in a using statement holds the
            // lock until that block ends.
            m_lock.Lock();
        }

        /// <summary>
        /// Runs when the using block ends, including when an exception leaves it, so the lock is
        /// given back on every exit path.
        /// </summary>
        public void Dispose()
        {
            m_lock.Unlock();
        }
    }

    /// <summary>
    /// Represents S4 global logger
    /// </summary>
    public sealed class Logger : IDisposable
    {
        /// <summary>
        /// Defines the timestamp format to be forced when retrieving the day and current string from the C# Core library
        /// </summary>
        private const string m_logTimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Static logger
        /// </summary>
        private static readonly SingletonInstance<Logger> m_instance = new SingletonInstance<Logger>(() => { return new Logger(); });

        /// <summary>
        /// Returns a reference to the singleton instance
        /// </summary>
        public static Logger Instance
        {
            get
            {
                return m_instance.Value;
            }
        }

        /// <summary>
        /// Returns the path of the logfile
        /// </summary>
        public static string Path
        {
            get
            {
                // Empty until Initialize has run; after a rotation it names the new day's file.
                return Instance.m_path;
            }
        }

        /// <summary>
        /// Defines the app's name of the logger
        /// </summary>
        private readonly string m_appName;

        /// <summary>
        /// Defines the logfile's path of the logger
        /// </summary>
        private string m_path;

        /// <summary>
        /// Defines the logger's internal lock to ensure thread-safe write operations
        /// </summary>
        private readonly SingleLock m_lock;

        /// <summary>
        /// Defines the logfile's file stream handler
        /// </summary>
        private FileStream? m_logfile;

        /// <summary>
        /// Defines the logfactory used to send messages to the system logger
        /// </summary>
        private ILoggerFactory? m_loggerFactory;

        /// <summary>
        /// Defines the fallback log emitter
        /// </summary>
        private ILogger? m_systemLogfile;

        /// <summary>
        /// Defines the current day stored by the logger, to handle day-by-day rotation
        /// </summary>
        private int m_currentDay;

        /// <summary>
        /// Instantiates a new object of type <see cref="Logger"/>
        /// </summary>
        private Logger()
        {
            /* Retrieve the executable */
            var app = System.Reflection.Assembly.GetEntryAssembly();
            // Either the entry assembly or its name can be missing; both cases fall back to
            // "unknown", which then appears in the log file name.
            if (app != null)
            {
                /* Get the app name */
                var filename = app.GetName();
                if (filename != null && filename.Name != null)
                {
                    m_appName = filename.Name!;
                }
                else
                {
                    m_appName = "unknown";
                }
            }
            else
            {
                m_appName = "unknown";
            }

            // Nothing is opened here; until Initialize runs, Write finds no stream and drops every
            // entry.
            m_path = string.Empty;
            m_lock = new SingleLock();
            m_logfile = null;
            m_loggerFactory = null;
            m_systemLogfile = null;
        }

        /// <summary>
        /// Flushes and closes the log file, disposes the logger factory and the lock, then disposes
        /// the singleton holder. It also passes the holder a factory for a new Logger together with
        /// the private ResetKey value. Any later write through this instance finds no open file and
        /// is dropped.
        /// </summary>
        public void Dispose()
        {
            if (m_logfile != null)
            {
                m_logfile.Flush();
                m_logfile.Close();
                m_logfile.Dispose();
                m_logfile = null;
            }

            if (m_loggerFactory != null)
            {
                m_loggerFactory.Dispose();
                m_loggerFactory = null;
            }

            m_lock.Dispose();
            m_instance.Dispose();
            m_instance.Reset(() => { return new Logger(); }, ResetKey.Key);
        }

        /// <summary>
        /// Initializes the underlying logfileof the <see cref="Logger"/>
        /// </summary>
        /// <param name="path">Path to the logfile, <c>nullptr</c> to give the default path as <c>$PROGDATA//CalmeZo/Logs</c></param>
        public void Initialize(string? path)
        {
            // Only a call made while no file is open has effect; a later call, even with another
            // path, keeps the current file until Dispose or rotation closes it.
            if (m_logfile == null)
            {
                /* If nullptr, use the default log path */
                if (path == null)
                {
                    // Without a path, a fixed Logs folder under the machine-wide application data
                    // folder is used and created. A given path is not created, so the FileStream
                    // below throws if that folder does not exist.
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalmeZo", "Logs");
                    Directory.CreateDirectory(path);
                }

                /* Build the path to the file */
                string logDate = DateTime.Now.ToString("yyyy-MM-dd");
                // Names the file by local date and application name, as
                // <folder>/<yyyy-MM-dd>_<app>.log; the date part is what keeps each day's file
                // apart.
                m_path = $"{path}/{logDate}_{m_appName}.log";

                // Append keeps what was logged earlier the same day, and FileShare.Read lets other
                // processes read the file while it stays open for writing.
                m_logfile = new FileStream(m_path!, FileMode.Append, FileAccess.Write, FileShare.Read);
                // Stored as the day of the year, which RotateIfRequired compares with the current
                // one before every write.
                m_currentDay = DateTime.Now.DayOfYear;
            }
        }

        /// <summary>
        /// Sets a system logger for fall-back internalization
        /// </summary>
        /// <param name="logger">Logger to fall-back on</param>
        public void SetSystemLogger(ILogger<Harmony.Application.Service> logger)
        {
            // Taken under the same lock as file writes, so the swap does not overlap a write that
            // holds it.
            using (new ScopeLock(m_lock))
            {
                m_systemLogfile = logger;
            }
        }

        public void AttachToSystemLogs<T>(string logName, string sourceName)
        {
        }

        /// <summary>
        /// When the day of year differs from the stored one, closes the current file and compresses
        /// it to the same path plus .gz, deleting the original on success. It then opens a file for
        /// the new date in the same folder, whatever Compress reported. If the file no longer
        /// exists or its folder cannot be resolved, nothing changes and the check repeats on the
        /// next write.
        /// </summary>
        private void RotateIfRequired()
        {
            if (m_logfile != null)
            {
                // Checked before taking the lock so the usual case of an unchanged day costs no
                // locking.
                if (m_currentDay == DateTime.Now.DayOfYear)
                {
                    /* Already today, so no need to rotate */
                    return;
                }

                // Initialize, called at the end of this block, takes no lock itself. Because
                // SingleLock is not reentrant, a locking Initialize here would block forever.
                using (new ScopeLock(m_lock))
                {
                    File logfile = new File(m_path!);
                    // Another writer may have rotated while this one waited for the lock
                    if (m_currentDay != DateTime.Now.DayOfYear && logfile.Exists() == true)
                    {
                        /* Retrieve the directory of the current logfile */
                        Result<Folder> logfolder = logfile.Dirname();
                        if (logfolder.Ok() == true)
                        {
                            File outputFile = new File(logfile.Path + ".gz");

                            /* Flush and close the file */
                            m_logfile.Flush();
                            m_logfile.Close();
                            // Cleared before Initialize because Initialize opens a file only while
                            // m_logfile is null.
                            m_logfile = null;

                            logfile.Compress(outputFile, removeAfterCompression: true).Err();

                            /* Re-initialize to the new log path */
                            Initialize(logfolder.Value.Path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a sequence of bytes to the underlying logfile
        /// </summary>
        /// <param name="entry">Log entry to write</param>
        private void Write(ref byte[] entry)
        {
            /* Make sure the log instance is available */
            RotateIfRequired();

            // Null before Initialize and after Dispose; the entry is then dropped without any
            // error.
            if (m_logfile != null)
            {
                using (new ScopeLock(m_lock))
                {
                    m_logfile.Write(entry, 0, entry.Length);
                    // Flushed after every entry so each line reaches the operating system even if
                    // the process stops right after logging.
                    m_logfile.Flush();
                }
            }
        }

        /// <summary>
        /// Writes a message to the system logger
        /// </summary>
        /// <param name="level">Severity of the message to write</param>
        /// <param name="message">Message to write</param>
        /// <param name="eventID">Identifier of the event</param>
        /// <param name="exception">Exception associated with the message</param>
        private void WriteSyslog(LogLevel level, string message, EventId eventID, Exception? exception)
        {
            // Without a logger set through SetSystemLogger the SYS methods do nothing, and nothing
            // is written to the file instead.
            if (m_systemLogfile != null)
            {
                // The formatter returns the message unchanged, so the exception is not added to
                // the text and travels only in the exception argument.
                m_systemLogfile.Log(level, eventID, message, exception, (state, ex) => { return state; });
            }
        }

        /// <summary>
        /// Logs a message to the underlying logfile at debug level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void DEV(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            // Each entry is one UTF-8 line made of these parts in order: the fixed leading text,
            // local time in m_logTimestampFormat, the level tag, then the calling member, source
            // file and line filled in by the Caller attributes. The content and a CRLF come last.
            // The six file-level methods differ only in the tag.
            Encoding encoding = System.Text.Encoding.UTF8;
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [DEV] #({function}()->{filePath}:{line})# {content}\r\n");
            // Goes through the singleton, so logging before Initialize creates the Logger but
            // writes nothing.
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Logs a message to the underlying logfile at debug level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void DBG(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            Encoding encoding = System.Text.Encoding.UTF8;
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [DBG] #({function}()->{filePath}:{line})# {content}\r\n");
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Logs a message to the underlying logfile at info level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void INF(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            Encoding encoding = System.Text.Encoding.UTF8;
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [INF] #({function}()->{filePath}:{line})# {content}\r\n");
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Logs a message to the underlying logfile at warning level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void WRN(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            Encoding encoding = System.Text.Encoding.UTF8;
            // JSONFile reports missing files and unresolved paths at this level.
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [WRN] #({function}()->{filePath}:{line})# {content}\r\n");
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Logs a message to the underlying logfile at error level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void ERR(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            Encoding encoding = System.Text.Encoding.UTF8;
            // JSONFile reports values and arrays that cannot be converted at this level.
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [ERR] #({function}()->{filePath}:{line})# {content}\r\n");
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Logs a message to the underlying logfile at emergency level
        /// </summary>
        /// <param name="content">Bytes to write to the log at the specified level</param>
        /// <param name="filePath">File path at which the log comes from</param>
        /// <param name="function">Function at which the log comes from</param>
        /// <param name="line">Line of the code at which the log comes from</param>
        public static void EMG(string content, [CallerFilePath] string filePath = "", [CallerMemberName] string function = "", [CallerLineNumber] int line = 0)
        {
            Encoding encoding = System.Text.Encoding.UTF8;
            // Tagged EMG in the file, whereas SYSEMG sends the matching system entry as
            // LogLevel.Critical.
            byte[] toWrite = encoding.GetBytes($"1730194053.644895258 [057|0x4ABB17] {DateTime.Now.ToString(m_logTimestampFormat)} [EMG] #({function}()->{filePath}:{line})# {content}\r\n");
            Instance.Write(ref toWrite);
        }

        /// <summary>
        /// Sends a log message at trace level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSDEV(string content, Exception? exception = null, EventId id = default(EventId))
        {
            // Mapped to LogLevel.Trace; none of the SYS methods touch the log file or take the
            // write lock.
            Instance.WriteSyslog(LogLevel.Trace, content, id, exception);
        }

        /// <summary>
        /// Sends a log message at debug level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSDBG(string content, Exception? exception = null, EventId id = default(EventId))
        {
            Instance.WriteSyslog(LogLevel.Debug, content, id, exception);
        }

        /// <summary>
        /// Sends a log message at info level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSINF(string content, Exception? exception = null, EventId id = default(EventId))
        {
            Instance.WriteSyslog(LogLevel.Information, content, id, exception);
        }

        /// <summary>
        /// Sends a log message at warning level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSWRN(string content, Exception? exception = null, EventId id = default(EventId))
        {
            Instance.WriteSyslog(LogLevel.Warning, content, id, exception);
        }

        /// <summary>
        /// Sends a log message at error level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSERR(string content, Exception? exception = null, EventId id = default(EventId))
        {
            Instance.WriteSyslog(LogLevel.Error, content, id, exception);
        }

        /// <summary>
        /// Sends a log message at critical level to the system logger
        /// </summary>
        /// <param name="content">Content of the message</param>
        /// <param name="exception">Exception associated with the message</param>
        /// <param name="id">UUID of the message</param>
        public static void SYSEMG(string content, Exception? exception = null, EventId id = default(EventId))
        {
            Instance.WriteSyslog(LogLevel.Critical, content, id, exception);
        }

        /// <summary>
        /// Defines the key required to reset the singleton instance
        /// </summary>
        private enum ResetKey : int
        {
            /// <summary>
            /// The only value, passed by Dispose to the singleton holder's Reset; being private,
            /// only Logger can name it.
            /// </summary>
            Key = 0
        }
    }
}
