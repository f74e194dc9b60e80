/*
 * Provides marker attributes, a way to attach a string to enum fields and read it back by
 * reflection, and random string generation whose character sets are those attached strings.
 */
using System;
using System.Reflection;
using System.Text;

namespace Harmony.Grounds.Tools
{
    /// ============================================================
    /// This section describes the attributes we use in all our software
    /// ONLY to add context to methods and/or classes, simplify the code allow
    /// quickly detect bugs, leaks and more.
    /// ============================================================

    [AttributeUsage(AttributeTargets.Method)]
    public class AsyncVoidMethodAttribute: Attribute { }

    /// <summary>
    /// These marker attributes carry no data; Runnable.Dispose(bool) is tagged with DisposalMethod.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DisposalMethodAttribute: Attribute {}

    /// ============================================================
    /// This section describes the classes we use in the project
    /// to perform multiple same actions to simplify the code.

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumStringValue : System.Attribute {

        public      string Value { get; }

        public      EnumStringValue(string value) => Value = value;

    };

    public static class EnumExtensions {

        /// <summary>
        /// Looks up the enum field named by value.ToString() and returns the first EnumStringValue
        /// on it. The result is empty for a null value, for a value whose text names no field (an
        /// undefined number prints as digits), or for a field without the attribute.
        /// </summary>
        public static string GetEnumStringValue(this System.Enum value) {
            string output = string.Empty;
            if (null != value) {
                System.Reflection.FieldInfo? field = value.GetType().GetField(value.ToString());
                if (null != field) {
                    var attributes = field.GetCustomAttributes(typeof(EnumStringValue), false);
                    if (0 < attributes.Length) {
                        output = ((EnumStringValue) attributes[0]).Value;
                    }
                }
            }
            return output;
        }

    }

    public class String {

        public enum Charset {
            [EnumStringValue("abcdefghijklmnopqrtsuvwxyz")]
            LOWERCASES,
            [EnumStringValue("ABCDEFGHIJKLMNOPQRSTUVWXYZ")]
            UPPERCASES,
            [EnumStringValue("0123456789")]
            NUMERIC,
            [EnumStringValue("abcdefghijklmnopqrtsuvwxyz0123456789")]
            ALPHANUMERIC_LOWER,
            [EnumStringValue("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789")]
            ALPHANUMERIC_UPPER,
            [EnumStringValue("abcdefghijklmnopqrtsuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789")]
            ALPHANUMERIC_FULL
        };

        /// <summary>
        /// Each of the size characters is picked on its own and uniformly from the charset's
        /// attached string, so NUMERIC with size 4 gives four digits such as 0371; a size of zero
        /// or less gives an empty string.
        /// </summary>
        public static string GenerateRandom(Charset set, int size) {
            string output = string.Empty;
            if (0 < size) {
                Random rand = new();

                var charSet = set.GetEnumStringValue();
                StringBuilder sb = new StringBuilder(size);
                for (int i = 0; i < size; ++i)
                {
                    sb.Append(charSet[rand.Next(charSet.Length)]);
                }
                output = sb.ToString();
            }
            return output;
        }
    };

};
