/*
 * Block statement node holding its statements, enclosing block, scope symbol and an exit bit set.
 */
namespace Elcs
{
    internal class EXPRBLOCK : EXPRSTMT
    {
        internal BitSet ExitBitSet = new BitSet();
        internal EXPRSTMT StatementsExpr;
        internal EXPRBLOCK OwningBlockExpr;
        internal SCOPESYM ScopeSym;

    }
}
