/*
 * Return statement with its value expression and current scope.
 */
namespace Elcs
{
    internal class EXPRRETURN : EXPRSTMT
    {
        internal SCOPESYM CurrentScopeSym;
        internal EXPR ObjectExpr;

    }
}
