/*
 * Constant expression node whose string value may be held as a base string plus a pending list of
 * pieces. RealizeStringConstant joins these on demand. IsEqual and GetStringValue realize the list
 * first, so callers see the full string.
 */
using System.Text;

namespace Elcs
{
    internal class EXPRCONSTANT : EXPR
    {
        private CONSTVAL constValue = new CONSTVAL();
        /// <summary>
        /// Head of the pending pieces: LIST nodes chain through Operand2 with the piece in
        /// Operand1, and a non-LIST node ends the chain as the last piece.
        /// </summary>
        internal EXPR List;
        internal EXPR ListLast;
        internal CONSTVAL ConstVal
        {
            get
            {
                return this.constValue;
            }
            set
            {
                this.constValue = value;
            }
        }
        internal void ClearList()
        {
            this.List = null;
            this.ListLast = null;
        }
        /// <summary>
        /// Appends each constant piece's string to the base string, skipping null strings and
        /// non-constant pieces. For example, base "a" with pieces "b" and "c" becomes "abc".
        /// Clearing the list afterwards makes later calls return at once.
        /// </summary>
        internal void RealizeStringConstant()
        {
            if (this.List == null)
                return;
            StringBuilder stringBuilder = new StringBuilder();
            string str = this.constValue.GetString();
            if (str != null)
                stringBuilder.Append(str);
            for (EXPR exp = this.List; exp != null; exp = exp.Kind == EXPRKIND.LIST ? ((EXPRBINOP)exp)
                .Operand2 : null)
            {
                EXPR expr = exp.Kind == EXPRKIND.LIST ? ((EXPRBINOP)exp).Operand1 : exp;
                EXPRCONSTANT exprconstant = expr as EXPRCONSTANT;
                if (exprconstant != null)
                {
                    string s;
                    if ((s = exprconstant.constValue.GetString()) != null)
                        stringBuilder.Append(s);
                }
            }
            this.constValue.SetString(stringBuilder.ToString());
            this.List = null;
            this.ListLast = null;
        }
        internal bool IsNull()
        {
            FUNDTYPE ft = this.TypeSym.FundamentalType();
            if (ft != FUNDTYPE.REF)
                return false;
            else
                return this.constValue.IsNull;
        }
        internal bool IsEqual(EXPRCONSTANT expr)
        {
            FUNDTYPE ft1 = this.TypeSym.FundamentalType();
            FUNDTYPE ft2 = expr.TypeSym.FundamentalType();
            // A reference constant never equals a non-reference one.
            if (ft1 == FUNDTYPE.REF ^ ft2 == FUNDTYPE.REF)
                return false;
            if (this.List != null)
                this.RealizeStringConstant();
            if (expr.List != null)
                expr.RealizeStringConstant();
            if (ft1 == FUNDTYPE.REF)
            {
                if (this.constValue.GetString() == null)
                    return expr.constValue.GetString() == null;
                // Strings compare ordinally; two null strings count as equal, but one null and one
                // non-null do not.
                if (expr.constValue.GetString() == null || !string.Equals(this.constValue.GetString(), expr.constValue.GetString()))
                    return false;
                this.constValue.SetString(expr.constValue.GetString());
                return true;
            }
            // Non-reference constants compare by their GetI64Value results.
            return this.GetI64Value() == expr.GetI64Value();
        }
        internal string GetStringValue()
        {
            if (this.List != null)
                this.RealizeStringConstant();
            return this.constValue.GetString();
        }
        /// <summary>
        /// Integral types are read as long; every other fundamental type yields 0.
        /// </summary>
        internal long GetI64Value()
        {
            FUNDTYPE ft = this.TypeSym.FundamentalType();
            switch (ft)
            {
                case FUNDTYPE.I1:
                case FUNDTYPE.I2:
                case FUNDTYPE.I4:
                case FUNDTYPE.U1:
                case FUNDTYPE.U2:
                case FUNDTYPE.U4:
                case FUNDTYPE.I8:
                case FUNDTYPE.U8:
                    return this.constValue.GetLong();
                default:
                    return 0L;
            }
        }
    }
}
