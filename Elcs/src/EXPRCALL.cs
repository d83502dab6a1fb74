/*
 * Call node with a receiver, an argument expression and the instantiated method.
 */
namespace Elcs
{
    internal class EXPRCALL : EXPR
    {
        internal EXPR ObjectExpr;
        internal EXPR ArgumentsExpr;
        internal MethWithInst MethodWithInst = new MethWithInst();

    }
}
