/*
 * Keeps the application's settings in a lazily created singleton that merges an appsettings.json
 * beside the program with a per-application appsettings.json under the shared program-data folder,
 * where the latter wins. Reads go through the built IConfiguration, while SetValue writes into a
 * separate JSONFile cache that reaches disk only through CommitChanges. CommitChanges raises the
 * m_updating counter, OnChange resets it when the file reload arrives, and GetValue and GetList
 * wait on it before reading, so a read after a commit does not see stale values. The expected
 * order is SetValue calls, then CommitChanges, then reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Microsoft.Extensions.Configuration;

namespace               Harmony.Application
{
    /// <summary>
    /// <para>Handles the in-memory storage and updating of the configuration file in a safe and up-to-date manner.</para>
    /// <para><warning>
    /// Using this class is required to be efficient, but <i>you must be very cautious when using it to
    /// modify data</i>. The modified data isn't saved on the disk, only in memory. If you lose your
    /// application between memory modifications and the change commit, the data will be lost on restart.
    /// </warning></para>
    /// </summary>
    /// <seealso cref="IDisposable" />
    public sealed class                 Configuration : IDisposable
    {
        private readonly IConfiguration m_configuration;
        private readonly JSONFile       m_cache;
        // Non-zero while on-disk changes are waiting to be retrieved in-memory
        private readonly References     m_updating;
        /// <summary>
        /// Passed to TryWaitZero as the limit a reader waits for a pending reload before returning
        /// AAERROR_TIMEOUT.
        /// </summary>
        private const int               m_updatingWaitTimeout = 1000;

        /// <summary>
        /// The default factory passes a null folder, which the constructor turns into the
        /// program-data location.
        /// </summary>
        private static SingletonInstance<Configuration> m_instance
                                            = new SingletonInstance<Configuration>(() =>
                                            new Configuration(cacheFolder: null));

        /// <summary>Gates access to the singleton instance for the class</summary>
        /// <remarks>
        /// <para>**Beware**: you must invoke method <see cref="SingletonInstance{T}.Reset"/> to free the
        /// class instance before exiting your program or if you plan to change the cache folder, ALWAYS
        /// use <see cref="DefineCacheFolder"/> instead!</para>
        /// </remarks>
        /// <value>Singleton entry point</value>
        public static Configuration Instance => m_instance.Value;


        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class.
        /// </summary>
        /// <param name="cacheFolder">Absolute or relative path to the folder containing the configuration
        /// file, or <c>null</c> if you are invoking the class from a singleton context (you should)</param>
        private                             Configuration(Folder? cacheFolder)
        {
            // The entry assembly's name becomes the per-application folder name; when that
            // assembly or its name is null, the fixed fallback name is used.
            Assembly? executable                = Assembly.GetEntryAssembly();
            string applicationName              = "unknown.app";
            if (executable != null)
            {
                var assembly                        = executable.GetName();
                if (assembly != null && assembly.Name != null)
                {
                    applicationName                 = $"{assembly.Name!}";
                }
            }

            // If we don't have a cacheFolder defined, we select a default one located in the
            // program data folder
            if (cacheFolder is null)
            {
                // For an entry assembly named Tool, the settings file ends up under the
                // program-data folder as Tool/appsettings.json.
                cacheFolder                     = new Folder(Folder.PROGRAM_DATA.Path + "/" +
                                                            applicationName + "/");
            }

            // We load the configuration file
            var config                          = new File(cacheFolder.Path + "/appsettings.json");

            // We create the two objects responsible for reading and saving into the JSON file
            m_updating                          = new References(0);
            m_cache                             = new JSONFile(config);

            // We create the file if it doesn't exist
            if (!config.Exists())
            {
                // The folder is created first so that CommitChanges has a place to write the
                // initial file.
                cacheFolder.Create();
                m_cache.CommitChanges();
            }

            // Providers are read in order, and later ones override matching keys. The
            // appsettings.json beside the program is required, so Build throws if it is missing,
            // while the per-application file is optional. Both files reload on change. A reload
            // token fires only once, which is why OnChange registers itself again on each call.
            try
            {
                // And we finally load its content into our memory
                m_configuration             = new ConfigurationBuilder()
                                            .SetBasePath(AppContext.BaseDirectory)
                                            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                                            .AddJsonFile(config.Path, optional: true, reloadOnChange: true)
                                            .Build();

                // Setup the change token once only
                m_configuration.GetReloadToken().RegisterChangeCallback(OnChange, null);
            }
            catch (Exception exception)
            {
                // The exception is rethrown after logging, so the constructor fails and no
                // instance is produced.
                Logger.EMG($"Critical failure during configuration file loading: {exception}");
                throw;
            }
        }


        /// <summary>
        /// Releases managed and unmanaged resources used by this <see cref="Configuration"/>
        /// </summary>
        public void                         Dispose()
        {
            // Disposes the counter, the reloading configuration files and the static singleton holder.
            m_updating.Dispose();
            (m_configuration as IDisposable)?.Dispose();
            m_instance.Dispose();
        }


        /// <summary>
        /// Retrieves a new snapshot of the configuration file from the disk when a change is detected
        /// </summary>
        /// <param name="state">Some data</param>
        private void                        OnChange(object? state)
        {
            // Watch for next cache update
            m_configuration.GetReloadToken().RegisterChangeCallback(OnChange, null);

            // Signal our availability to the outside world
            m_updating.SetReferences(0);
        }


        /// <summary>
        /// Changes the currently used cache folder to an alternative location
        /// </summary>
        /// <param name="cacheFolder">Absolute or relative path to the new cache folder</param>
        public static void                  DefineCacheFolder(Folder cacheFolder)
        {
            // Replaces the instance through the singleton's Reset, with a factory bound to the new
            // folder; when that factory runs, the constructor creates the folder and its
            // appsettings.json if they are missing.
            m_instance.Reset(()                 => new Configuration(cacheFolder), ResetKey.Key);
        }


        /// <summary>
        /// Gets a configuration variable
        /// </summary>
        /// <typeparam name="T">The variable type (if the variable isn't really of this type, this operation
        /// will fail with an AAERROR_INVALID_PARAM return)</typeparam>
        /// <param name="path">A path toward the variable you wish to access (in dotnet styling)</param>
        /// <returns>Error code / Variable value</returns>
        /// <seealso cref="Error.AAOK"/>
        /// <seealso cref="Error.AAERROR_INVALID_PARAM"/>
        /// <seealso cref="Error.AAERROR_NOT_FOUND"/>
        /// <seealso cref="Error.AAERROR_TIMEOUT"/>
        public static Result<T>             GetValue<T>(string path)
        {
            // Stays AAERROR_TIMEOUT only when the wait fails, which is the only way this method
            // returns it.
            Result<T> retVal                    = Error.AAERROR_TIMEOUT;

            // Each static method reaches the data through Instance, which builds the singleton on
            // first use.
            if (Instance.m_updating.TryWaitZero(m_updatingWaitTimeout))
            {
                // Exists is true when the key has a value or child keys, and a missing key is
                // reported as AAERROR_NOT_FOUND.
                if (Instance.m_configuration.GetSection(path).Exists())
                {
                    // Possible conversion errors through exceptions
                    try
                    {
                        // GetValue converts the stored string to T and throws when it cannot, for
                        // example when Window:Width holds abc and is read as int, which gives
                        // AAERROR_INVALID_PARAM; the empty branch of the Optional match maps to
                        // AAERROR_NOT_FOUND.
                        retVal    = Optional<T>.From(Instance.m_configuration
                                                                    .GetValue<T>(path))
                                            .Match(
                                                value   => (Result<T>)value,
                                                ()      => Error.AAERROR_NOT_FOUND);
                    }
                    catch (Exception exception)
                    {
                        Logger.ERR($"Failure in loading the variable [{path}] with type " +
                            $"[{typeof(T)}] due to exception: {exception}");
                        retVal              = Error.AAERROR_INVALID_PARAM;
                    }
                }
                else
                {
                    Logger.ERR($"Failure in retrieving non-existing variable [{path}]");
                    retVal                      = Error.AAERROR_NOT_FOUND;
                }
            }
            else
            {
                Logger.ERR($"Timeout reached whilst waiting for the disk update to be applied in-memory");
            }

            return retVal;
        }


        /// <summary>
        /// Gets a configuration variable
        /// </summary>
        /// <typeparam name="T">The variable type (the variable pointed by the path must be of type
        /// <see name="List{T}"/> or this operation will fail with an AAERROR_INVALID_PARAM return)</typeparam>
        /// <param name="path">A path toward the variable you wish to access (in dotnet styling)</param>
        /// <returns>Error code / Variable value</returns>
        /// <seealso cref="Error.AAOK"/>
        /// <seealso cref="Error.AAERROR_INVALID_PARAM"/>
        /// <seealso cref="Error.AAERROR_NOT_FOUND"/>
        /// <seealso cref="Error.AAERROR_TIMEOUT"/>
        public static Result<List<T>>       GetList<T>(string path)
        {
            Result<List<T>> retVal              = Error.AAERROR_TIMEOUT;

            if (Instance.m_updating.TryWaitZero(m_updatingWaitTimeout))
            {
                // After a successful wait the default becomes AAERROR_NOT_FOUND, which is kept
                // when the key is missing or binding gives null.
                retVal                              = Error.AAERROR_NOT_FOUND;
                if (Instance.m_configuration.GetSection(path).Exists())
                {
                    // Get binds the section's indexed children to list elements, so keys Items:0
                    // and Items:1 become a two-element list.
                    List<T>? retrieved              = Instance.m_configuration.GetSection(path).Get<List<T>>();
                    if (retrieved != null)
                    {
                        retVal                      = retrieved;
                    }
                }
                else
                {
                    Logger.ERR($"Failure in retrieving non-existing variable [{path}]");
                }
            }
            else
            {
                Logger.ERR($"Timeout reached whilst waiting for the disk update to be applied in-memory");
            }

            return retVal;
        }


        /// <summary>
        /// Sets a value in the memory representation of the configuration (won't modify the file on the disk)
        /// </summary>
        /// <typeparam name="T">The value type</typeparam>
        /// <param name="path">The variable path (in dotnet styling)</param>
        /// <param name="value">The variable to save</param>
        public static void                  SetValue<T>(string path, T value)
        {
            // Writes only to the JSONFile cache; GetValue and GetList read m_configuration, so
            // they do not see the new value until CommitChanges writes it and the reload
            // completes.
            Instance.m_cache.SetValue<T>(path, value);
        }


        /// <summary>
        /// Updates the configuration file with the current internal file representation / cache.
        /// </summary>
        /// <returns>Error code</returns>
        /// <seealso cref="_.AAOK"/>
        /// <seealso cref="_.AAERROR_INVALID_PARAM"/>
        /// <seealso cref="_.AAERROR_NOT_FOUND"/>
        /// <seealso cref="_.AAERROR_EXCEPTION"/>
        public static Result<_>             CommitChanges()
        {
            // Don't allow reading operation before we reloaded ourselves
            Instance.m_updating.Increment();
            // The counter is raised before writing, so a reader arriving during the write already
            // waits. A failed write lowers it again; otherwise only OnChange lowers it, so if no
            // reload follows, reads return AAERROR_TIMEOUT until a later reload.
            Result<_> result                    = Instance.m_cache.CommitChanges();
            if (result.Err())
            {
                Instance.m_updating.Decrement();
            }
            return result;
        }


        /// <summary>
        /// Token value supplied to Reset in DefineCacheFolder.
        /// </summary>
        private enum ResetKey : int
        {
            Key = 0
        }
    }
}
