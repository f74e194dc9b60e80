/*
 * Times intervals with an already started Stopwatch and pads work to a minimum duration by
 * sleeping whatever part of a timeout is left.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Harmony.Grounds;

/// @brief Very Stupid Timer utility class, works like StartStopWatch but not to be used in multi-threading
/// context as it's NOT thread safe.
public sealed class Timer {

    readonly    Stopwatch   m_timer;

    public      long        ElapsedTimeMs { get => m_timer.ElapsedMilliseconds; }

    public Timer()
    {
        m_timer = new(); //stopwatch are stopped by default
        m_timer.Start();
    }

    public void Reset()
    {
        m_timer.Restart();
    }

    /// @brief Sleep (suspend) the execution of the current thread for [milliseconds]
    public static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }
}

/// @brief Utility class made for those using WaitForNextFrame like macro in other languages (such as Unity Game Engine)
public sealed class BusySleep: IDisposable {

    readonly    Timer   m_timer;
    long                m_timeout;

    public BusySleep(long timeoutMilliseconds)
    {
        m_timeout = timeoutMilliseconds;
        m_timer = new Timer();
    }

    public void Reset()
    {
        m_timer.Reset();
    }

    public void Cancel()
    {
        m_timeout = 0;
    }

    public void ResidualSleep()
    {
        // Example: with a timeout of 100 and 30 ms elapsed since construction or the last Reset,
        // it sleeps 70 ms; at 100 or more elapsed it doesn't sleep.
        long sleepMs = m_timeout - m_timer.ElapsedTimeMs;
        if (sleepMs > 0) {
            // Thread.Sleep takes an int, so the wait is capped at int.MaxValue ms.
            int cappedSleepMs = int.MaxValue;
            if (sleepMs < cappedSleepMs) {
                cappedSleepMs = (int) sleepMs;
            }
            Timer.Sleep(cappedSleepMs);
        }
    }
    
    public void Dispose()
    {
        // Disposing sleeps the remainder, so a using block lasts at least the timeout unless
        // Cancel set it to zero.
        ResidualSleep();
    }

};
