/*
 * Numbers the predefined types the compiler binds by metadata name, and maps each number to its
 * name, a required flag and an attribute-blob type code. Both PredefType tables are indexed by the
 * enum's value, so the order of the enum members, the names entries and the table bytes must
 * match. TYPESYM range tests such as IsSimpleType also rely on that order.
 */
namespace Elcs
{
    // The simple types come first (BYTE..ULONG), SBYTE..ULONG are the non-CLS ones.
    internal enum PREDEFTYPE
    {
        /// <summary>
        /// BYTE..ULONG are the values 0 to 12 and SBYTE..ULONG are 9 to 12. TYPESYM.IsSimpleType
        /// tests for at most ULONG, IsQSimpleType tests the SBYTE..ULONG range, and PredefFundType
        /// maps each of these types.
        /// </summary>
        BYTE, SHORT, INT, LONG, FLOAT, DOUBLE, DECIMAL, CHAR, BOOL, SBYTE, USHORT, UINT, ULONG,
        INTPTR, UINTPTR, OBJECT, STRING, ARRAY, TYPE, VALUE, ENUM, REFANY,
        DELEGATE, MULTIDEL, EXCEPTION, ATTRIBUTE, ATTRIBUTETARGETS, IDISPOSABLE, IENUMERABLE, IENUMERATOR,
        IASYNCRESULT, ASYNCCBDEL, CRITICAL, RUNTIMEHELPERS, ARGITERATOR, ARGUMENTHANDLE, TYPEHANDLE, FIELDHANDLE, METHODHANDLE,
        SECURITYACTION, SECURITYATTRIBUTE, SECURITYPERMATTRIBUTE, UNVERIFCODEATTRIBUTE, DEBUGGABLEATTRIBUTE,
        ATTRIBUTEUSAGE, OBSOLETE, CONDITIONAL, CLSCOMPLIANT, PARAMS, DEFAULTMEMBER, INDEXERNAME, EXTENSION,
        COMIMPORT, COCLASS, STRUCTOFFSET, DEFAULTCHARSET, FRIENDASSEMBLY, KEYFILE, KEYNAME, DELAYSIGN, DEBUGGERHIDDEN,
        DECIMALCONSTANT, FIXEDBUFFER,
        RUNTIMECOMPATIBILITY, COMPILATIONRELAXATIONS, COMPILERGENERATED, UNSAFEVALUETYPE,
        /// <summary>
        /// ACTIVATOR is the last type with a name; names has exactly one entry per member up to
        /// here, 76 in all.
        /// </summary>
        G_IENUMERABLE, G_IENUMERATOR, G_ICOLLECTION, G_ILIST, G_OPTIONAL, LINQ_ENUMERABLE, EXPRESSION, G_EXPRESSION, ACTIVATOR,
        /// <summary>
        /// UNDEFINED, value 76, sizes SerializationTypeTable. GetPredefType returns it for types
        /// that are not predefined, and it has no entry in names.
        /// </summary>
        UNDEFINED,
        /// <summary>
        /// Coming after UNDEFINED, VOID has no slot in either PredefType table.
        /// </summary>
        VOID,       // the keyword void in a PREDEFINEDTYPENODE; no aggregate
    }

    internal static class PredefType
    {
        // Custom attribute blob type codes (CorSerializationType) by PREDEFTYPE, in the enum's order; 0: none.
        internal static readonly byte[] SerializationTypeTable =
            Table(0x05, 0x06, 0x08, 0x0a, 0x0c, 0x0d, 0, 0x03, 0x02, 0x04, 0x07, 0x09, 0x0b, 0, 0, 0x51, 0x0e, 0, 0x50);

        /// <summary>
        /// Builds a table of UNDEFINED + 1 zeroed bytes and copies the given values to its start.
        /// Only the first 19 types, BYTE through TYPE, get a code, and every later type reads 0;
        /// more than 77 values would make CopyTo throw.
        /// </summary>
        static byte[] Table(params byte[] first)
        {
            byte[] table = new byte[(int)PREDEFTYPE.UNDEFINED + 1];
            first.CopyTo(table, 0);
            return table;
        }

