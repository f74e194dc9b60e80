/*
 * Runs the actions of a deployed protocol one at a time on a background job, and only goes as far
 * as StartAction has asked. StartAction records the highest requested action index and raises a
 * synchronization counter. The job loop waits on that counter, runs the next action under the
 * shared lock, and after each success sets the counter to the number of requested actions still to
 * run. A pause counter, a cancellation source and the Runnable kill flag let Pause, Resume, Abort
 * and Reset hold or stop the loop. A failed action leaves the runner paused and calls OnError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Harmony.Grounds;
using Harmony.Grounds.Tools;

using Companion.ZaldaLor.Payloads;

namespace Companion.ZaldaLor
{
  public class ProtocolRunner : Runnable
  {
    /// <summary>
    /// Null until SetProtocol is called; Reset sets it back to null.
    /// </summary>
    Protocol? m_protocol;
    /// <summary>
    /// Highest action index requested through StartAction. The value -1 means nothing has started
    /// yet, and that is what makes StartAction call Run.
    /// </summary>
    References m_zaldaLorIndex;
    /// <summary>
    /// Counter the job loop waits on before each action. After each success it is set to the
    /// requested index minus the last executed index.
    /// </summary>
    References m_synchronization;
    SingleLock m_lock;
    CancellationTokenSource m_runningToken;
    /// <summary>
    /// Pause count that is passed into every action, so its steps check it too. Pause raises it;
    /// Resume and Abort set it to zero.
    /// </summary>
    References m_pausedToken;

    public int? ExperimentID {
      get
      {
        // Null whenever no protocol is set, which includes the time after Reset.
        int? ret = null;
        if (m_protocol != null)
        {
            ret = m_protocol.Experiment.Id;
        }
        return ret;
      }
    }
    
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        m_zaldaLorIndex.Dispose();
        m_synchronization.Dispose();
        m_lock.Dispose();
        m_pausedToken.Dispose();
        m_runningToken.Dispose();
      }

      base.Dispose(disposing);
    }

    public Func<Task>? OnError { 
      get;
      set;
    }

    public Payloads.ActionDetails? GetActionDetails(int internalID)
    {
      Payloads.ActionDetails? ret = null;
      // The lock keeps Reset from clearing m_protocol during the read. The result is null when
      // there is no protocol or internalID is past the last action, and a missing EstimatedTime is
      // reported as 0.
      using (new ScopeLock(m_lock))
      {
        if (m_protocol != null && internalID < m_protocol.Experiment.Actions.Count)
        {
          ret = new Payloads.ActionDetails()
          {
            Index = m_protocol.Experiment.Actions[internalID].Index,
            EstimatedTime = m_protocol.Experiment.Actions[internalID].EstimatedTime ?? 0,
            Auto = m_protocol.Experiment.Actions[internalID].Automatized.GetEnumStringValue(),
          };
        }
      }
      return ret;
    }
    
    public ProtocolRunner()
    {
      m_protocol = null;
      m_zaldaLorIndex = new References(-1);
      m_synchronization = new References(0);
      m_lock = new SingleLock();
      m_runningToken = new CancellationTokenSource();
      m_pausedToken = new References(0);
    }

    override protected async Task Job()
    {
      // Index of the last action started; it begins at -1 so the first pass runs action 0.
      int currentIndex = -1;
      while (m_pausedToken.TryWaitZero() && !IsKillRequired())
      {
        Task<Result<_>>? ongoing= null;
        // Waiting here first means an action starts only after StartAction asked for it, or after
        // Abort raised the counter to release the loop, in which case no action starts.
        m_synchronization.WaitPositive();
        using (new ScopeLock(m_lock))
        {
          if(m_protocol != null && !IsKillRequired())
          {
            currentIndex++;
            Logger.DBG($"Now executing action #{currentIndex}");
            ongoing = m_protocol.Experiment.Actions[currentIndex].Execute( m_pausedToken, m_runningToken.Token);
          }
        }

        // If a kill was requested after the action started, its result is not awaited.
        if(ongoing != null && !IsKillRequired())
        {
          Result<_> ret = await ongoing;

          if(ret.Err())
          {
            Logger.ERR($"The action {currentIndex - 1} failed, the device will now go in error mode (the procedure returned the following result: {ret}");
            // Stepping back makes the next pass run the failed action again.
            currentIndex--;//set back to the last finished action
            m_pausedToken.Increment(); //pause the stop, we are in error
            if (OnError != null)
            {
              await OnError();
            }
          }
          else
          {
            // Example: StartAction(0), then StartAction(2) while action 0 runs, leaves
            // m_zaldaLorIndex at 2. The counter then becomes 2 after action 0, 1 after action 1
            // and 0 after action 2, and the loop waits for the next request. The lock keeps a
            // StartAction from landing between the read and the write.
            using (new ScopeLock(m_lock))
            {
              m_synchronization.SetReferences(m_zaldaLorIndex.Value - currentIndex);
            }
          }
        }

        // A task left running by a kill cannot be disposed
        if(ongoing != null && ongoing.IsCompleted)
        {
          ongoing.Dispose();
        }
        ongoing = null;
      }
    }

    public void SetProtocol(Protocol protocol)
    {
      m_protocol = protocol;
    }

    public Result<_> StartAction(int internalActionID)
    {
      Result<_> ret;
      using (new ScopeLock(m_lock))
      {
        if(m_protocol != null)
        {
          if(internalActionID < m_protocol.Experiment.Actions.Count)
          {
            ret = Error.AAOK;
            // A request at or below the current index is ignored but still returns AAOK. Only the
            // first accepted request, made while the index is still -1, starts the job.
            if ( internalActionID > m_zaldaLorIndex.Value )
            {
              if(m_zaldaLorIndex.Value < 0)
              {
                Run();
              }
              m_zaldaLorIndex.SetReferences( internalActionID );
              m_synchronization.Increment();
            }
            else
            {
              Logger.WRN($"\"We are already executing action #{m_zaldaLorIndex.Value}, we're going to ignore the request to start action #{internalActionID}");
            } 
          }
          else
          {
            Logger.ERR($"Ignoring a start action for ID #{internalActionID} as our protocol only has [{m_protocol.Experiment.Actions.Count}] actions");
            ret = Error.AAERROR_INVALID_PARAM;
          }
        }
        else
        {
          Logger.ERR($"Failure in starting action #{internalActionID}, no protocol has been deployed yet");
          ret = Error.AAERROR_INVALID_PARAM;
        }
      }
      return ret;
    }

    public void Pause()
    {
      m_pausedToken.Increment();
    }

    public void Resume()
    {
      // The count is set to zero rather than decremented, so one Resume clears any number of
      // earlier Pause calls.
      m_pausedToken.SetReferences(0);
    }

    public void Abort()
    {
      // Sets the kill flag and cancels running steps. Raising the synchronization counter and
      // zeroing the pause count lets a loop waiting on either one reach its IsKillRequired check.
      Kill();
      m_runningToken.Cancel();
      m_synchronization.Increment();
      m_pausedToken.SetReferences(0);
    }

    public void Reset()
    {
      //kill and await the end of the thread
      Abort();
      Join();

      //reset internal values
      using (new ScopeLock(m_lock))
      {
        // The job has ended after Join, so these values can be reset. A new
        // CancellationTokenSource is needed because Abort cancelled the old one, and an index of
        // -1 makes the next StartAction call Run again.
        m_protocol = null;
        m_zaldaLorIndex.SetReferences( -1 );
        m_synchronization.SetReferences(0);
        m_runningToken = new CancellationTokenSource();
      }
    }

 }

}
