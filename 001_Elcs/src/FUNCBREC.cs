using System;
using System.Collections.Generic;

namespace Elcs
{
    // Binds method bodies and attribute arguments into EXPR trees.
    internal class FUNCBREC
    {
        internal COMPILER Compiler;
        internal bool? UnsafeState;  // null: unknown (taken from the context)

        internal FUNCBREC(COMPILER compiler) { Compiler = compiler; }

        internal void SetUnsafe(bool isUnsafe) { UnsafeState = isUnsafe; }
        internal void ResetUnsafe() { UnsafeState = null; }
        internal void DiscardLocalState() { }  // no per-method state held yet

        internal bool IsThisPointer(EXPR expr) => expr.Kind == EXPRKIND.LOCAL && ((EXPRLOCAL)expr).LocVarSym.IsThis;

        internal EXPR BindSimplePredefinedAttribute(PREDEFTYPE pt) { throw new NotImplementedException(); }
        internal EXPRBLOCK BindSimplePredefinedAttribute(PREDEFTYPE pt, EXPR args) { throw new NotImplementedException(); }
        internal EXPR BindSkipVerifyArgs() { throw new NotImplementedException(); }
        internal EXPR BindSkipVerifyNamedArgs() { throw new NotImplementedException(); }
        internal EXPR BindDebuggableArgs() { throw new NotImplementedException(); }
        internal EXPR BindCompilationRelaxationsAttributeArgs() { throw new NotImplementedException(); }
        internal EXPR BindRuntimeCompatibilityAttributeNamedArgs() { throw new NotImplementedException(); }
        internal EXPR BindFixedBufferArgs(MEMBVARSYM fieldSym) { throw new NotImplementedException(); }
        // Called by CLSDREC: the bound body of a method (null after an error), the value of a constant, the
        // constructor call and named arguments (a LIST of assignments) of an attribute.
        internal EXPRBLOCK CompileMethod(METHSYM meth, BASENODE tree, METHINFO info, AGGINFO aggInfo) { throw new NotImplementedException(); }
        internal EXPR BindConstInitializer(MEMBVARSYM field, BASENODE tree) { throw new NotImplementedException(); }
        internal EXPR BindAttribute(PARENTSYM context, AGGTYPESYM attrType, ATTRNODE attr, out EXPR namedArgs) { throw new NotImplementedException(); }
    }

    internal class AnonMethInfo
    {
        internal bool Compiled;
    }

    internal static class CObjectID
    {
        static int lastID;
        internal static int GenerateID() => System.Threading.Interlocked.Increment(ref lastID);
    }
}