        // Full metadata names by PREDEFTYPE, in the enum's order; '!' marks the required ones.
        static readonly string[] names = {
            "!System.Byte", "!System.Int16", "!System.Int32", "!System.Int64", "!System.Single", "!System.Double", "!System.Decimal",
            "!System.Char", "!System.Boolean", "!System.SByte", "!System.UInt16", "!System.UInt32", "!System.UInt64",
            "!System.IntPtr", "!System.UIntPtr", "!System.Object", "!System.String", "!System.Array", "!System.Type",
            "!System.ValueType", "!System.Enum", "System.TypedReference",
            "!System.Delegate", "!System.MulticastDelegate", "!System.Exception", "!System.Attribute", "System.AttributeTargets",
            "!System.IDisposable", "!System.Collections.IEnumerable", "!System.Collections.IEnumerator",
            "System.IAsyncResult", "System.AsyncCallback", "System.Threading.Monitor", "System.Runtime.CompilerServices.RuntimeHelpers",
            "System.ArgIterator", "System.RuntimeArgumentHandle", "System.RuntimeTypeHandle", "System.RuntimeFieldHandle", "System.RuntimeMethodHandle",
            "System.Security.Permissions.SecurityAction", "System.Security.Permissions.SecurityAttribute",
            "System.Security.Permissions.SecurityPermissionAttribute", "System.Security.UnverifiableCodeAttribute",
            "System.Diagnostics.DebuggableAttribute",
            "System.AttributeUsageAttribute", "System.ObsoleteAttribute", "System.Diagnostics.ConditionalAttribute",
            "System.CLSCompliantAttribute", "System.ParamArrayAttribute", "System.Reflection.DefaultMemberAttribute",
            "System.Runtime.CompilerServices.IndexerNameAttribute", "System.Runtime.CompilerServices.ExtensionAttribute",
            "System.Runtime.InteropServices.ComImportAttribute", "System.Runtime.InteropServices.CoClassAttribute",
            "System.Runtime.InteropServices.FieldOffsetAttribute", "System.Runtime.InteropServices.DefaultCharSetAttribute",
            "System.Runtime.CompilerServices.InternalsVisibleToAttribute", "System.Reflection.AssemblyKeyFileAttribute",
            "System.Reflection.AssemblyKeyNameAttribute", "System.Reflection.AssemblyDelaySignAttribute",
            "System.Diagnostics.DebuggerHiddenAttribute",
            "System.Runtime.CompilerServices.DecimalConstantAttribute", "System.Runtime.CompilerServices.FixedBufferAttribute",
            "System.Runtime.CompilerServices.RuntimeCompatibilityAttribute", "System.Runtime.CompilerServices.CompilationRelaxationsAttribute",
            "System.Runtime.CompilerServices.CompilerGeneratedAttribute", "System.Runtime.CompilerServices.UnsafeValueTypeAttribute",
            "System.Collections.Generic.IEnumerable`1", "System.Collections.Generic.IEnumerator`1", "System.Collections.Generic.ICollection`1",
            "System.Collections.Generic.IList`1", "System.Nullable`1", "System.Linq.Enumerable",
            "System.Linq.Expressions.Expression", "System.Linq.Expressions.Expression`1", "System.Activator",
        };

        /// <summary>
        /// Strips the required marker: FullName(PREDEFTYPE.INT) gives System.Int32.
        /// </summary>
        internal static string FullName(PREDEFTYPE pt) => names[(int)pt].TrimStart('!');
        /// <summary>
        /// IsRequired(REFANY) is false because its entry lacks the '!', while IsRequired(OBJECT) is
        /// true.
        /// </summary>
        internal static bool IsRequired(PREDEFTYPE pt) => names[(int)pt][0] == '!';
    }

    internal enum FUNDTYPE
    {
        /// <summary>
        /// TYPESYM.FundamentalType and PredefFundType produce these values. CHAR maps to U2, BOOL
        /// to I1, an enum to its underlying type's value, a class or interface to REF, and a type
        /// parameter to VAR.
        /// </summary>
        NONE, I1, I2, I4, U1, U2, U4, I8, U8, R4, R8, REF, STRUCT, PTR, VAR,
    }
}
