/*
 * Holds one constant as an object and converts it on request: each getter widens or narrows the
 * stored value into the asked-for type, and null and strings read as 0 in every numeric getter.
 */
using System;

namespace Elcs
{
    // A constant value: null, a boxed primitive, decimal or string.
    internal class CONSTVAL
    {
        internal object Value;

        internal CONSTVAL() { }
        internal CONSTVAL(object value) { Value = value; }

        internal bool IsNull => Value == null;
        internal bool IsBool => Value is bool;
        internal bool IsString => Value is string;

        internal object GetObject() => Value;
        internal string GetString() => Value as string;
        internal void SetString(string s) { Value = s; }
        /// <summary>
        /// A bool is returned as stored; any other value is true when its GetLong is nonzero.
        /// </summary>
        internal bool GetBool() => Value is bool ? (bool)Value : GetLong() != 0;
        /// <summary>
        /// Keeps the low 32 bits without overflow checks.
        /// </summary>
        internal int GetInt() => unchecked((int)GetLong());
        internal uint GetUInt() => unchecked((uint)GetLong());
        internal ulong GetULong() => Value is ulong ? (ulong)Value : unchecked((ulong)GetLong());

        internal long GetLong()
        {
            if (Value == null || Value is string) return 0;
            if (Value is bool) return (bool)Value ? 1 : 0;
            // A ulong is reinterpreted, so ulong.MaxValue reads as -1.
            if (Value is ulong) return unchecked((long)(ulong)Value);
            // Floating and decimal values go through double and are truncated toward zero, so 2.9
            // gives 2.
            if (Value is float || Value is double || Value is decimal) return (long)Convert.ToDouble(Value);
            return Convert.ToInt64(Value);
        }

        /// <summary>
        /// A ulong is converted as unsigned, so large values stay positive instead of going through
        /// GetLong.
        /// </summary>
        internal double GetDouble() => Value is double || Value is float || Value is decimal ? Convert.ToDouble(Value) : Value is ulong ? (double)(ulong)Value : GetLong();
        internal decimal GetDecimal() => Value is decimal ? (decimal)Value : Value is double || Value is float ? (decimal)Convert.ToDouble(Value) : Value is ulong ? (decimal)(ulong)Value : GetLong();
    }
}
