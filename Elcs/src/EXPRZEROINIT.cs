/*
 * Zero-initialization node with an optional operand that HasSideEffects inspects.
 */
namespace Elcs
{
    internal class EXPRZEROINIT : EXPR
    {
        internal EXPR Operand;

    }
}
