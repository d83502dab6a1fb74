using System;
using System.Collections.Generic;

namespace Elcs
{
    // Predefined types; the simple types come first (BYTE..ULONG), SBYTE..ULONG are the non-CLS ones.
    internal enum PREDEFTYPE
    {
        BYTE, SHORT, INT, LONG, FLOAT, DOUBLE, DECIMAL, CHAR, BOOL, SBYTE, USHORT, UINT, ULONG,
        INTPTR, UINTPTR, OBJECT, STRING, DELEGATE, MULTIDEL, ARRAY, EXCEPTION, TYPE, MONITOR, VALUE, ENUM, REFANY,
        IENUMERABLE, IENUMERATOR, IDISPOSABLE,
        SECURITYACTION, SECURITYATTRIBUTE, SECURITYPERMATTRIBUTE, UNVERIFCODEATTRIBUTE, DEBUGGABLEATTRIBUTE,
        ATTRIBUTEUSAGE, OBSOLETE, CONDITIONAL, CLSCOMPLIANT, DECIMALCONSTANT, FIXEDBUFFER,
        RUNTIMECOMPATIBILITY, COMPILATIONRELAXATIONS, COMPILERGENERATED, UNSAFEVALUETYPE,
        G_ILIST, G_IENUMERABLE, G_IENUMERATOR, G_OPTIONAL, LINQ_ENUMERABLE,
        UNDEFINED,
        VOID,   // PREDEFINEDTYPENODE only: the keyword void
    }

    internal static class PredefType
    {
        // Custom attribute blob type codes (CorSerializationType) by PREDEFTYPE, in the enum's order; 0: none.
        internal static readonly byte[] SerializationTypeTable =
            Table(0x05, 0x06, 0x08, 0x0a, 0x0c, 0x0d, 0, 0x03, 0x02, 0x04, 0x07, 0x09, 0x0b, 0, 0, 0x51, 0x0e, 0, 0, 0, 0, 0x50);

        static byte[] Table(params byte[] first)
        {
            byte[] table = new byte[(int)PREDEFTYPE.UNDEFINED + 1];
            first.CopyTo(table, 0);
            return table;
        }
    }

    // How a type is represented at run time.
    internal enum FUNDTYPE
    {
        NONE, I1, I2, I4, U1, U2, U4, I8, U8, R4, R8, REF, STRUCT, PTR, VAR,
    }
}
