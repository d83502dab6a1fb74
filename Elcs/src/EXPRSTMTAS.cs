/*
 * Statement wrapping a single expression.
 */
namespace Elcs
{
    internal class EXPRSTMTAS : EXPRSTMT
    {
        internal EXPR Expr;

    }
}
