/*
 * Local declaration statement with the declared local symbol and its initializer.
 */
namespace Elcs
{
    internal class EXPRDECL : EXPRSTMT
    {
        internal LOCVARSYM LocVarSym;
        internal EXPR InitialExpr;

    }
}
