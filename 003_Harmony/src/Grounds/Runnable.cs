/*
 * Runs a derived class's asynchronous Job on its own thread, which can be asked to stop and can be
 * started again once it ends. Run and Join serialize on a consistency lock. The worker holds a
 * running lock for the whole job, which IsRunning reads, and frees a start lock that WaitStart
 * waits on. Dispose kills and then joins, so the job must end once IsKillRequired is true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Harmony.Grounds;

public abstract class Runnable: IDisposable
{
    Thread                  m_thread;
    readonly        SingleLock      m_killLock;      //>! Lock used to know if the thread has been ORDERED to kill itself
    readonly        SingleLock      m_threadLock;    //>! Lock used to know if the thread is still running
    readonly        SingleLock      m_consistencyLock; //>! Lock used to avoid multiple `Run` tries to fail
    readonly        SingleLock      m_performedLock; //>! Lock used to execute atomically the m_thread's state + initial job to avoid SIGSEGV in Join()
    CancellationTokenSource m_token;         //>! used to stop the job via a cancellation task without polling m_killLock;
    bool                    m_disposed;

    protected abstract Task Job();

    /// @brief The constructor creates an object, which represents a job **BUT** doesn't execute it.
    ///     To effectuate the job, the dev should call Run() as the first instruction in the derived class
    ///     constructor
    protected Runnable()
    {
        // Run replaces this thread before each start, because a .NET Thread object can be started
        // only once.
        m_thread            = new Thread(() => { ExecuteAsync().Wait(); });
        m_killLock          = new SingleLock();
        m_threadLock        = new SingleLock();
        m_consistencyLock   = new SingleLock();
        m_performedLock     = new SingleLock();
        m_token             = new CancellationTokenSource();
        m_disposed          = false;
    }

    ~Runnable()
    {
        Dispose(false);
    }
    
    public void                     Dispose()
    {
        Dispose(true);             //release both disposables and non disposable related resources
        GC.SuppressFinalize(this); //ask the GC not to do its magic on this instance, won't do anything here
    }

    [Harmony.Grounds.Tools.DisposalMethod]
    protected virtual void          Dispose(bool disposing)
    {
        // When reached from the finalizer, disposing is false and nothing is released; second and
        // later calls do nothing because of m_disposed.
        if ( false == m_disposed /* this instance's resources haven't been already released */ &&
             true == disposing   /* check if not called from the GC */ )
        {
            Kill(); //ask for killing myself, usage of token or polling to mitigate quick usage
            Join(); //make sure the thread has been stopped

            m_killLock.Dispose();
            m_threadLock.Dispose();
            m_consistencyLock.Dispose();
            m_performedLock.Dispose();
            m_token.Dispose();
            m_disposed = true; //mark this instance as disposed
        }
    }

    public void                     Kill()
    {
        //We shouldn't return early from this, otherwise, potential race condition if
        // [cancel] called immediately but m_token isn't yet created as the job in thread is delayed
        m_killLock.TryLock(0); //mark that the thread has been ordered to kill itself
        // IsKillRequired reads both the flag and the token, so either one alone reports the
        // request.
        m_token.Cancel(); //we want to kill the thread
    }

    private async Task              ExecuteAsync()
    {
        // m_threadLock is held for the whole job, so IsRunning stays true until Job completes and
        // Run won't start a second thread meanwhile.
        using (ScopeLock singleThread = new ScopeLock(m_threadLock))
        {
            // Releasing m_performedLock, which Run took before starting the thread, lets WaitStart
            // return once the running lock is already held.
            if (m_performedLock.IsLocked())
                m_performedLock.Unlock();

            await Job();
        }
    }

    public void Run()
    {
        using (ScopeLock consistent = new ScopeLock(m_consistencyLock))
        {
            if (false == m_threadLock.IsLocked() && false == m_performedLock.IsLocked()) // This instance is ready to start again if not running or starting already
            {
                if (m_killLock.IsLocked())  //What if we're being canceled internally or by another thread here ?    
                    m_killLock.Unlock();    //first thing we do is to take back control over our killing

                if (m_token.IsCancellationRequested)
                {
                    m_token.Dispose(); //CancellationTokenSource cancelled are one-shot instances
                    m_token = new CancellationTokenSource(); //create a new one if we want to retry the job
                }

                // Taken before Start so that WaitStart blocks until the new thread holds
                // m_threadLock; right after Run returns, IsRunning may still be false.
                m_performedLock.TryLock(0);
                m_thread = new Thread(() => { ExecuteAsync().Wait(); });
                m_thread.Start();
            }
        }
    }

    public void WaitStart()
    {
        // The empty scope only waits until m_performedLock can be taken, that is, until the worker
        // has released it after taking m_threadLock.
        using (ScopeLock? _ = new ScopeLock(m_performedLock)) { }
    }

    public void Join()
    {
        //ensure only a single thread still Use() the Join() method afterward, as it will
        //try to acquire the singleThreadManipulation Locks
        using (ScopeLock consistent = new ScopeLock(m_consistencyLock))
        {
            // Only a started thread is joined, even one that has not taken the running lock yet,
            // and the consistency lock keeps Run from replacing m_thread while this waits.
            if (m_thread.IsAlive)
                m_thread.Join();
        }
    }

    protected bool                  IsKillRequired()
    {
        return m_killLock.IsLocked() || m_token.IsCancellationRequested;
    }

    public bool                     IsRunning()
    {
        return m_threadLock.IsLocked();
    }
}
