/*
 * Defines the base node of bound expression trees: each node carries a kind, flag bits, its source
 * tree node, a type and a per-instance ID, and the As* views downcast it by kind. The query
 * methods look through sequence nodes to find the value an expression yields, classify boolean
 * constants, test for zero or null constants and decide conservatively whether evaluating a node
 * could have side effects. A node kind with no case in HasSideEffects is treated as
 * side-effecting.
 */
namespace Elcs
{
    internal class EXPR
    {
        internal EXPRKIND Kind;
        internal EXPRFLAG Flags;
        internal BASENODE TreeNode;
        internal TYPESYM TypeSym;
        /// <summary>
        /// Drawn once at construction. Set does not copy it, so a copied node keeps its own ID.
        /// </summary>
        internal readonly int ExprID = CObjectID.GenerateID();

        internal EXPR()
        {
        }

        private void UpdateType()
        {
        }

        internal EXPR AsEXPR
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// The As* views use as-casts and yield null when the node is not of that subclass; AsEXPR
        /// simply returns the node.
        /// </summary>
        internal EXPRSTMT AsSTMT
        {
            get
            {
                return this as EXPRSTMT;
            }
        }

        internal EXPRBINOP AsBIN
        {
            get
            {
                return this as EXPRBINOP;
            }
        }

        internal EXPRLABEL AsANYLABEL
        {
            get
            {
                return this as EXPRLABEL;
            }
        }

        internal bool IsOK
        {
            get
            {
                return this.Kind != EXPRKIND.ERROR;
            }
        }

        /// <summary>
        /// True only for a FIELD node whose field symbol has a non-null FixedAggSym.
        /// </summary>
        internal bool IsFixedAggField
        {
            get
            {
                if (this.Kind == EXPRKIND.FIELD)
                    return ((EXPRFIELD)this).FixedAgg() != null;
                else
                    return false;
            }
        }

        /// <summary>
        /// Returns 1 only for a constant whose integer value equals 1 when sense is true, or 0 when
        /// sense is false; non-constants give 0.
        /// </summary>
        internal int IsTrue(bool sense)
        {
            return this.Kind == EXPRKIND.CONSTANT && (((EXPRCONSTANT)this).ConstVal.GetInt() ^ (sense ? 1 : 0)) == 0 ? 1 : 0;
        }

