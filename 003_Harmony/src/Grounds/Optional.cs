/*
 * Implements an option type: an Optional<T> either carries a value or is empty, and callers reach
 * the value only through methods that also tell which case applies. Instances come from Some,
 * None, From or the implicit conversion from T. From and the conversion turn null into an empty
 * optional, while Some keeps it as a value. Both fields are read-only, so an instance never
 * changes after construction.
 */
namespace Harmony.Grounds
{
    /// <summary>
    /// Represents an Optional that either contains a value of type <c>T</c> passed as a parameter, or nothing<br/>
    /// See <c>Optional Construct</c> and <c>Option Type</c> in both Functional and Object-Oriented abstractions
    /// </summary>
    /// <typeparam name="T">The data type the structure should bear</typeparam>
    public sealed class Optional<T>
    {
        /// <summary>
        /// Value that might be stored into the optional, this forces you to use the <c>IsSome()</c> member function to check if there exist a value
        /// within the optional and its accompanying data type
        /// </summary>
        private readonly T m_value;

        /// <summary>
        /// If the optional contains a value
        /// </summary>
        private readonly bool m_hasValue;

        /// <summary>
        /// Instantiates a new <c>Some</c> optional type bearing a value
        /// </summary>
        /// <param name="value">Value initializing the <c>Some</c> optional type</param>
        private Optional(T value)
        {
            m_value = value;
            m_hasValue = true;
        }

        /// <summary>
        /// Instantiates a new <c>None</c> optional type not bearing any value
        /// </summary>
        private Optional()
        {
            // An empty optional stores default(T), which IsSome(out) hands back, so an int
            // optional yields 0 and a reference type yields null.
            m_value = default(T)!;
            m_hasValue = false;
        }

        /// <summary>
        /// Wraps a <see cref="Optional{T}"/> around a value<br/>
        /// See <c>Optional Type</c> in Functional and Object-Oriented abstraction
        /// </summary>
        /// <param name="value">The value to wrap</param>
        /// <returns>A <see cref="Optional{T}"/> type</returns>
        public static Optional<T> Some(T value)
        {
            // Does not check for null: Some(null) is a non-empty optional holding null, unlike
            // From.
            return new Optional<T>(value);
        }

        /// <summary>
        /// Wraps a <see cref="Optional{T}"/> around nothing to serve as a <c>None</c> type, calling constructors is recommended instead of using this
        /// <em>familiar</em> pattern to help detect and prevent refactoring on the alternatives types<br/>
        /// See <c>Optional Type</c> in Functional and Object-Oriented abstraction
        /// </summary>
        /// <returns>A <see cref="Optional{T}"/> type</returns>
        public static Optional<T> None()
        {
            return new Optional<T>();
        }

        /// <summary>
        /// Returns the value, if it exists, wrapped into a <see cref="Optional{T}"/> object, otherwise returns a void optional
        /// </summary>
        /// <param name="value">Value to force into an Optional procedural wrapper</param>
        /// <returns>A wrapped optional object</returns>
        public static Optional<T> From(T value)
        {
            // For a non-nullable value type this test is never true, so From(0) gives Some(0);
            // only a null reference or an empty nullable becomes None.
            if (value is null)
            {
                return None();
            }
            else
            {
                return Some(value);
            }
        }

        /// <summary>
        /// Implicit conversion operator of an object of type <typeparamref name="T"/> into a procedural wrapper of <see cref="Optional{T}"/> 
        /// </summary>
        /// <param name="value">Value to wrap into an optional procedural wrapper</param>
        public static implicit operator Optional<T>(T value)
        {
            // Lets a plain T be assigned or returned where an Optional<T> is expected, as JSONFile
            // does with converted values. A null maps to None.
            return Optional<T>.From(value);
        }

        /// <summary>
        /// Returns whether the optional bears a value or not
        /// </summary>
        /// <returns>Whether the optional bears a value or not</returns>
        public bool IsSome()
        {
            return m_hasValue;
        }

