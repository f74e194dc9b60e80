/*
 * Runs a hosted service whose work a subclass supplies through the virtual Bootstrap, Update and
 * Teardown methods. ExecuteAsync bootstraps once. It then repeats an iteration in which the main
 * Update runs at the same time as each registered subservice's Update, and it logs failed results
 * without stopping. RegisterSubService adds subservices at runtime to a set that the loop and
 * StopAsync also use under m_lock. StopAsync stops the loop through the base class, finalizes the
 * subservices, runs Teardown and disposes the logger last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Harmony.Grounds.Tools;
using Harmony.Grounds;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Harmony.Application
{
    /// <summary>
    /// Subclass this type to create business logic, the service is derived from BackgroundService which is a Microsoft
    /// class for Windows Service support. It will automatically spawn a task from ExecuteAsync() and loop until the
    /// Service request a stop through the StopAsync() method.
    /// </summary>
    public class Service : BackgroundService
    {
        /// <summary>
        /// Points at the most recently constructed Service; the constructor overwrites it and
        /// Dispose(bool) disposes it.
        /// </summary>
        private static Service? m_instance = null;

        private readonly ILogger<Service> m_systemLogger;

        /// <summary>
        /// Internal cancellation source; ExecuteAsync links it with the host's stopping token so
        /// cancelling either ends the loop, and cancels it itself on exit.
        /// </summary>
        private readonly CancellationTokenSource m_context;
        /// <summary>
        /// Iteration and Add happen inside a ScopeLock on m_lock, because RegisterSubService can
        /// run while the loop or StopAsync is enumerating the set.
        /// </summary>
        private readonly HashSet<SubService> m_subservices;
        private readonly SingleLock m_lock;
        private bool m_disposed;


        protected Service(ILogger<Service> logger)
        {
            m_instance = this;
            m_systemLogger = logger;
            m_context = new CancellationTokenSource();
            m_subservices = new HashSet<SubService>();

            m_lock = new SingleLock();
            m_disposed = false;
        }


        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            base.Dispose();
        }


        [DisposalMethod]
        protected void Dispose(bool disposing)
        {
            if (!m_disposed & disposing)
            {
                // Set before disposing m_instance: when m_instance is this object, the nested
                // Dispose call reaches the check above with m_disposed already true and does
                // nothing.
                m_disposed = true;

                if (m_instance is not null)
                {
                    m_instance.Dispose();
                }

                m_lock.Dispose();
                m_context.Dispose();
            }
        }



        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Either the host's stoppingToken or m_context ends the loop through this linked
            // token; the using releases the link once the loop is done.
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, m_context.Token))
            {
                CancellationToken linkedToken = linkedSource.Token;


                // A failed Bootstrap skips the loop entirely and only logs an error, then
                // execution falls through to the cancel step.
                Result<_> result = await Bootstrap();
                if (result.Ok())
                {

                    while (!linkedToken.IsCancellationRequested)
                    {

                        // Each iteration runs inside a BusySleep of 1000, which sets the
                        // one-second pace of the loop.
                        using (new BusySleep(1000))
                        {
                            // Started before the subservices so the main Update and theirs run
                            // together; it is awaited only after they all finish.
                            Task<Result<_>> mainUpdate = Update();

                            if (m_subservices.Count > 0)
                            {
                                List<Task<Result<_>>> subserviceUpdates = new List<Task<Result<_>>>();
                                // The lock covers only starting the tasks, not awaiting them, so
                                // RegisterSubService is not blocked for the whole iteration.
                                using (new ScopeLock(m_lock))
                                {
                                    foreach (var service in m_subservices)
                                    {
                                        subserviceUpdates.Add(service.Update());
                                    }
                                }

                                var subserviceResults = await Task.WhenAll(subserviceUpdates);
                                // Each failed result is only logged; the failing subservice stays
                                // registered and is updated again on the next iteration.
                                for (int i = 0; i < subserviceResults.Length; ++i)
                                {
                                    if (subserviceResults[i].Err())
                                    {
                                        Logger.WRN($"Failure during the update loop of the subsistems, the procedure returned the following result: {subserviceResults[i].Error}");
                                    }
                                }
                            }

                            result = await mainUpdate;
                            if (result.Err())
                            {
                                Logger.WRN($"Failure during the Update of the application, the procedure returned the following result: {result}");
                            }
                        }

                    };

                    Logger.INF("The Service is now going to stop its execution loop");
                }
                else
                {
                    Logger.ERR($"Failure during Bootstrap process of the application, it will now terminates. The procedure returned the following result: {result}");
                }
            }


            // This is the teardown procedure of the Service, it is wrapped in a try/catch in case the process is interupted before the runtime details/ the whole process environment.
            try
            {
                // Cancelling m_context marks the run as over; the empty catch swallows any
                // exception here, such as ObjectDisposedException if the source was already
                // disposed.
                await m_context.CancelAsync();
            }
            catch
            {

            }
        }


        /// <summary>
        /// Shutdown order is base.StopAsync, which cancels the stopping token and waits for
        /// ExecuteAsync, then subservices finalized one at a time while holding m_lock, then
        /// Teardown; results of Finalize and Teardown are not checked, and the logger goes last
        /// so earlier steps can still log.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            Logger.INF("Request to stop the service has been received");
            await base.StopAsync(cancellationToken);

            // We teardown all subservices
            using (new ScopeLock(m_lock))
            {
                foreach (var service in m_subservices)
                {
                    Logger.DBG($"Terminating [{service.Identifier}]...");
                    await service.Finalize();
                }
            }

            Logger.DBG("Teardown of the service...");
            await Teardown();

            Logger.DBG("Disposing of the Logger instance... (this should be the last log ever !)");
            Logger.Instance.Dispose();
        }


        /// <summary>
        /// Hot register a subservice as part of the service main work loop
        /// </summary>
        /// <param name="service">The subsystem to registry</param>
        /// <returns>
        /// An error when the procedure fail, otherwhise nothing.
        /// </returns>
        public async Task<Result<_>> RegisterSubService(SubService service)
        {
            // Starts as Error.AAERROR, which is what a service already in the set gets back.
            Result<_> result = Error.AAERROR;

            bool isNew;
            // Membership check and Add use separate lock scopes so that Initialize runs without
            // holding m_lock.
            using (new ScopeLock(m_lock))
            {
                isNew = !m_subservices.Contains(service);
            }

            if (isNew)
            {
                // A service is added only when Initialize succeeds; otherwise its result is
                // returned and it is never updated.
                result = await service.Initialize();
                if (result.Ok())
                {
                    using (new ScopeLock(m_lock))
                    {
                        m_subservices.Add(service);
                    }
                    Logger.INF($"New subservice [{service.Identifier}] registered");
                }
                else
                {
                    Logger.ERR($"Failure in registering a new subservice [{service.Identifier}], the procedure returned the following result: {result}");
                }
            }
            else
            {
                Logger.ERR($"Failure in registering a new subservice [{service.Identifier}], the procedure returned the following result: {result}");
            }

            return result;
        }


        /// <summary>
        /// Returns a subservice by its ID.
        /// </summary>
        /// <param name="ID">The ID of the subservice</param>
        /// <typeparam name="T">The subclass of the subservice</typeparam>
        /// <returns>
        /// The subservice if found, otherwhise an error.
        /// </returns>
        public Result<T> GetSubService<T>(string ID) where T : SubService
        {
            Result<T> result = Error.AAERROR_NOT_FOUND;

            using (new ScopeLock(m_lock))
            {
                foreach (var service in m_subservices)
                {
                    // Once a match is assigned, result.Ok() is true, so the first match in set
                    // order wins and later ones are skipped.
                    if (service is T && !result.Ok() && service.Identifier == ID)
                    {
                        result = (service as T)!;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// The default succeeds; override it for one-time startup work, whose failure keeps the
        /// loop from running.
        /// </summary>
        protected virtual async Task<Result<_>> Bootstrap()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }


        protected virtual async Task<Result<_>> Update()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }


        protected virtual async Task<Result<_>> Teardown()
        {
            return await Task.Run(() =>
            {
                return Result<_>.Ok(true);
            });
        }
    }
}
