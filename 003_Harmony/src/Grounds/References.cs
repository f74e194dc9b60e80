/*
 * Keeps an integer counter and lets threads block until it is zero or until it is nonzero. Two
 * SingleLock gates mirror the counter: m_lockZero is held while the counter is nonzero and
 * m_lockPositive while it is zero, so a waiter blocks by acquiring the gate for the state it
 * wants. Every change goes through UpdateCounter under m_lockInternal, which closes one gate and
 * opens the other to match the new value.
 */
namespace Harmony.Grounds
{
    /// <summary>
    /// Represents a system allowing to provide waiting blocks (a.k.a mutexes) that unlock once an internal counter reaches zero or a positive value
    /// </summary>
    public sealed class References : IDisposable
    {
        /// <summary>
        /// Defines the lock that block the references at a zero-value<br/>
        /// In other words, this lock is an entry barrier for the reference pool to allow concurrent waiting operations
        /// </summary>
        private readonly SingleLock m_lockZero;

        /// <summary>
        /// Defines the lock that block the references at a positive value<br/>
        /// In other words, this lock is an entry barrier for the reference pool to allow concurrent waiting operations
        /// </summary>
        private readonly SingleLock m_lockPositive;

        /// <summary>
        /// Defines the pooling lock, to allow safe-modes against atomic changes being non-existing in the system
        /// </summary>
        private readonly SingleLock m_lockInternal;

        /// <summary>
        /// Internal counter
        /// </summary>
        private int m_counter;

        /// <summary>
        /// Retrives a counter's current value 
        /// </summary>
        public int Value
        {
            get
            {
                // Reads through UpdateCounter with no change, so the read happens under the
                // internal lock and also realigns the gates.
                return UpdateCounter(0);
            }
        }

        /// <summary>
        /// Frees the locks
        /// </summary>
        public void Dispose()
        {
            // SingleLock.Dispose releases each gate before disposing it, which lets one thread
            // blocked on that gate through.
            m_lockZero.Dispose();
            m_lockPositive.Dispose();
            m_lockInternal.Dispose();
        }

        /// <summary>
        /// Instantiate a new object of type <see cref="References"/>
        /// </summary>
        public References() : this(0) { }

        /// <summary>
        /// Instantiate a new object of type <see cref="References"/>
        /// </summary>
        /// <param name="counter">Initial value of the counter</param>
        public References(int counter)
        {
            m_lockZero = new SingleLock();
            m_lockPositive = new SingleLock();
            m_lockInternal = new SingleLock();
            m_counter = counter;

            /* Start up the appropriate lock */
            if (counter > 0)
            {
                // Only a positive start closes the zero gate. Zero or a negative start closes the
                // positive gate instead, though UpdateCounter later treats any nonzero value,
                // negative included, like a positive one.
                m_lockZero.Lock();
            }
            else
            {
                m_lockPositive.Lock();
            }
        }

        /// <summary>
        /// Atomically updates the internal counter with the input value, this procedure also handles the state switching behavior
        /// in order to keep a coherent state
        /// </summary>
        /// <param name="change">Input to add to the counter, or its new value when absolute</param>
        /// <returns>Returns the counter's value after increment</returns>
        private int UpdateCounter(int change, bool absolute = false)
        {
            int retval;
            // Adding and gate switching happen under one lock so a concurrent change cannot leave
            // the gates out of step with the counter.
            using (new ScopeLock(m_lockInternal))
            {
                /* Atomically increment the counter and switch the blocks (if required) */
                m_counter = absolute ? change : m_counter + change;
                if (m_counter == 0)
                {
                    // TryLock(0) closes the positive gate without blocking and simply fails if it
                    // is already closed; Unlock on the zero gate does nothing if that gate is
                    // already open. Example: with the counter at 1, Decrement gives 0 and releases
                    // WaitZero callers.
                    m_lockPositive.TryLock(0);
                    m_lockZero.Unlock();
                }
                else
                {
                    // Any nonzero result counts as positive: Increment from 0 to 1 opens
                    // m_lockPositive and closes m_lockZero, and so would Decrement from 0 to -1.
                    m_lockZero.TryLock(0);
                    m_lockPositive.Unlock();
                }
                retval = m_counter;
            }
            return retval;
        }

        /// <summary>
        /// Locks indefinitely until the counter reaches a zero value
        /// </summary>
        public void WaitZero()
        {
            /* Lock until the counter hits zero */
            m_lockZero.Lock();

            /* Make sure the counter is correctly updated (it should always, yet just in case) */
            UpdateCounter(0);
        }

        /// <summary>
        /// Locks indefinitely until the counter reaches a positive value
        /// </summary>
        public void WaitPositive()
        {
            /* Lock until the counter becomes a positive value at least */
            m_lockPositive.Lock();

            /* Make sure the counter is correctly updated (it should always, yet just in case) */
            UpdateCounter(0);
        }

        /// <summary>
        /// Locks with timeout until the counter reaches zero
        /// </summary>
        /// <param name="timeout">Timeout to apply for this blocking wait</param>
        /// <returns>Whether or not the reference pool is locked on a zero</returns>
        public bool TryWaitZero(int timeout = 0)
        {
            /* Lock until the counter hits zero */
            bool operationSuccess = m_lockZero.TryLock(timeout);

            // A waiter that gets through now holds the gate. UpdateCounter(0) then releases it
            // again if the counter is still zero, so every other waiter can pass as well. If the
            // counter changed in the meantime, the gate stays held.
            if (operationSuccess == true)
            {
                /* Make sure the counter is correctly updated (it should always, yet just in case) */
                UpdateCounter(0);
            }
            return operationSuccess;
        }

        /// <summary>
        /// Locks with timeout until the counter reaches a positive value
        /// </summary>
        /// <param name="timeout">Timeout to apply for this blocking wait</param>
        /// <returns>Whether or not the reference pool is locked on a positive value</returns>
        public bool TryWaitPositive(int timeout = 0)
        {
            /* Lock until the counter becomes a positive value at least */
            bool operationSuccess = m_lockPositive.TryLock(timeout);

            // Same hand-off as TryWaitZero but on the positive gate; with the default timeout of 0
            // this only checks whether the counter is nonzero right now.
            if (operationSuccess == true)
            {
                /* Make sure the counter is correctly updated (it should always, yet just in case) */
                UpdateCounter(0);
            }
            return operationSuccess;
        }

        /// <summary>
        /// Increment the counter by 1, this operation cannot fail thus it merely returns the new value
        /// </summary>
        /// <returns>The counter's new value</returns>
        public int Increment()
        {
            return UpdateCounter(1);
        }

        /// <summary>
        /// Decrements the counter by 1, this operation cannot fail thus it merely returns he new value
        /// </summary>
        /// <returns>The counter's new value</returns>
        public int Decrement()
        {
            // Going below zero is allowed, and -1 is handled like a positive count, so
            // WaitPositive callers pass.
            return UpdateCounter(-1);
        }

        /// <summary>
        /// Sets the reference's value to the input one
        /// </summary>
        /// <param name="value">Input value to set as a value</param>
        /// <returns>The new value of the references</returns>
        public int SetReferences(int value)
        {
            // Set under the same lock as the other changes, so a concurrent change cannot make it
            // land elsewhere.
            return UpdateCounter(value, absolute: true);
        }
    }
}
