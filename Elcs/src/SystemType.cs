using System;
using System.Reflection;
using System.Runtime;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


namespace Elcs
{
    /// <summary>
    /// Because we always push to the CLR's runtime Types (ie System.Int32 etc) we should
    /// not use the language types (like int).  SystemType is just a place to get at
    /// those common runtime types
    /// </summary>
    static class SystemType
    {
        // aliases for the most common core types
        internal readonly static Type VoidType = typeof(void);
        internal readonly static Type ByteType = typeof(Byte);
        internal readonly static Type ShortType = typeof(Int16);
        internal readonly static Type IntType = typeof(Int32);
        internal readonly static Type LongType = typeof(Int64);
        internal readonly static Type FloatType = typeof(Single);
        internal readonly static Type DoubleType = typeof(Double);
        internal readonly static Type DecimalType = typeof(Decimal);
        internal readonly static Type CharType = typeof(Char);
        internal readonly static Type BoolType = typeof(Boolean);
        internal readonly static Type SByteType = typeof(SByte);
        internal readonly static Type UShortType = typeof(UInt16);
        internal readonly static Type UIntType = typeof(UInt32);
        internal readonly static Type ULongType = typeof(UInt64);
        internal readonly static Type ObjectType = typeof(System.Object);
        internal readonly static Type StringType = typeof(System.String);
        /// <summary>
        /// The assembly holding System.Object, the core library on .NET Framework, used below to
        /// resolve types by name.
        /// </summary>
        internal readonly static System.Reflection.Assembly MsCorLib = System.Reflection.Assembly.GetAssembly
(typeof(Object));

        static Type nullableType = null;

        /// <summary>
        /// Loads the open generic Nullable&lt;T&gt; by its metadata name, where `1 is the
        /// type-parameter count. It is cached on first use without a lock; concurrent first calls
        /// may each look it up, and all store the same Type.
        /// </summary>
        internal static Type GetNullable() { if (nullableType == null) { nullableType = MsCorLib.GetType("System.Nullable`1"); } return nullableType; }
    }
}
