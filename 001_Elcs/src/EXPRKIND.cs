using System;
using System.Collections.Generic;

namespace Elcs
{
    internal enum EXPRKIND
    {
        NOOP, DELIM,
        CALL, EVENT, FIELD, LOCAL, CONSTANT, ERROR, FUNCPTR, PROP, LDTMP, WRAP, CONCAT, ARRINIT, CAST,
        TYPEOF, SIZEOF, ZEROINIT, MEMGRP, ANONMETH, LAMBDAEXPR, DBLQMARK,
        LIST, SEQUENCE, SEQREV,
    }

    [Flags]
    internal enum EXPRFLAG
    {
        BINOP = 0x1,
        UNARY = 0x2,
        ASSGOP = 0x4,
        LITERALCONST = 0x8,
        USERDEFINEDCONVERSION = 0x10,
        ARRAYINIT = 0x20,
        CSHARP2 = 0x40,
        CALLCNOINLINE = 0x80,
        UNREACHABLEBEGIN = 0x100,
        UNREACHABLEEND = 0x200,
    }

    internal enum DELIMKIND
    {
    }

    internal enum TEMP_KIND
    {
    }
}
