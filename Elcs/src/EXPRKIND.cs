using System;

namespace Elcs
{
    // Kinds of bound expressions, in SSCLI order: statements, expressions, then the operators of EXPRBINOP
    // (a unary operator is an EXPRBINOP with no Operand2).
    internal enum EXPRKIND
    {
        BLOCK, STMTAS, RETURN, DECL, LABEL, GOTO, GOTOIF, SWITCH, SWITCHLABEL, TRY, HANDLER, THROW,
        NOOP, DEBUGNOOP, DELIM,
        BINOP, CALL, EVENT, FIELD, LOCAL, CONSTANT, CLASS, NSPACE, ERROR, FUNCPTR, PROP, MULTI, MULTIGET,
        STTMP, LDTMP, FREETMP, WRAP, CONCAT, ARRINIT, CAST,
        TYPEOF, SIZEOF, ZEROINIT, USERLOGOP, MEMGRP, ANONMETH, LAMBDAEXPR, DBLQMARK,
        LIST, ASSG,
        ADD, SUB, MUL, DIV, MOD, NEG, UPLUS, BITAND, BITOR, BITXOR, BITNOT, LSHIFT, RSHIFT,
        EQ, NE, LT, LE, GT, GE, LOGAND, LOGOR, LOGNOT,
        SEQUENCE, SEQREV, SAVE, ARRINDEX, INDIR, ADDR, LOCALLOC, QMARK, ARRLEN, IS, AS, NEWARRAY,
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
        CHECKOVERFLOW = 0x400,  // arithmetic, NEG, CAST, MULTI: the checked instructions
        ISPOSTOP = 0x800,       // MULTI: x++ / x--, the value is the old one
        NEWOBJCALL = 0x1000,    // CALL of a constructor: newobj
        BASECALL = 0x2000,      // CALL: non-virtual (base.M(), or a struct's own method)
        REFCHECK = 0x10000,     // CAST: castclass (unbox.any for a type variable)
        ISFAULT = 0x20000,      // TRY: the handler block is a fault block, not a finally
        OPENTYPE = 0x40000,     // TYPEOF: the generic type definition of the type
    }

    internal enum DELIMKIND
    {
    }

    // Temporaries of the same type and kind share slots; the long-lived kinds keep their slot until freed.
    internal enum TEMP_KIND
    {
        SHORTLIVED, RETURN,
    }
}
