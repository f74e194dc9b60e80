/*
 * Defines an empty unit type, a fixed set of error codes and a Result<T> that holds either a value
 * or an Error. A result counts as successful only when its error's code is 0, so every check
 * relies on Error equality, which compares codes. Values and Errors convert implicitly into
 * results, so methods can return either one directly. AndThen, OrElse, Match and the unpack
 * helpers chain or extract outcomes and pass the first error along unchanged.
 */
namespace Harmony.Grounds;

public sealed class _
{
    /// <summary>
    /// Any bool?, including null, becomes a new empty instance, and the value itself is discarded.
    /// </summary>
    public static implicit operator _(bool? value)
    {
        return new _();
    }

    public _()
    {
    }
}

public sealed class Error
{
    private readonly short m_code;
    private readonly string m_description;

    public short Code => m_code;

    private Error(short code, string description)
    {
        m_code        = code;
        m_description = description;
    }

    /// <summary>
    /// Compares codes only, so two separately created errors with the same code are equal. Both
    /// operands are dereferenced, so neither may be null.
    /// </summary>
    public static bool operator ==(Error first, Error second)
    {
        return first.m_code == second.m_code;
    }

    public static bool operator !=(Error first, Error second)
    {
        return !(first == second);
    }

    public override bool Equals(object? other)
    {
        return other is Error && this == (Error)other;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(m_code, m_description.GetHashCode());
    }

    public override string ToString()
    {
        return $"{m_description} ({m_code})";
    }

    /// <summary>
    /// Each of these properties builds a new instance on every read, which is why results compare
    /// errors by code and never by reference.
    /// </summary>
    public static Error AAOK =>                     new Error(0, "Success");
    public static Error AAERROR =>                  new Error(1, "Failure");
    public static Error AAERROR_INVALID_PARAM =>    new Error(2, "Invalid parameter");
    public static Error AAERROR_NOT_FOUND =>        new Error(3, "Value not found");
    public static Error AAERROR_NOT_INITIALIZED =>  new Error(4, "Not initialized");
    public static Error AAERROR_EXCEPTION =>        new Error(5, "Exception caught");
    public static Error AAERROR_TIMEOUT =>          new Error(6, "Timeout reached");
    public static Error AAERROR_ALREADY_EXIST =>    new Error(7, "Element already exists");
    public static Error AAERROR_FAIL_CONNECTION =>  new Error(8, "Connection failure");
}

public class Result<T>
{
    private readonly T m_value;
    private readonly Error m_error;

    public T Value => m_value;
    public Error Error => m_error;

    public override string ToString()
    {
        return $"{m_error}";
    }

    private Result(T value, Error error)
    {
        m_value = value;
        m_error = error;
    }

    public bool Ok()
    {
        return m_error == Error.AAOK;
    }

    public bool Err()
    {
        return !Ok();
    }

    public static Result<T> Ok(T value)
    {
        return new Result<T>(value, Error.AAOK);
    }

    /// <summary>
    /// Lets a method that returns Result&lt;T&gt; return a plain value, which becomes a success, or
    /// an Error, which becomes a failure holding a default value.
    /// </summary>
    public static implicit operator Result<T>(T value)
    {
        return new Result<T>(value, Error.AAOK);
    }

    public static Result<T> Err(Error error)
    {
        return new Result<T>(default!, error);
    }

    public static implicit operator Result<T>(Error error)
    {
        return new Result<T>(default!, error);
    }

    public TResult Match<TResult>(Func<T, TResult> okFunction, Func<Error, TResult> errFunction)
    {
        if (!Ok())
        {
            return errFunction(m_error);
        }
        return okFunction(m_value);
    }

    public Result<U> AndThen<U>(Func<T, Result<U>> nextFunction)
    {
        if (!Ok())
        {
            return Result<U>.Err(m_error);
        }

        return nextFunction(m_value);
    }

    /// <summary>
    /// Awaits the next step only on success. On failure it completes with the same error and never
    /// calls the function.
    /// </summary>
    public async Task<Result<U>> AndThen<U>(Func<T, Task<Result<U>>> nextFunction)
    {
        if (Ok())
        {
            return await nextFunction(m_value);
        }
        return Result<U>.Err(m_error);
    }

    public Result<T> OrElse(Func<Result<T>> fallback)
    {
        if (Err())
        {
            return fallback();
        }
        return this;
    }

    /// <summary>
    /// On success, copies the value into the caller's variable and returns true. On failure, leaves
    /// that variable untouched, returns false and wraps the error in a Result&lt;U&gt; that the
    /// caller can return from a method with another result type.
    /// </summary>
    public bool TryUnpack<U>(ref T value, out Result<U> result)
    {
        if (Ok())
        {
            value = m_value;
            result = Error.AAOK;
            return true;
        }
        result = m_error;
        return false;
    }

    public Optional<T> Unpack<U>(out Result<U> error)
    {
        if (Ok())
        {
            error = Error.AAOK;
            return Optional<T>.Some(m_value);
        }
        error = m_error;
        return Optional<T>.None();
    }

    public T UnpackOr(T fallbackValue)
    {
        if (Err())
        {
            return fallbackValue;
        }
        return m_value;
    }
}

/// <summary>
/// The other forms in which callers unpack a result: into a variable and a result of their own
/// that keep their values on failure (ref), or that are both set in every case (out).
/// </summary>
public static class ResultUnpacking
{
    public static bool TryUnpack<T, U>(this Result<T> source, ref T value, ref Result<U> result)
    {
        return source.TryUnpack(ref value, out result);
    }

    public static bool TryUnpack<T>(this Result<T> source, out T value, out Result<_> result)
    {
        value = source.Value;
        return source.TryUnpack(ref value, out result);
    }
}
