/*
 * Node with an operand expression and two call expressions, OpX, CallTF and CallOp.
 */
namespace Elcs
{
    internal class EXPRUSERLOGOP : EXPR
    {
        internal EXPR OpX;
        internal EXPR CallTF;
        internal EXPR CallOp;

    }
}
