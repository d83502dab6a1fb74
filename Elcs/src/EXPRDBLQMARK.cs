/*
 * Three-part node with test, conversion and else expressions, all examined by HasSideEffects.
 */
namespace Elcs
{
    internal class EXPRDBLQMARK : EXPR
    {
        internal EXPR TestExpr;
        internal EXPR ConvertExpr;
        internal EXPR ElseExpr;
    }
}
