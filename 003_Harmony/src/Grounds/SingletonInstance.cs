/*
 * Wraps a lazily built value that can be poisoned so later access throws; only a caller holding a
 * key of a type nested in T can rebuild it.
 */
using System;

namespace Harmony.Grounds;

public sealed class SingletonInstance<T>: IDisposable {

    private     Lazy<T> m_instance;
    private     bool    m_poisoned = false;

    public      T      Value { get
    {
        if (m_poisoned)
        {
            Logger.EMG($"Critical usage of a poisoned instance of [{typeof(T).Name}] is about to throw");
            throw new ObjectDisposedException(typeof(T).Name);
        }
        return m_instance.Value;
    }}

    public      SingletonInstance(Func<T> factory)
    {
        m_instance = new Lazy<T>(factory);
    }

    public      void Dispose()
    {
        Poison();
    }

    public      void Poison()
    {
        if (false == m_poisoned)
        {
            m_poisoned = true;
        }
    }

    public      void Reset(Func<T> factory, object resetKey)
    {
        // A key passes only if its type is declared inside T, such as a private nested class of T;
        // a null key throws from GetType.
        if (resetKey.GetType().DeclaringType == typeof(T)) {
            Poison();
            m_instance = new Lazy<T>(factory); //Old instance will be garbage collected or disposed
            m_poisoned = false;
        }
        else {
            Logger.WRN($"Ignored attempt to reset the instance of {typeof(T).Name} from incompatible caller");
        }
    }

};
