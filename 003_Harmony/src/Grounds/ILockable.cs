/*
 * Declares a locking contract for a class: Lock shuts out other threads, TryLock takes an optional
 * timeout and returns a bool, and IsLocked reports the current state.
 */
namespace Harmony.Grounds
{
    /// <summary>
    /// Interface to establish a concurent access protocol in a class. 
    /// Subclass it to add logical thread safety. To use it properly, you <strong>must</strong> to call Unlock() on variables acquiered by Lock()
    /// </summary>
    public interface ILockable
    {
        /// <summary>
        /// Lock the procedure, forbidding any other thread to access it, you <strong>must</strong> to call Unlock() on variables acquiered by Lock()
        /// </summary>
        public void Lock();

        /// <summary>
        /// Releases a lock taken by Lock(); each Lock() call must be paired with one Unlock().
        /// </summary>
        public void Unlock();

        public bool TryLock(int timeout = 0);

        /// <summary>
        /// Check wether or not the class instance is locked
        /// </summary>
        /// <returns>
        /// true if it is, false otherwhise.
        /// </returns>
        public bool IsLocked();
    }
}