        /// <summary>
        /// For constants this is the opposite of IsTrue, so value 0 with sense true gives true.
        /// Non-constants are never false.
        /// </summary>
        internal bool IsFalse(bool sense)
        {
            if (this.Kind == EXPRKIND.CONSTANT)
                return !((((EXPRCONSTANT)this).ConstVal.GetInt() ^ (sense ? 1 : 0)) == 0);
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reduces to ConstantMatchesSense(GetConstantResult(), sense): IsTrueResult(true) holds
        /// for a constant True, and IsTrueResult(false) holds for a constant False.
        /// </summary>
        internal bool IsTrueResult(bool sense)
        {
            return this.IsFalseResult(!sense);
        }

        /// <summary>
        /// IsFalseResult(true) holds when the value is the constant False, seen through any
        /// SEQUENCE wrappers.
        /// </summary>
        internal bool IsFalseResult(bool sense)
        {
            return EXPR.ConstantMatchesSense(this.GetConstantResult(), !sense);
        }

        internal bool IsConstantResult()
        {
            return this.GetConstantResult() != EXPR.CONSTRESKIND.NotConst;
        }

        /// <summary>
        /// Follows SEQUENCE chains to the right operand, which carries the sequence's value, then
        /// reads a boolean from the constant found.
        /// </summary>
        internal EXPR.CONSTRESKIND GetConstantResult()
        {
            EXPR expr = this;
            while (expr != null)
            {
                switch (expr.Kind)
                {
                    case EXPRKIND.CONSTANT:
                        if ((expr as EXPRCONSTANT).ConstVal.GetBool())
                            return EXPR.CONSTRESKIND.True;
                        else
                            return EXPR.CONSTRESKIND.False;
                    case EXPRKIND.SEQUENCE:
                        expr = (expr as EXPRBINOP).Operand2;
                        continue;
                    default:
                        return EXPR.CONSTRESKIND.NotConst;
                }
            }
            // Reached only when a sequence's right operand is null, which ends the loop.
            throw new LogicError("EXPR.GetConstantResult");
        }

        internal static bool ConstantMatchesSense(
          EXPR.CONSTRESKIND crk,
          bool sense)
        {
            // NotConst never matches. Otherwise the comparison parses as (crk == True) == sense,
            // so True matches sense true and False matches sense false.
            if (crk == EXPR.CONSTRESKIND.NotConst)
                return false;
            else
                return crk == EXPR.CONSTRESKIND.True == sense;
        }

        internal bool IsNull()
        {
            // Requires a non-null type whose fundamental type is a reference; a constant of any
            // other fundamental type is never null here.
            return this.Kind == EXPRKIND.CONSTANT && this.TypeSym != null && (this.TypeSym.FundamentalType() == FUNDTYPE.REF && (this as EXPRCONSTANT).ConstVal.IsNull);
        }

        /// <summary>
        /// Compares the constant through the accessor that matches its fundamental type. Floats use
        /// a double comparison, so -0.0 counts as zero. STRUCT constants are read as decimal. A
        /// reference constant counts only when it is null and fDefValue is set.
        /// </summary>
        internal bool IsZero(bool fDefValue)
        {
            if (this.Kind == EXPRKIND.CONSTANT)
            {
                switch (this.TypeSym.FundamentalType())
                {
                    case FUNDTYPE.I1:
                    case FUNDTYPE.I2:
                    case FUNDTYPE.I4:
                    case FUNDTYPE.U1:
                    case FUNDTYPE.U2:
                        return ((EXPRCONSTANT)this).ConstVal.GetInt() == 0;
                    case FUNDTYPE.U4:
                        return ((EXPRCONSTANT)this).ConstVal.GetUInt() == 0U;
                    case FUNDTYPE.I8:
                        return ((EXPRCONSTANT)this).ConstVal.GetLong() == 0L;
                    case FUNDTYPE.U8:
                        return ((EXPRCONSTANT)this).ConstVal.GetULong() == 0UL;
                    case FUNDTYPE.R4:
                    case FUNDTYPE.R8:
                        return ((EXPRCONSTANT)this).ConstVal.GetDouble() == 0;
                    case FUNDTYPE.STRUCT:
                        return ((EXPRCONSTANT)this).ConstVal.GetDecimal() == 0m;
                    case FUNDTYPE.REF:
                        return fDefValue && this.IsNull();
                }
            }
            return false;
        }

        /// <summary>
        /// For a local this is its slot's JbitDefAssg value, for a field its Offset (-1 until set),
        /// and 0 for anything else.
        /// </summary>
        internal int GetOffset()
        {
            if (this.Kind == EXPRKIND.LOCAL)
                return ((EXPRLOCAL)this).LocVarSym.LocSlotInfo.JbitDefAssg();
            if (this.Kind == EXPRKIND.FIELD)
                return ((EXPRFIELD)this).Offset;
            return 0;
        }

        /// <summary>
        /// Answers conservatively. Unary or CALLCNOINLINE flags and call, property, concat and
        /// error nodes always count. Binary nodes count if either operand does, and a missing right
        /// operand counts as none.
        /// </summary>
        internal bool HasSideEffects(COMPILER compiler)
        {
            if ((this.Flags & (EXPRFLAG.UNARY | EXPRFLAG.CALLCNOINLINE)) != 0)
                return true;
            if ((this.Flags & EXPRFLAG.BINOP) != 0)
            {
                return (this as EXPRBINOP).Operand1.HasSideEffects(compiler) || (this as EXPRBINOP).Operand2 != null && (this as EXPRBINOP).Operand2.HasSideEffects(compiler);
            }
            switch (this.Kind)
            {
                case EXPRKIND.CALL:
                case EXPRKIND.ERROR:
                case EXPRKIND.PROP:
                case EXPRKIND.CONCAT:
                    return true;
                case EXPRKIND.NOOP:
                case EXPRKIND.DELIM:
                case EXPRKIND.LOCAL:
                case EXPRKIND.CONSTANT:
                case EXPRKIND.FUNCPTR:
                case EXPRKIND.LDTMP:
                case EXPRKIND.TYPEOF:
                case EXPRKIND.SIZEOF:
                case EXPRKIND.MEMGRP:
                case EXPRKIND.ANONMETH:
                case EXPRKIND.LAMBDAEXPR:
                    return false;
                case EXPRKIND.ZEROINIT:
                    // A zero-init with an operand has effects unless that operand is a local whose
                    // slot has no TypeSym.
                    EXPR operand = (this as EXPRZEROINIT).Operand;
                    if (operand != null)
                        return operand.Kind != EXPRKIND.LOCAL || (operand as EXPRLOCAL)
                            .LocVarSym.LocSlotInfo.TypeSym != null;
                    else
                        return false;
                case EXPRKIND.ARRINIT:
                    if ((this as EXPRARRINIT).ArgumentsExpr != null)
                        return (this as EXPRARRINIT).ArgumentsExpr.HasSideEffects(compiler);
                    else
                        return false;
                case EXPRKIND.FIELD:
                    EXPR objectExpr;
                    // A field access counts when it has no object, the field is volatile, or the
                    // object is a reference other than the this pointer; otherwise the answer
                    // depends on the object expression.
                    if ((objectExpr = (this as EXPRFIELD).ObjectExpr) == null || (this as EXPRFIELD).FieldWithType.FieldSym.IsVolatile || (objectExpr.TypeSym.FundamentalType() == FUNDTYPE.REF && !compiler.FuncBRec.IsThisPointer(objectExpr)))
                        return true;
                    else
                        return objectExpr.HasSideEffects(compiler);
                case EXPRKIND.WRAP:
                    return (this as EXPRWRAP).Expr.HasSideEffects(compiler);
                case EXPRKIND.CAST:
                    // Casts flagged as user-defined conversion, assignment, array init or CSHARP2
                    // count; other casts depend on their operand.
                    if ((this.Flags & (EXPRFLAG.USERDEFINEDCONVERSION | EXPRFLAG.ASSGOP | EXPRFLAG.ARRAYINIT | EXPRFLAG.CSHARP2)) != 0)
                        return true;
                    else
                        return (this as EXPRCAST).Operand.HasSideEffects(compiler);
                case EXPRKIND.DBLQMARK:
                    return (this as EXPRDBLQMARK).TestExpr.HasSideEffects(compiler) || (this as EXPRDBLQMARK).ConvertExpr.HasSideEffects(compiler) || (this as EXPRDBLQMARK).ElseExpr.HasSideEffects(compiler);
                // Any kind not listed here is reported as having side effects.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns the member-with-type slot of call, property, field and event nodes, and null for
        /// others.
        /// </summary>
        internal SymWithType GetSymWithType()
        {
            switch (this.Kind)
            {
                case EXPRKIND.CALL:
                    return (this as EXPRCALL).MethodWithInst;
                case EXPRKIND.PROP:
                    return (this as EXPRPROP).SlotPropWithType;
                case EXPRKIND.FIELD:
                    return (this as EXPRFIELD).FieldWithType;
                case EXPRKIND.EVENT:
                    return (this as EXPREVENT).EventWithType;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Unwraps sequence nodes to the node that gives the value: SEQUENCE keeps its right
        /// operand and SEQREV its left, repeating until another kind appears.
        /// </summary>
        internal EXPR GetSeqVal()
        {
            EXPR expr = this;
            while (true)
            {
                switch (expr.Kind)
                {
                    default:
                        return expr;
                    case EXPRKIND.SEQUENCE:
                        expr = (expr as EXPRBINOP).Operand2;
                        continue;
                    case EXPRKIND.SEQREV:
                        expr = (expr as EXPRBINOP).Operand1;
                        continue;
                }
            }
        }

        /// <summary>
        /// Yields the unwrapped value only when it is a constant or zero-init, else null. For
        /// example, a SEQUENCE whose right operand is a constant yields that constant.
        /// </summary>
        internal EXPR GetConst()
        {
            EXPR seqVal = this.GetSeqVal();
            if (seqVal == null || seqVal.Kind != EXPRKIND.CONSTANT && seqVal.Kind != EXPRKIND.ZEROINIT)
                return null;
            return seqVal;
        }

        /// <summary>
        /// Copies only the shared header fields; EXPRSTMT overrides this to copy its statement
        /// links as well.
        /// </summary>
        internal virtual void Set(EXPR src)
        {
            this.Kind = src.Kind;
            this.Flags = src.Flags;
            this.TreeNode = src.TreeNode;
            this.TypeSym = src.TypeSym;
        }

        internal enum CONSTRESKIND
        {
            True,
            False,
            NotConst,
        }
    }
}