        /// <summary>
        /// Checks if a value is stored in the optional and unpacks it, otherwise returns <c>false</c><br/>
        /// See <c>Unwrap/Trap</c> in Functional and <c>Execution & Reset Point</c> in Object-Oriented abstraction
        /// </summary>
        /// <param name="value">Value to return</param>
        /// <returns>Whether a value was unpacked from the optional or not</returns>
        public bool IsSome(out T value)
        {
            // The out value is written in both cases, default(T) when empty, so callers must check
            // the returned flag before using it.
            value = m_value;
            return m_hasValue;
        }

        /// <summary>
        /// Returns whether the optional is empty or not
        /// </summary>
        /// <returns>Whether the optional is empty or not</returns>
        public bool IsNone()
        {
            return !m_hasValue;
        }

        /// <summary>
        /// Checks if a value is stored in the optional and unpacks it, otherwise returns <c>false</c><br/>
        /// See <c>Unwrap/Trap</c> in Functional and <c>Execution & Reset Point</c> in Object-Oriented abstraction
        /// </summary>
        /// <param name="value">The temporary where to copy the result to iff the optional contain a value</param>
        /// <returns>Whether a value is stored inside the optional or not</returns>
        public bool TryUnpack(ref T value)
        {
            bool retval;
            // Leaves value untouched when empty, so whatever the caller put in it beforehand stays
            // as the fallback.
            if (IsSome() == true)
            {
                value = m_value;
                retval = true;
            }
            else
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Unpacks the value into a temporary, or returns a default value to continue processing<br/>
        /// See <c>Unwrap/Trap Or/Default</c> in Functional and <c>Execution & Reset Point</c> in Object-Oriented abstraction 
        /// </summary>
        /// <param name="fallbackValue">Default value to return in case the optional is empty</param>
        /// <returns>The stored value if the optional bears a value, otherwise the default value</returns>
        public T UnpackOr(T fallbackValue)
        {
            // Emptiness, not the stored value, decides: None().UnpackOr(5) returns 5, but
            // Some(0).UnpackOr(5) returns 0.
            if (m_hasValue == false)
            {
                return fallbackValue;
            }
            return m_value;
        }

        /// <summary>
        /// Pattern matches an optional state with a callback for executing its content if it bears a value, otherwise executes a callback that returns a specific
        /// type through a lambda user-defined fallback<br/>
        /// See <c>Lambdas & Pattern Matching</c> in Functional and <c>Execution Point</c> in Object-Oriented abstraction
        /// </summary>
        /// <typeparam name="TResult">The data type the lambdas should return</typeparam>
        /// <param name="some">The lambda bearing the effectful routine to execute in case the optional bears a value</param>
        /// <param name="none">The lambda bearing the procedure to execute in case the optional is empty</param>
        /// <returns>The result of the executed lambda</returns>
        public TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none)
        {
            // Exactly one lambda runs and its result is returned, so both must produce the same
            // TResult.
            if (m_hasValue == false)
            {
                return none();
            }
            return some(m_value);
        }

        /// <summary>
        /// Pattern matches an optional state with a callback for executing its contents if it bears a value, otherwise executes a callback with a
        /// user-defined fallback void callback<br/>
        /// See <c>Lambdas & Pattern Matching</c> in Functional and <c>Execution Point</c> in Object-Oriented abstraction
        /// </summary>
        /// <param name="some">The lambda bearing the effectful routine to execute in case the optional bears a value</param>
        /// <param name="none">The lambda bearing the procedure to execute in case the optional is empty</param>
        public void Switch(Action<T> some, Action none)
        {
            // JSONFile's LoadArray uses this to either add a deserialized item or record an error.
            if (m_hasValue == true)
            {
                some(m_value);
            }
            else
            {
                none();
            }
        }
    }
}
