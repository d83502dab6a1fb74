/*
 * Property access node with a receiver, arguments, the property slot and its getter and setter
 * methods.
 */
namespace Elcs
{
    internal class EXPRPROP : EXPR
    {
        internal EXPR ObjectExpr;
        internal EXPR ArgumentsExpr;
        internal PropWithType SlotPropWithType = new PropWithType();
        internal MethWithType GetMethodWithType = new MethWithType();
        internal MethWithType SetMethodWithType = new MethWithType();

    }
}
