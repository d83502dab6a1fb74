/*
 * Field access node with a receiver, the field with its type, and an Offset that stays -1 until
 * assigned. FixedAgg reads the field's FixedAggSym.
 */
namespace Elcs
{
    internal class EXPRFIELD : EXPR
    {
        internal EXPR ObjectExpr;
        internal AGGSYM FixedAgg()
        {
            if (this.FieldWithType == null)
                return null;
            else
                return this.FieldWithType.FieldSym.FixedAggSym;
        }
        internal FieldWithType FieldWithType = new FieldWithType();
        internal int Offset = -1;

    }
}
