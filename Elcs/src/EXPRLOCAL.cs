/*
 * Local variable reference node with its symbol, an expression-tree flag and a second type.
 */
namespace Elcs
{
    internal class EXPRLOCAL : EXPR
    {
        internal LOCVARSYM LocVarSym;
        internal bool ToExpressionTree;
        internal TYPESYM RealTypeSym;

    }
}
