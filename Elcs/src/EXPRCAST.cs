/*
 * Conversion node wrapping a single operand expression.
 */
namespace Elcs
{
    internal class EXPRCAST : EXPR
    {
        internal EXPR Operand;

    }
}
