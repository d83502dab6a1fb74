using System;
using System.Collections.Generic;

namespace Elcs
{
    internal enum EXPRKIND
    {
        // statements
        BLOCK, STMTAS, RETURN, DECL, LABEL, GOTO, GOTOIF, SWITCH, SWITCHLABEL, TRY, HANDLER, THROW,
        NOOP, DEBUGNOOP, DELIM,
        // expressions
        BINOP, CALL, EVENT, FIELD, LOCAL, CONSTANT, CLASS, NSPACE, ERROR, FUNCPTR, PROP, MULTI, MULTIGET, STTMP,
        LDTMP, FREETMP, WRAP, CONCAT, ARRINIT, CAST, TYPEOF, SIZEOF, ZEROINIT, MEMGRP, ANONMETH, LAMBDAEXPR,
        DBLQMARK,
        // EXPRBINOP kinds (EXPRBINOP even when unary: Operand2 null)
        LIST, ASSG, ARRINDEX, NEWARRAY,
        EQ, NE, LT, LE, GT, GE,
        ADD, SUB, MUL, DIV, MOD, NEG, UPLUS,
        BITAND, BITOR, BITXOR, BITNOT, LSHIFT, RSHIFT,
        LOGAND, LOGOR, LOGNOT,
        SEQUENCE, SEQREV, QMARK, ARRLEN, IS, AS,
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
        ISFINALLY = LITERALCONST,       // EXPRTRY: try-finally (HandlersExpr the finally block)
        BOX = 0x400,                    // EXPRCAST: value type to object/ValueType/Enum/interface
        UNBOX = 0x800,                  // EXPRCAST: object/interface to value type (unbox.any)
        REFCHECK = 0x1000,              // EXPRCAST: checked reference conversion (castclass)
        CHECKOVERFLOW = 0x2000,         // EXPRCAST, arithmetic EXPRBINOP, EXPRMULTI: checked context
        NEWOBJCALL = 0x4000,            // EXPRCALL: object creation (newobj); ObjectExpr null
        BASECALL = 0x8000,              // EXPRCALL, EXPRPROP: non-virtual call through base
        NEEDSRET = 0x10000,             // EXPRBLOCK: the method body, whose end is reachable (emit ret)
        ASLEAVE = 0x20000,              // EXPRGOTO, EXPRGOTOIF, EXPRRETURN: leaves a try or catch (leave)
        ISPOSTOP = 0x40000,             // EXPRMULTI: postfix ++/--, the value is the old one
        GOTOCASE = 0x80000,             // EXPRGOTO: goto case / goto default
    }

    internal enum DELIMKIND
    {
    }

    internal enum TEMP_KIND
    {
    }
}
