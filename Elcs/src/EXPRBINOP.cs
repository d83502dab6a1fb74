/*
 * Binary node with two operands, also used for SEQUENCE, SEQREV and LIST chains.
 */
namespace Elcs
{
    internal class EXPRBINOP : EXPR
    {
        internal EXPR Operand1;
        internal EXPR Operand2;

    }
}
