/*
 * Throw statement with the thrown object expression.
 */
namespace Elcs
{
    internal class EXPRTHROW : EXPRSTMT
    {
        internal EXPR ObjectExpr;

    }
}
