/*
 * Maps each interface type to an ordered list of implementation types, each guarded by a condition
 * on the constructor arguments, and builds instances on request. Registration and creation both
 * run inside a ScopeLock on one shared lock. Create picks the first entry whose condition accepts
 * the arguments and passes those same arguments to the constructor.
 */
namespace Harmony.Grounds;

[AttributeUsage(AttributeTargets.Class)]
public class FactoryAllocationAttribute : Attribute
{
    public FactoryAllocationAttribute()
    {
    }
}

public sealed class Factory : IDisposable
{
    private readonly SingleLock m_lock;
    private readonly Dictionary<Type, List<(Type target, Func<object[], bool> condition)>> m_implementations;

    public Factory()
    {
        m_lock = new SingleLock();
        m_implementations = new Dictionary<Type, List<(Type, Func<object[], bool>)>>();
    }

    public void Dispose()
    {
        m_lock.Dispose();
    }

    public void RegisterImplementation<TInterface, TImplementation>(Func<object[], bool> condition)
        where TInterface : class
        where TImplementation : class, TInterface
    {
        using (new ScopeLock(m_lock))
        {
            var @interface = typeof(TInterface);
            if (!m_implementations.ContainsKey(@interface))
            {
                m_implementations[@interface] = new List<(Type, Func<object[], bool>)>();
            }
            // A null condition matches every call. Earlier entries for this interface are cleared,
            // and since Create takes the first match, conditional entries registered after it are
            // never chosen.
            if (condition == null)
            {
                condition = (object[] args) => true;

                m_implementations[@interface].Clear();
                Logger.WRN($"Registering a new unconditional implementation for [{typeof(TInterface)} -> {typeof(TImplementation)}], " +
                           $"no other type will be allocated");
            }
            m_implementations[@interface].Add((typeof(TImplementation), condition));
        }
    }

    public Result<TInterface> Create<TInterface>(params object[] args) where TInterface : class
    {
        using (new ScopeLock(m_lock))
        {
            var @interface = typeof(TInterface);
            if (m_implementations.ContainsKey(@interface))
            {
                // When no condition matches, FirstOrDefault yields a default tuple whose target is
                // null, which leads to the not-found error below.
                var type = m_implementations[@interface].FirstOrDefault(entry => entry.condition(args)).target;
                if (type != null)
                {
                    try
                    {
                        // A missing matching constructor and exceptions thrown inside the
                        // constructor both land in the catch and are reported as
                        // AAERROR_EXCEPTION.
                        if (Activator.CreateInstance(type, args) is TInterface instance)
                        {
                            return instance;
                        }
                        else
                        {
                            Logger.ERR($"Failure in creating an instance of [{type}], its created instance was null");
                            return Error.AAERROR_NOT_INITIALIZED;
                        }
                    }
                    catch (Exception exn)
                    {
                        Logger.ERR($"Failure in creating an instance of [{@interface}] due to exception: {exn}");
                        return Error.AAERROR_EXCEPTION;
                    }
                }
                Logger.ERR($"No implementation found for type [{@interface}] which matches the registered conditions: " +
                           $"no instance can be created");
                return Error.AAERROR_NOT_FOUND;
            }
            Logger.ERR($"No implementation specified for type [{@interface}] which can't be created");
        }
        // Reached only when nothing was registered for the interface.
        return Error.AAERROR_INVALID_PARAM;
    }
}
