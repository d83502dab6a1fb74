/*
 * Binds unary, binary, assignment and conditional operators into EXPR trees, choosing between
 * predefined and user-defined operators and folding constants. BindUnop and BindBinop dispatch on
 * the node. Most paths end in BindUnaryOp or BindBinaryOp, which try user-defined operators
 * through BindUserOp first, then the predefined numeric, bool, enum, string, delegate and
 * reference cases in a fixed order. BestOperatorType picks predefined numeric overloads from
 * candidate lists, and constant operands go to FoldUnary or FoldBinary. checkedMode and
 * constChecked, set by checked and unchecked, decide runtime overflow flags and whether constant
 * overflow is an error.
 */
using System;
using System.Collections.Generic;

namespace Elcs {
// Operators: predefined (numeric, bool, enum, string, delegate, reference equality) with constant folding,
// user-defined, assignment, compound assignment, ++/--, ?:, ??, is, as, casts, typeof, sizeof, default.
internal partial class FUNCBREC
{
    /// <summary>
    /// Candidate types of the predefined arithmetic operators, in the order BestOperatorType tries
    /// them. Smaller numeric types have no operators of their own and are converted to one of
    /// these.
    /// </summary>
    static readonly PREDEFTYPE[] arithTypes = { PREDEFTYPE.INT, PREDEFTYPE.UINT, PREDEFTYPE.LONG, PREDEFTYPE.ULONG, PREDEFTYPE.FLOAT, PREDEFTYPE.DOUBLE, PREDEFTYPE.DECIMAL };
    /// <summary>
    /// Integral candidates for &amp;, |, ^, ~ and the left operand of shifts.
    /// </summary>
    static readonly PREDEFTYPE[] intTypes = { PREDEFTYPE.INT, PREDEFTYPE.UINT, PREDEFTYPE.LONG, PREDEFTYPE.ULONG };
    /// <summary>
    /// Unary minus has no unsigned candidates, so a uint or ulong operand must convert to one of
    /// these signed or floating types before it is negated.
    /// </summary>
    static readonly PREDEFTYPE[] negTypes = { PREDEFTYPE.INT, PREDEFTYPE.LONG, PREDEFTYPE.FLOAT, PREDEFTYPE.DOUBLE, PREDEFTYPE.DECIMAL };

    // The binary and unary operators: OPERATOR[:compound OPERATOR], each with the EXPRKIND of its name (NE for NEQ).
    static readonly Dictionary<EXPRKIND, OPERATOR> opOfKind = new Dictionary<EXPRKIND, OPERATOR>();
    /// <summary>
    /// Also maps each compound OPERATOR, such as ADDEQ, to its base kind ADD, so compound
    /// assignment reuses the binary operator path.
    /// </summary>
    static readonly Dictionary<OPERATOR, EXPRKIND> opKinds = new Dictionary<OPERATOR, EXPRKIND>();
    static FUNCBREC()
    {
        // Each row is OPERATOR[:compound]. For ADD:ADDEQ, both ADD and ADDEQ map to EXPRKIND.ADD,
        // and EXPRKIND.ADD maps back to OPERATOR.ADD.
        foreach (string row in ("ADD:ADDEQ SUB:SUBEQ MUL:MULEQ DIV:DIVEQ MOD:MODEQ BITAND:ANDEQ BITOR:OREQ BITXOR:XOREQ LSHIFT:LSHIFTEQ " +
            "RSHIFT:RSHIFTEQ EQ NEQ LT LE GT GE NEG UPLUS BITNOT LOGNOT LOGAND LOGOR").Split(' '))
        {
            string[] f = row.Split(':');
            OPERATOR op = (OPERATOR)Enum.Parse(typeof(OPERATOR), f[0]);
            // The inequality kind is named NE in EXPRKIND but NEQ in OPERATOR.
            EXPRKIND ek = (EXPRKIND)Enum.Parse(typeof(EXPRKIND), f[0] == "NEQ" ? "NE" : f[0]);
            opOfKind[ek] = op;
            opKinds[op] = ek;
            if (f.Length > 1) opKinds[(OPERATOR)Enum.Parse(typeof(OPERATOR), f[1])] = ek;
        }
    }

    /// <summary>
    /// The operator's token text for error messages, such as + for ADD. ek must be a key of
    /// opOfKind.
    /// </summary>
    static string OpText(EXPRKIND ek) => CParser.GetTokenInfo(CParser.GetOperatorInfo(opOfKind[ek]).TokenID).Text;
    /// <summary>
    /// Null when the operator has no user-defined method name, which makes BindUserOp return null.
    /// </summary>
    static string OpName(EXPRKIND ek) { string n; return CLSDREC.opNames.TryGetValue(opOfKind[ek], out n) ? n : null; }

    /// <summary>
    /// LOGAND and LOGOR map to ERROR so the generic unary and binary paths reject them. BindBinop
    /// sends &amp;&amp; and || to BindLogical before reaching those paths.
    /// </summary>
    internal static EXPRKIND KindOfOp(OPERATOR op) { EXPRKIND ek; return opKinds.TryGetValue(op, out ek) && ek != EXPRKIND.LOGAND && ek != EXPRKIND.LOGOR ? ek : EXPRKIND.ERROR; }

    /// <summary>
    /// Relies on EQ through GE being contiguous in EXPRKIND.
    /// </summary>
    internal static bool IsRelational(EXPRKIND ek) => ek >= EXPRKIND.EQ && ek <= EXPRKIND.GE;

    // Types whose operators are user-defined (decimal's and string's are declared in their classes).
    static bool IsUserOperand(TYPESYM t) => t is AGGTYPESYM && !t.IsEnumType() && (!t.IsSimpleType() || t.IsPredefType(PREDEFTYPE.DECIMAL));

    EXPR BindUnop(UNOPNODE tree, BindFlags flags)
    {
        switch (tree.Operator)
        {
            case OPERATOR.TYPEOF:
                TYPESYM t = BindType(tree.Operand as TYPEBASENODE, true);
                return t == null ? NewError(tree) : NewTypeOf(tree, t);
            case OPERATOR.SIZEOF:
            case OPERATOR.DEFAULT:
                TYPESYM type = BindType(tree.Operand as TYPEBASENODE);
                if (type == null) return NewError(tree);
                // default(T) is a zero-initialized value for structs and type parameters. Simple
                // types, enums and reference types get a constant from ZeroOf, so default(int)
                // folds to 0.
                if (tree.Operator == OPERATOR.DEFAULT)
                    return type.IsValueType() && !type.IsSimpleType() && !type.IsEnumType() || type is TYVARSYM ? NewExpr<EXPRZEROINIT>(tree, EXPRKIND.ZEROINIT, type) : (EXPR)NewConst(type, ZeroOf(type), tree);
                // A SizeOf of zero means the type has no predefined size, and sizeof then needs an
                // unsafe context. Predefined sizes such as sizeof(int) are allowed anywhere.
                if (SizeOf(type) == 0 && !InUnsafe(tree)) return Err(tree, CSCERRID.ERR_SizeofUnsafe, new ErrArg(type));
                return CheckUnmanaged(tree, type) ? ElemSize(tree, type) : NewError(tree);
            case OPERATOR.CHECKED:
            case OPERATOR.UNCHECKED:
                // Both modes are set only while the operand binds and are restored afterwards. So
                // checked(x) affects both the runtime overflow flags and constant folding inside
                // x.
                bool saved = checkedMode, savedConst = constChecked;
                checkedMode = constChecked = tree.Operator == OPERATOR.CHECKED;
                EXPR e = BindExprCore(tree.Operand, flags);
                checkedMode = saved;
                constChecked = savedConst;
                return e;
            case OPERATOR.PREINC:
            case OPERATOR.PREDEC:
            case OPERATOR.POSTINC:
            case OPERATOR.POSTDEC:
                // The first flag is increment, the second is postfix.
                return BindIncDec(tree, tree.Operator == OPERATOR.PREINC || tree.Operator == OPERATOR.POSTINC, tree.Operator == OPERATOR.POSTINC || tree.Operator == OPERATOR.POSTDEC, flags);
            case OPERATOR.ADDR: return BindAddr(tree, tree.Operand, false);
            case OPERATOR.INDIR: return BindIndir(tree, BindRValue(tree.Operand));
            default:
                EXPRKIND ek = KindOfOp(tree.Operator);
                if (ek == EXPRKIND.ERROR) break;
                // Other unary operators bind their operand as a value. An operator with no kind
                // breaks out to the invalid-term error.
                return BindUnaryOp(tree, ek, BindRValue(tree.Operand));
        }
        return Err(tree, CSCERRID.ERR_InvalidExprTerm, new ErrArg(tree.Operator.ToString().ToLowerInvariant()));
    }

    internal static int SizeOf(TYPESYM t)
    {
        // NumKind with true gives an enum its underlying type's kind, as BindEnumOp also relies
        // on, so an enum has the size of its underlying type. bool is 1 and any other type is 0.
        switch (NumKind(t, true))
        {
            case PREDEFTYPE.BYTE: case PREDEFTYPE.SBYTE: return 1;
            case PREDEFTYPE.SHORT: case PREDEFTYPE.USHORT: case PREDEFTYPE.CHAR: return 2;
            case PREDEFTYPE.INT: case PREDEFTYPE.UINT: case PREDEFTYPE.FLOAT: return 4;
            case PREDEFTYPE.LONG: case PREDEFTYPE.ULONG: case PREDEFTYPE.DOUBLE: return 8;
            case PREDEFTYPE.DECIMAL: return 16;
            default: return t.IsPredefType(PREDEFTYPE.BOOL) ? 1 : 0;
        }
    }

    // Overload resolution among the predefined operators; ambiguous: several applicable, none best (CS0034).
    TYPESYM BestOperatorType(PREDEFTYPE[] candidates, out bool ambiguous, params EXPR[] operands)
    {
        List<TYPESYM> ok = new List<TYPESYM>();
        foreach (PREDEFTYPE pt in candidates)
        {
            AGGTYPESYM t = GetPredef(pt);
            // A candidate applies when every operand is numeric and converts implicitly to it. For
            // int and long operands with arithTypes, int, uint and ulong fail because long has no
            // implicit conversion to them.
            if (Array.TrueForAll(operands, o => NumKind(o.TypeSym) != PREDEFTYPE.UNDEFINED && CanConvert(o, t, ConvKind.Implicit))) ok.Add(t);
        }
        ambiguous = false;
        // The result is the candidate that is better than every other applicable one. If there is
        // none, ambiguous is true only when something applied, which lets callers choose between
        // the ambiguity error and the no-operator error.
        foreach (TYPESYM t in ok) if (ok.TrueForAll(o => o == t || BetterOperatorType(operands, t, o))) return t;
        ambiguous = ok.Count > 0;
        return null;
    }

    bool BetterOperatorType(EXPR[] operands, TYPESYM t1, TYPESYM t2)
    {
        bool better = false;
        foreach (EXPR o in operands)
        {
            // t1 is better when no operand converts worse to it than to t2 and at least one
            // converts better. The sign of BetterConversion tells which side wins.
            int r = BetterConversion(o, t1, t2);
            if (r < 0) return false;
            better |= r > 0;
        }
        return better;
    }

    EXPR BindUnaryOp(BASENODE tree, EXPRKIND ek, EXPR a)
    {
        if (!a.IsOK) return a;
        // Nullable operands take the lifted form.
        if (a.TypeSym is NUBSYM) return BindLiftedOp(tree, ek, a, null);
        EXPRCONSTANT c = a as EXPRCONSTANT;
        // -2147483648 and -9223372036854775808 are literals of int and long.
        if (ek == EXPRKIND.NEG && c != null && (c.Flags & EXPRFLAG.LITERALCONST) != 0)
        {
            // The literal 2147483648 is typed uint because it does not fit in int, so its negation
            // folds directly to int.MinValue; the ulong case does the same for long.
            if (c.ConstVal.Value is uint && (uint)c.ConstVal.Value == 2147483648u) return NewConst(GetPredef(PREDEFTYPE.INT), int.MinValue, tree);
            if (c.ConstVal.Value is ulong && (ulong)c.ConstVal.Value == 9223372036854775808ul) return NewConst(GetPredef(PREDEFTYPE.LONG), long.MinValue, tree);
        }
        // User-defined operators are tried only for non-constant operands of class or struct
        // types, decimal included.
        if (IsUserOperand(a.TypeSym) && c == null)
        {
            EXPR user = BindUserOp(tree, OpName(ek), a);
            if (user != null) return user;
        }
        TYPESYM bt = GetPredef(PREDEFTYPE.BOOL);
        if (ek == EXPRKIND.LOGNOT)
        {
            // ! needs an operand implicitly convertible to bool. A constant operand folds to its
            // negation.
            if (!CanConvert(a, bt, ConvKind.Implicit)) return OpError(tree, CSCERRID.ERR_BadUnaryOp, OpText(ek), a);
            a = MustConvert(a, bt, tree);
            return a.Kind == EXPRKIND.CONSTANT ? (EXPR)NewConst(bt, !(a as EXPRCONSTANT).ConstVal.GetBool(), tree) : NewBinop(tree, EXPRKIND.LOGNOT, bt, a, null);
        }
        if (ek == EXPRKIND.BITNOT && a.TypeSym.IsEnumType())
        {
            // ~ on an enum works on the underlying type and converts the result back to the enum.
            TYPESYM u = GetPredef(NumKind(a.TypeSym, true));
            EXPR r = BindUnaryOp(tree, ek, BuildNumericConversion(a, u, true, tree));
            return r.IsOK ? BuildNumericConversion(r, a.TypeSym, false, tree) : r;
        }
        bool ambiguous;
        // The candidate list depends on the operator: NEG uses negTypes, BITNOT uses intTypes, and
        // unary plus uses all of arithTypes.
        TYPESYM t = BestOperatorType(ek == EXPRKIND.NEG ? negTypes : ek == EXPRKIND.BITNOT ? intTypes : arithTypes, out ambiguous, a);
        if (t == null) return ambiguous ? OpError(tree, CSCERRID.ERR_AmbigUnaryOp, OpText(ek), a) : OpError(tree, CSCERRID.ERR_BadUnaryOp, OpText(ek), a);
        a = MustConvert(a, t, tree);
        if (a.Kind == EXPRKIND.CONSTANT) return FoldUnary(tree, ek, t, a as EXPRCONSTANT);
        // Decimal's operators are declared in its class, so a non-constant decimal operand binds
        // to that method.
        if (t.IsPredefType(PREDEFTYPE.DECIMAL)) return BindUserOp(tree, OpName(ek), a) ?? OpError(tree, CSCERRID.ERR_BadUnaryOp, OpText(ek), a);
        // Only checked negation of an integral type is flagged for runtime overflow.
        return NewBinop(tree, ek, t, a, null, checkedMode && ek == EXPRKIND.NEG && IsIntegral(NumKind(t)) ? EXPRFLAG.CHECKOVERFLOW : 0);
    }

    /// <summary>
    /// Reports id with the operator text and the types of one or two operands, then returns an
    /// error node.
    /// </summary>
    EXPR OpError(BASENODE tree, CSCERRID id, string op, EXPR a, EXPR b = null)
    {
        if (b == null) Compiler.Error(tree, id, new ErrArg(op), new ErrArg(a.TypeSym));
        else Compiler.Error(tree, id, new ErrArg(op), new ErrArg(a.TypeSym), new ErrArg(b.TypeSym));
        return NewError(tree);
    }

    EXPR BindBinop(BINOPNODE tree, BindFlags flags)
    {
        switch (tree.Operator)
        {
            case OPERATOR.ASSIGN: return BindAssign(tree);
            case OPERATOR.ADDEQ: case OPERATOR.SUBEQ: case OPERATOR.MULEQ: case OPERATOR.DIVEQ: case OPERATOR.MODEQ:
            case OPERATOR.ANDEQ: case OPERATOR.OREQ: case OPERATOR.XOREQ: case OPERATOR.LSHIFTEQ: case OPERATOR.RSHIFTEQ:
                return BindCompound(tree, KindOfOp(tree.Operator));
            case OPERATOR.QUESTION: return BindQMark(tree);
            case OPERATOR.VALORDEF: return BindDblQMark(tree);
            case OPERATOR.IS: case OPERATOR.AS: return BindIsAs(tree);
            case OPERATOR.CAST:
                TYPESYM t = BindType(tree.Operand1 as TYPEBASENODE);
                // The operand is bound with no flags so that a method group can reach MustCast for
                // a delegate conversion. Any other expression must be a value.
                EXPR e = BindExprCore(tree.Operand2, 0);
                if (e.Kind != EXPRKIND.MEMGRP) e = CheckRValue(e, false);
                return t == null ? NewError(tree) : MustCast(e, t, tree);
            case OPERATOR.LOGAND: case OPERATOR.LOGOR:
                return BindLogical(tree, tree.Operator == OPERATOR.LOGAND ? EXPRKIND.LOGAND : EXPRKIND.LOGOR);
        }
        EXPRKIND ek = KindOfOp(tree.Operator);
        if (ek == EXPRKIND.ERROR) return Err(tree, CSCERRID.ERR_InvalidExprTerm, new ErrArg(tree.Operator.ToString().ToLowerInvariant()));
        return BindBinaryOp(tree, ek, BindRValue(tree.Operand1), BindRValue(tree.Operand2));
    }

    EXPR BindBinaryOp(BASENODE tree, EXPRKIND ek, EXPR a, EXPR b)
    {
        if (!a.IsOK || !b.IsOK) return NewError(tree);
        TYPESYM ta = a.TypeSym, tb = b.TypeSym;
        // Pointer operands are handled entirely by BindPtrOp.
        if (ta is PTRSYM || tb is PTRSYM) return BindPtrOp(tree, ek, a, b);
        bool constants = a.Kind == EXPRKIND.CONSTANT && b.Kind == EXPRKIND.CONSTANT;
        // Two constants never use user-defined operators, so constant string and decimal
        // operations fold below. && and || are excluded here because they are not overloaded
        // directly.
        if (!constants && (IsUserOperand(ta) || IsUserOperand(tb)) && ek != EXPRKIND.LOGAND && ek != EXPRKIND.LOGOR)
        {
            EXPR user = BindUserOp(tree, OpName(ek), a, b);
            if (user != null) return user;
        }
        AGGTYPESYM str = GetPredef(PREDEFTYPE.STRING), bt = GetPredef(PREDEFTYPE.BOOL);
        // + with a string on either side is concatenation, whatever the other operand is.
        if (ek == EXPRKIND.ADD && (ta == str || tb == str)) return BindConcat(tree, a, b);
        // null with a value type: a null of its T?; T == null and T != null box the T
        TYPESYM v = ta is NULLSYM ? tb : tb is NULLSYM ? ta : null;
        bool eq = ek == EXPRKIND.EQ || ek == EXPRKIND.NE;
        // For a type parameter not known to be a value type compared with null, both sides go to
        // object. For a non-nullable value type, both go to its nullable type, so 5 + null binds
        // as int? + int? and is then lifted. A nullable compared with null skips this step and is
        // lifted directly.
        if (v is TYVARSYM ? eq && !v.IsValueType() : v?.IsValueType() == true && !(v is NUBSYM && eq))
        {
            TYPESYM n = v is TYVARSYM ? (TYPESYM)GetPredef(PREDEFTYPE.OBJECT) : symmgr.GetNubType(StripNub(v));
            return BindBinaryOp(tree, ek, MustConvert(a, n, tree), MustConvert(b, n, tree));
        }
        if (ta is NUBSYM || tb is NUBSYM) return BindLiftedOp(tree, ek, a, b);
        // d + x and d - x combine or remove delegates when x converts to d's delegate type.
        if ((ek == EXPRKIND.ADD || ek == EXPRKIND.SUB) && ta.GetAggregate()?.IsDelegate == true && CanConvert(b, ta, ConvKind.Implicit))
            return BindDelegateCombine(tree, ek == EXPRKIND.ADD, a, b, ta);
        if (ta.IsEnumType() || tb.IsEnumType())
        {
            // A null result means no enum form matched, and the predefined rules below are tried.
            EXPR r = BindEnumOp(tree, ek, a, b);
            if (r != null) return r;
        }
        // bool operands with ==, !=, &, |, ^ (and && or || reaching here) use the bool operators,
        // folded when both are constant.
        if (ta == bt && tb == bt && (ek == EXPRKIND.EQ || ek == EXPRKIND.NE || ek == EXPRKIND.BITAND || ek == EXPRKIND.BITOR || ek == EXPRKIND.BITXOR || ek == EXPRKIND.LOGAND || ek == EXPRKIND.LOGOR))
            return constants ? FoldBinary(tree, ek, bt, a as EXPRCONSTANT, b as EXPRCONSTANT) : NewBinop(tree, ek, bt, a, b);
        if (ek == EXPRKIND.LSHIFT || ek == EXPRKIND.RSHIFT)
        {
            bool amb;
            // The left operand alone picks the result type from intTypes, and the count must
            // convert to int. So byte << 1 binds as int << int.
            TYPESYM lt = BestOperatorType(intTypes, out amb, a);
            AGGTYPESYM it = GetPredef(PREDEFTYPE.INT);
            if (lt == null || !CanConvert(b, it, ConvKind.Implicit)) return OpError(tree, CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
            a = MustConvert(a, lt, tree);
            b = MustConvert(b, it, tree);
            return a.Kind == EXPRKIND.CONSTANT && b.Kind == EXPRKIND.CONSTANT ? FoldBinary(tree, ek, lt, a as EXPRCONSTANT, b as EXPRCONSTANT) : NewBinop(tree, ek, lt, a, b);
        }
        if (ek != EXPRKIND.LOGAND && ek != EXPRKIND.LOGOR && NumKind(ta) != PREDEFTYPE.UNDEFINED && NumKind(tb) != PREDEFTYPE.UNDEFINED)
        {
            bool ambiguous;
            // Bitwise operators choose among integral types; the others choose among all
            // arithmetic types.
            TYPESYM t = BestOperatorType(ek == EXPRKIND.BITAND || ek == EXPRKIND.BITOR || ek == EXPRKIND.BITXOR ? intTypes : arithTypes, out ambiguous, a, b);
            if (t == null) return OpError(tree, ambiguous ? CSCERRID.ERR_AmbigBinaryOps : CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
            a = MustConvert(a, t, tree);
            b = MustConvert(b, t, tree);
            if (a.Kind == EXPRKIND.CONSTANT && b.Kind == EXPRKIND.CONSTANT) return FoldBinary(tree, ek, t, a as EXPRCONSTANT, b as EXPRCONSTANT);
            if (t.IsPredefType(PREDEFTYPE.DECIMAL)) return BindUserOp(tree, OpName(ek), a, b) ?? OpError(tree, CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
            // Only checked +, - and * on integral types get a runtime overflow flag. Relational
            // operators yield bool while their operands keep type t.
            bool overflow = checkedMode && IsIntegral(NumKind(t)) && (ek == EXPRKIND.ADD || ek == EXPRKIND.SUB || ek == EXPRKIND.MUL);
            return NewBinop(tree, ek, IsRelational(ek) ? bt : t, a, b, overflow ? EXPRFLAG.CHECKOVERFLOW : 0);
        }
        // Reference equality needs both sides to be reference types or null, with a conversion
        // between them in either direction.
        if ((ek == EXPRKIND.EQ || ek == EXPRKIND.NE) && IsReferenceOrNull(ta) && IsReferenceOrNull(tb) &&
            (CanConvert(a, tb, ConvKind.Implicit) || CanConvert(b, ta, ConvKind.Implicit) || IsExplicitReference(ta, tb)))
        {
            // Constant operands here compare by value with Equals, so null == null folds to true.
            if (constants) return NewConst(bt, (ek == EXPRKIND.EQ) == Equals((a as EXPRCONSTANT).ConstVal.Value, (b as EXPRCONSTANT).ConstVal.Value), tree);
            return NewBinop(tree, ek, bt, a, b);
        }
        return OpError(tree, CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
    }

    static bool IsReferenceOrNull(TYPESYM t) => t is NULLSYM || t.IsReferenceType();

    // Done on the underlying type: E op E (compare, &, |, ^), E + U, U + E, E - U, E - E.
    EXPR BindEnumOp(BASENODE tree, EXPRKIND ek, EXPR a, EXPR b)
    {
        // e is the enum involved and u its underlying type. aE and bE accept any operand
        // implicitly convertible to the enum, such as the literal 0. aU and bU require a non-enum
        // operand convertible to the underlying type.
        TYPESYM e = a.TypeSym.IsEnumType() ? a.TypeSym : b.TypeSym;
        AGGTYPESYM u = GetPredef(NumKind(e, true));
        bool aE = CanConvert(a, e, ConvKind.Implicit), bE = CanConvert(b, e, ConvKind.Implicit);
        bool aU = !a.TypeSym.IsEnumType() && CanConvert(a, u, ConvKind.Implicit), bU = !b.TypeSym.IsEnumType() && CanConvert(b, u, ConvKind.Implicit);
        TYPESYM result;
        // Chooses the result type of each permitted form: comparisons yield bool, bitwise
        // operators and E plus or minus U yield E, and E - E yields U.
        if (IsRelational(ek) && aE && bE) result = GetPredef(PREDEFTYPE.BOOL);
        else if ((ek == EXPRKIND.BITAND || ek == EXPRKIND.BITOR || ek == EXPRKIND.BITXOR) && aE && bE) result = e;
        else if (ek == EXPRKIND.ADD && (a.TypeSym == e && bU || b.TypeSym == e && aU)) result = e;
        else if (ek == EXPRKIND.SUB && a.TypeSym == e && b.TypeSym == e) result = u;
        else if (ek == EXPRKIND.SUB && a.TypeSym == e && bU) result = e;
        else return null;
        // Both operands are computed on the underlying type and the result is converted back. For
        // an enum over byte, E - E binds as byte - byte, which gives int, and is then converted to
        // byte.
        EXPR ua = BuildNumericConversion(aE && a.TypeSym != e ? MustConvert(a, e, tree) : a, u, true, tree);
        EXPR ub = BuildNumericConversion(bE && b.TypeSym != e ? MustConvert(b, e, tree) : b, u, true, tree);
        EXPR r = BindBinaryOp(tree, ek, ua, ub);
        return r.IsOK && r.TypeSym != result ? BuildNumericConversion(r, result, true, tree) : r;
    }

    // string + anything: one EXPRCONCAT over the flattened operands (constant strings folded).
    EXPR BindConcat(BASENODE tree, EXPR a, EXPR b)
    {
        AGGTYPESYM str = GetPredef(PREDEFTYPE.STRING), obj = GetPredef(PREDEFTYPE.OBJECT);
        EXPRCONSTANT ca = a as EXPRCONSTANT, cb = b as EXPRCONSTANT;
        // Two string or null constants fold into one string constant.
        if (ca != null && cb != null && (ca.TypeSym == str || ca.ConstVal.IsNull) && (cb.TypeSym == str || cb.ConstVal.IsNull))
            return NewConst(str, ca.GetStringValue() + cb.GetStringValue(), tree);
        List<EXPR> items = new List<EXPR>();
        foreach (EXPR e in new[] { a, b })
        {
            // An operand that is already a concatenation has its items spliced in, so a + b + c is
            // one EXPRCONCAT of three items. Other operands are converted to string if they can
            // be, else to object.
            if (e.Kind == EXPRKIND.CONCAT) items.AddRange(ILGENREC.Items((e as EXPRCONCAT).List));
            else items.Add(MustConvert(e, CanConvert(e, str, ConvKind.Implicit) ? str : obj, e.TreeNode));
        }
        EXPRCONCAT concat = NewExpr<EXPRCONCAT>(tree, EXPRKIND.CONCAT, str);
        concat.List = NewList(items);
        concat.ListLast = items[items.Count - 1];
        concat.Count = items.Count;
        return concat;
    }

    // Of an operand's type (or a base); null when none applies.
    EXPR BindUserOp(BASENODE tree, string name, params EXPR[] args)
    {
        // Collects static operator methods named name from each operand's class or struct type,
        // skipping interfaces and other types. A method found through both operands is added once.
        if (name == null) return null;
        MemberLookup all = new MemberLookup();
        foreach (EXPR a in args)
        {
            if (!(a.TypeSym is AGGTYPESYM) || a.TypeSym.IsInterfaceType()) continue;
            MemberLookup ml = new MemberLookup();
            if (!ml.Lookup(Compiler, a.TypeSym, name, parentAgg, SYMBMASK.METHSYM, MemLookFlags.Special)) continue;
            for (int i = 0; i < ml.Results.Count; i++)
                if ((ml.Results[i].Sym as METHSYM).IsStatic && !all.Results.Exists(r => r.Sym == ml.Results[i].Sym)) { all.Results.Add(ml.Results[i]); all.DeclTypes.Add(ml.DeclTypes[i]); }
        }
        List<EXPR> list = new List<EXPR>(args);
        // Null when there is no candidate or none applies, so callers fall back to the predefined
        // rules.
        if (all.Results.Count == 0 || ResolveOverload(tree, all, null, list, null, name, false) == null) return null;
        EXPR call = BindCallToCandidates(tree, all, null, list, null, null, name);
        return call;
    }

    EXPR FoldUnary(BASENODE tree, EXPRKIND ek, TYPESYM t, EXPRCONSTANT a)
    {
        PREDEFTYPE pt = NumKind(t);
        // t is the operand's already converted type, so v has exactly that CLR type, and the
        // arithmetic below runs checked with overflow caught.
        object v = a.ConstVal.Value;
        try
        {
            checked
            {
                switch (pt)
                {
                    // For int and long, negation is checked only in a checked constant context;
                    // unchecked, -int.MinValue wraps back to int.MinValue. uint and ulong reach
                    // here only for ~ and unary plus.
                    case PREDEFTYPE.INT: int i = (int)v; return NewConst(t, ek == EXPRKIND.NEG ? (constChecked ? -i : unchecked(-i)) : ek == EXPRKIND.BITNOT ? ~i : i, tree);
                    case PREDEFTYPE.UINT: uint ui = (uint)v; return NewConst(t, ek == EXPRKIND.BITNOT ? ~ui : ui, tree);
                    case PREDEFTYPE.LONG: long l = (long)v; return NewConst(t, ek == EXPRKIND.NEG ? (constChecked ? -l : unchecked(-l)) : ek == EXPRKIND.BITNOT ? ~l : l, tree);
                    case PREDEFTYPE.ULONG: ulong ul = (ulong)v; return NewConst(t, ek == EXPRKIND.BITNOT ? ~ul : ul, tree);
                    case PREDEFTYPE.FLOAT: return NewConst(t, ek == EXPRKIND.NEG ? -(float)v : (float)v, tree);
                    case PREDEFTYPE.DOUBLE: return NewConst(t, ek == EXPRKIND.NEG ? -(double)v : (double)v, tree);
                    // Decimal is the only candidate type left.
                    default: return NewConst(t, ek == EXPRKIND.NEG ? -(decimal)v : (decimal)v, tree);
                }
            }
        }
        catch (OverflowException)
        {
            return Err(tree, CSCERRID.ERR_CheckedOverflow);
        }
    }

    EXPR FoldBinary(BASENODE tree, EXPRKIND ek, TYPESYM t, EXPRCONSTANT a, EXPRCONSTANT b)
    {
        TYPESYM bt = GetPredef(PREDEFTYPE.BOOL);
        object va = a.ConstVal.Value, vb = b.ConstVal.Value;
        // Bool constants: & and && fold alike, as do | and ||, since short-circuiting changes
        // nothing between constants.
        if (va is bool)
        {
            bool x = (bool)va, y = (bool)vb;
            bool r = ek == EXPRKIND.EQ ? x == y : ek == EXPRKIND.NE ? x != y : ek == EXPRKIND.BITAND || ek == EXPRKIND.LOGAND ? x & y : ek == EXPRKIND.BITOR || ek == EXPRKIND.LOGOR ? x | y : x ^ y;
            return NewConst(bt, r, tree);
        }
        PREDEFTYPE pt = NumKind(t);
        try
        {
            if (pt == PREDEFTYPE.FLOAT || pt == PREDEFTYPE.DOUBLE)
            {
                // float and double are both computed in double, and a float result is narrowed at
                // the end.
                double x = System.Convert.ToDouble(va), y = System.Convert.ToDouble(vb);
                // Any comparison with NaN is false except !=.
                if (IsRelational(ek)) return NewConst(bt, Compare(ek, x.CompareTo(y), double.IsNaN(x) || double.IsNaN(y)), tree);
                double r = ek == EXPRKIND.ADD ? x + y : ek == EXPRKIND.SUB ? x - y : ek == EXPRKIND.MUL ? x * y : ek == EXPRKIND.DIV ? x / y : x % y;
                return NewConst(t, pt == PREDEFTYPE.FLOAT ? (object)(float)r : r, tree);
            }
            if (pt == PREDEFTYPE.DECIMAL)
            {
                decimal x = (decimal)va, y = (decimal)vb;
                if (IsRelational(ek)) return NewConst(bt, Compare(ek, x.CompareTo(y), false), tree);
                // Decimal division by zero is an error. A decimal result that overflows throws,
                // and the outer catch turns that into the overflow error in either context.
                if ((ek == EXPRKIND.DIV || ek == EXPRKIND.MOD) && y == 0) return Err(tree, CSCERRID.ERR_IntDivByZero);
                return NewConst(t, ek == EXPRKIND.ADD ? x + y : ek == EXPRKIND.SUB ? x - y : ek == EXPRKIND.MUL ? x * y : ek == EXPRKIND.DIV ? x / y : x % y, tree);
            }
            bool unsigned = pt == PREDEFTYPE.UINT || pt == PREDEFTYPE.ULONG;
            // Each operand is read both as ulong and as long. Unsigned types compare and divide
            // with the ulong form, signed ones with the long form.
            ulong ux = a.ConstVal.GetULong(), uy = b.ConstVal.GetULong();
            long sx = a.ConstVal.GetLong(), sy = b.ConstVal.GetLong();
            if (IsRelational(ek)) return NewConst(bt, Compare(ek, unsigned ? ux.CompareTo(uy) : sx.CompareTo(sy), false), tree);
            if ((ek == EXPRKIND.DIV || ek == EXPRKIND.MOD) && uy == 0) return Err(tree, CSCERRID.ERR_IntDivByZero);
            // The shift count is masked to 5 bits for 32-bit types and 6 bits for 64-bit ones, so
            // x << 33 on an int shifts by 1.
            int shift = (int)(sy & (pt == PREDEFTYPE.INT || pt == PREDEFTYPE.UINT ? 31 : 63));
            // Low bits as the CLR computes them; overflow from the exact value.
            ulong bits = unchecked(ek == EXPRKIND.ADD ? ux + uy : ek == EXPRKIND.SUB ? ux - uy : ek == EXPRKIND.MUL ? ux * uy : ek == EXPRKIND.BITAND ? ux & uy :
                ek == EXPRKIND.BITOR ? ux | uy : ek == EXPRKIND.BITXOR ? ux ^ uy : ek == EXPRKIND.LSHIFT ? ux << shift :
                unsigned ? (ek == EXPRKIND.DIV ? ux / uy : ek == EXPRKIND.MOD ? ux % uy : ux >> shift) :
                (ulong)(ek == EXPRKIND.DIV ? (sy == -1 ? -sx : sx / sy) : ek == EXPRKIND.MOD ? (sy == -1 ? 0 : sx % sy) : sx >> shift));
            bool overflow = false;
            if (ek == EXPRKIND.ADD || ek == EXPRKIND.SUB || ek == EXPRKIND.MUL || ek == EXPRKIND.DIV)
            {
                // The exact result in decimal is checked against the type's bounds. For int
                // 2147483647 + 1 it is 2147483648, above the int maximum, so the sum overflows. A
                // product of two 64-bit values too large even for decimal throws and also counts
                // as overflow.
                decimal dx = unsigned ? ux : (decimal)sx, dy = unsigned ? uy : (decimal)sy;
                try { decimal ex = ek == EXPRKIND.ADD ? dx + dy : ek == EXPRKIND.SUB ? dx - dy : ek == EXPRKIND.MUL ? dx * dy : decimal.Truncate(dx / dy); overflow = ex < MinOf(pt) || ex > MaxOf(pt); }
                catch (OverflowException) { overflow = true; }
            }
            // Overflow is an error only in a checked constant context; otherwise FromBits makes
            // the constant from the wrapped low bits.
            if (overflow && constChecked) return Err(tree, CSCERRID.ERR_CheckedOverflow);
            return NewConst(t, FromBits(pt, bits), tree);
        }
        catch (OverflowException)
        {
            return Err(tree, CSCERRID.ERR_CheckedOverflow);
        }
    }

    static bool Compare(EXPRKIND ek, int cmp, bool nan)
    {
        // cmp is a CompareTo result. When either side was NaN, only != holds.
        if (nan) return ek == EXPRKIND.NE;
        switch (ek)
        {
            case EXPRKIND.EQ: return cmp == 0;
            case EXPRKIND.NE: return cmp != 0;
            case EXPRKIND.LT: return cmp < 0;
            case EXPRKIND.LE: return cmp <= 0;
            case EXPRKIND.GT: return cmp > 0;
            default: return cmp >= 0;
        }
    }

    EXPR BindLogical(BINOPNODE tree, EXPRKIND ek)
    {
        EXPR a = BindRValue(tree.Operand1), b = BindRValue(tree.Operand2);
        if (!a.IsOK || !b.IsOK) return NewError(tree);
        AGGTYPESYM bt = GetPredef(PREDEFTYPE.BOOL);
        // When either operand lacks an implicit conversion to bool, the user-defined form is bound
        // instead.
        if (!CanConvert(a, bt, ConvKind.Implicit) || !CanConvert(b, bt, ConvKind.Implicit))
        {   // user-defined: T.false(x) ? x : T.&(x, y); || with true and |
            bool and = ek == EXPRKIND.LOGAND;
            EXPRUSERLOGOP u = NewExpr<EXPRUSERLOGOP>(tree, EXPRKIND.USERLOGOP, null);
            // x is wrapped so it is evaluated once, although both the true/false test and the & or
            // | call use it.
            u.OpX = Wrap(a);
            u.CallOp = BindUserOp(tree, and ? "op_BitwiseAnd" : "op_BitwiseOr", u.OpX, b);
            // The true or false operator is looked up only after & or | was found. If either one
            // is missing, the result is a bad-operands error.
            u.CallTF = u.CallOp != null ? BindUserOp(tree, and ? "op_False" : "op_True", u.OpX) : null;
            u.TypeSym = u.CallOp?.TypeSym;
            return u.CallTF != null ? u : OpError(tree, CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
        }
        a = MustConvert(a, bt, tree.Operand1);
        b = MustConvert(b, bt, tree.Operand2);
        if (a.Kind == EXPRKIND.CONSTANT && b.Kind == EXPRKIND.CONSTANT) return FoldBinary(tree, ek, bt, a as EXPRCONSTANT, b as EXPRCONSTANT);
        return NewBinop(tree, ek, bt, a, b);
    }

    EXPR BindQMark(BINOPNODE tree)
    {
        EXPR cond = BindCondition(tree.Operand1);
        BINOPNODE colon = tree.Operand2 as BINOPNODE;
        EXPR a = BindRValue(colon?.Operand1), b = BindRValue(colon?.Operand2);
        if (!cond.IsOK || !a.IsOK || !b.IsOK) return NewError(tree);
        TYPESYM t;
        // The result type is the shared type, or else the type the other branch converts to in one
        // direction only. Conversions both ways or in neither direction report ERR_InvalidQM.
        bool ab = CanConvert(a, b.TypeSym, ConvKind.Implicit), ba = CanConvert(b, a.TypeSym, ConvKind.Implicit);
        if (a.TypeSym == b.TypeSym) t = a.TypeSym;
        else if (ab && !ba) t = b.TypeSym;
        else if (ba && !ab) t = a.TypeSym;
        else return Err(tree, CSCERRID.ERR_InvalidQM, new ErrArg(a.TypeSym), new ErrArg(b.TypeSym));
        a = MustConvert(a, t, colon.Operand1);
        b = MustConvert(b, t, colon.Operand2);
        // A constant condition with constant branches folds to the chosen branch.
        if (cond.Kind == EXPRKIND.CONSTANT && a.Kind == EXPRKIND.CONSTANT && b.Kind == EXPRKIND.CONSTANT)
            return (cond as EXPRCONSTANT).ConstVal.GetBool() ? a : b;
        // The two branches travel as one BINOP under the QMARK node.
        return NewBinop(tree, EXPRKIND.QMARK, t, cond, NewBinop(colon, EXPRKIND.BINOP, t, a, b));
    }

    EXPR BindDblQMark(BINOPNODE tree)
    {
        EXPR a = BindRValue(tree.Operand1), b = BindRValue(tree.Operand2);
        if (!a.IsOK || !b.IsOK) return NewError(tree);
        TYPESYM ta = a.TypeSym is NUBSYM ? (a.TypeSym as NUBSYM).BaseTypeSym : a.TypeSym, t;
        // The left side must be a reference type or a nullable type; the null literal itself is
        // rejected.
        if (a.TypeSym is NULLSYM || !IsReferenceOrNull(a.TypeSym) && !(a.TypeSym is NUBSYM)) return OpError(tree, CSCERRID.ERR_BadBinaryOps, "??", a, b);
        // The result type is chosen in this order: a's underlying type, then a's type, then b's
        // type. int? ?? 0 gives int, while int? ?? x, with x of type int?, gives int?.
        if (CanConvert(b, ta, ConvKind.Implicit)) t = ta;
        else if (CanConvert(b, a.TypeSym, ConvKind.Implicit)) t = a.TypeSym;
        else if (CanConvert(TypeOnly(ta), b.TypeSym, ConvKind.Implicit)) t = b.TypeSym;
        else return OpError(tree, CSCERRID.ERR_BadBinaryOps, "??", a, b);
        EXPRWRAP wrap = Wrap(a);
        bool nub = a.TypeSym is NUBSYM;
        EXPRDBLQMARK q = NewExpr<EXPRDBLQMARK>(tree, EXPRKIND.DBLQMARK, t);
        q.TestExpr = nub ? NubHas(wrap) : wrap;   // stores a on first use
        // When the result is the underlying type, the left value is taken through NubValue before
        // converting. Otherwise the wrapped a is converted as it is.
        q.ConvertExpr = MustConvert(nub && t != a.TypeSym ? NubValue(wrap) : wrap, t, tree.Operand1);
        q.ElseExpr = MustConvert(b, t, tree.Operand2);
        return q;
    }

    EXPR BindIsAs(BINOPNODE tree)
    {
        EXPR a = BindRValue(tree.Operand1);
        TYPESYM t = BindType(tree.Operand2 as TYPEBASENODE);
        if (!a.IsOK || t == null) return NewError(tree);
        bool isAs = tree.Operator == OPERATOR.AS;
        // as needs a reference or nullable target type; is accepts any type.
        if (isAs && !t.IsReferenceType() && !(t is NUBSYM)) return Err(tree, CSCERRID.ERR_AsMustHaveReferenceType, new ErrArg(t));
        // A value-type operand is boxed to object before the type test.
        if (a.TypeSym.IsValueType()) a = NewCast(a, GetPredef(PREDEFTYPE.OBJECT), 0);
        return NewBinop(tree, isAs ? EXPRKIND.AS : EXPRKIND.IS, isAs ? t : GetPredef(PREDEFTYPE.BOOL), a, NewClassExpr(tree.Operand2, t));
    }

    EXPR BindAssign(BINOPNODE tree)
    {
        EXPR left = BindExprCore(tree.Operand1, BindFlags.LValue | BindFlags.Assign);
        // An array initializer on the right is bound against the left side's array type.
        EXPR right = tree.Operand2?.Kind == NODEKIND.ARRAYINIT && left.TypeSym is ARRAYSYM ? BindArrayInit(tree.Operand2 as UNOPNODE, left.TypeSym as ARRAYSYM, null) : BindExprCore(tree.Operand2, 0);
        // A method group stays unconverted until MustConvert can turn it into a delegate.
        if (right.Kind != EXPRKIND.MEMGRP) right = CheckRValue(right, false);
        if (!left.IsOK || !right.IsOK || !CheckLvalue(left, tree.Operand1, false)) return NewError(tree);
        right = MustConvert(right, left.TypeSym, tree.Operand2);
        NoteAssign(left, right);
        return NewBinop(tree, EXPRKIND.ASSG, left.TypeSym, left, right, EXPRFLAG.ASSGOP);
    }

    static bool IsVariable(EXPR e) => e.Kind == EXPRKIND.LOCAL || e.Kind == EXPRKIND.FIELD || e.Kind == EXPRKIND.ARRINDEX;

    bool CheckLvalue(EXPR e, BASENODE tree, bool incDec)
    {
        switch (e.Kind)
        {
            case EXPRKIND.LOCAL:
                LOCVARSYM local = (e as EXPRLOCAL).LocVarSym;
                // Foreach, fixed and using variables are not writeable, and the error message
                // names which kind it is.
                if (!local.IsNonWriteable) return true;
                Compiler.Error(tree, CSCERRID.ERR_AssgReadonlyLocalCause, new ErrArg(local), new ErrArg(local.IsForeach ? "foreach iteration variable" : local.IsFixed ? "fixed variable" : "using variable"));
                return false;
            case EXPRKIND.ARRINDEX:
            case EXPRKIND.INDIR:
                // Array elements and pointer targets are always assignable.
                return true;
            case EXPRKIND.FIELD:
            case EXPRKIND.PROP:
                return CheckAssignable(e, tree);
        }
        // Any other expression is not a variable. incDec picks the increment wording of the error.
        Compiler.Error(tree, incDec ? CSCERRID.ERR_IncrementLvalueExpected : CSCERRID.ERR_AssgLvalueExpected);
        return false;
    }

    bool CheckAssignable(EXPR e, BASENODE tree)
    {
        if (e.Kind == EXPRKIND.PROP)
        {
            EXPRPROP p = e as EXPRPROP;
            // A property is assignable only when it has a setter.
            if (p.SetMethodWithType.Sym != null) return true;
            Compiler.Error(tree, CSCERRID.ERR_AssgReadonlyProp, new ErrArg(p.SlotPropWithType.Sym));
            return false;
        }
        EXPRFIELD f = e as EXPRFIELD;
        if (f == null) return true;
        MEMBVARSYM field = f.FieldWithType.FieldSym;
        EXPR obj = f.ObjectExpr;
        // A field of a struct is assignable only when the struct is itself a variable: a local, an
        // array element, a pointer target, or an assignable field. That last case is checked
        // recursively with no tree, so only the outermost check reports. A struct returned by a
        // call fails.
        if (obj != null && obj.TypeSym.IsValueType() && obj.Kind != EXPRKIND.LOCAL && obj.Kind != EXPRKIND.ARRINDEX && obj.Kind != EXPRKIND.INDIR && !(obj.Kind == EXPRKIND.FIELD && CheckAssignable(obj, null)))
        {
            if (tree != null) Compiler.Error(tree, CSCERRID.ERR_ReturnNotLValue, new ErrArg(obj.GetSymWithType()?.Sym ?? (SYM)obj.TypeSym));
            return false;
        }
        if (!field.IsReadOnly) return true;
        // A readonly field is writable only in its own class, inside a constructor whose
        // static-ness matches the field's, or in a field initializer. An instance field must also
        // be reached through this or with no object.
        bool inCtor = (methSym != null && methSym.IsCtor && methSym.IsStatic == field.IsStatic || inFieldInit) && field.ClassSym == parentAgg;
        if (inCtor && (field.IsStatic || obj == null || IsThisPointer(obj))) return true;
        if (tree != null) Compiler.Error(tree, CSCERRID.ERR_AssgReadonly);
        return false;
    }

    // Lvalues whose evaluation has no side effects are repeated (x = x op y); others use EXPRMULTI.
    static bool IsSimpleLvalue(EXPR e)
        => e.Kind == EXPRKIND.LOCAL || e.Kind == EXPRKIND.FIELD && ((e as EXPRFIELD).ObjectExpr == null || (e as EXPRFIELD).ObjectExpr.Kind == EXPRKIND.LOCAL);

    /// <summary>
    /// The MULTI node holds the target, which is evaluated once. The returned MULTIGET reads the
    /// target's value inside the operation whose result MULTI stores back.
    /// </summary>
    EXPRMULTI NewMulti(BASENODE tree, EXPR left, out EXPR get)
    {
        EXPRMULTI m = NewExpr<EXPRMULTI>(tree, EXPRKIND.MULTI, left.TypeSym);
        m.LeftExpr = left;
        m.Flags = EXPRFLAG.ASSGOP;
        EXPRMULTIGET g = NewExpr<EXPRMULTIGET>(tree, EXPRKIND.MULTIGET, left.TypeSym);
        g.MultiExpr = m;
        get = g;
        return m;
    }

    EXPR BindCompound(BINOPNODE tree, EXPRKIND ek)
    {
        EXPR left = BindExprCore(tree.Operand1, BindFlags.LValue);
        EXPR right = BindExprCore(tree.Operand2, 0);
        if (right.Kind != EXPRKIND.MEMGRP) right = CheckRValue(right, false);
        if (!left.IsOK || !right.IsOK) return NewError(tree);
        // += and -= on an event call its add or remove accessor, with the right side converted to
        // the event's type. The call yields no value.
        if (left.Kind == EXPRKIND.EVENT && (ek == EXPRKIND.ADD || ek == EXPRKIND.SUB))
        {
            EXPREVENT ev = left as EXPREVENT;
            METHSYM acc = ek == EXPRKIND.ADD ? ev.EventWithType.EventSym.AddMethodSym : ev.EventWithType.EventSym.RemoveMethodSym;
            EXPRCALL call = NewExpr<EXPRCALL>(tree, EXPRKIND.CALL, symmgr.GetVoid());
            call.MethodWithInst.Sym = acc;
            call.MethodWithInst.AggTypeSym = ev.EventWithType.AggTypeSym;
            call.ObjectExpr = ev.ObjectExpr;
            if (IsBase(call.ObjectExpr)) call.Flags |= EXPRFLAG.BASECALL;
            call.ArgumentsExpr = MustConvert(right, ev.TypeSym, tree.Operand2);
            return call;
        }
        // A property target also needs a getter, since the old value is read.
        if (!CheckLvalue(left, tree.Operand1, false) || left.Kind == EXPRKIND.PROP && !CheckRValue(left, false).IsOK) return NewError(tree);
        bool simple = IsSimpleLvalue(left);
        EXPR get = left;
        EXPRMULTI multi = simple ? null : NewMulti(tree, left, out get);
        EXPR value;
        if (left.TypeSym.GetAggregate()?.IsDelegate == true && (ek == EXPRKIND.ADD || ek == EXPRKIND.SUB))
            value = BindDelegateCombine(tree, ek == EXPRKIND.ADD, get, MustConvert(right, left.TypeSym, tree.Operand2), left.TypeSym);
        else
        {
            EXPR op = BindBinaryOp(tree, ek, get, right);
            if (!op.IsOK) return op;
            bool predefined = op.Kind != EXPRKIND.CALL;
            // The result is converted implicitly when possible. Otherwise a predefined operator
            // whose right operand converts implicitly to the target is cast back, so byte b; b +=
            // 1 binds as b = (byte)(b + 1). A user-defined result with no implicit conversion goes
            // to MustConvert.
            value = CanConvert(op, left.TypeSym, ConvKind.Implicit) || !predefined || !CanConvert(right, left.TypeSym, ConvKind.Implicit)
                ? MustConvert(op, left.TypeSym, tree) : MustCast(op, left.TypeSym, tree);
        }
        if (simple) return NewBinop(tree, EXPRKIND.ASSG, left.TypeSym, left, value, EXPRFLAG.ASSGOP);
        multi.OperandExpr = value;
        return multi;
    }

    EXPR BindIncDec(UNOPNODE tree, bool inc, bool post, BindFlags flags)
    {
        EXPR left = BindExprCore(tree.Operand, BindFlags.LValue);
        if (!left.IsOK) return left;
        if (!CheckLvalue(left, tree.Operand, true) || left.Kind == EXPRKIND.PROP && !CheckRValue(left, false).IsOK) return NewError(tree);
        TYPESYM t = left.TypeSym;
        // A postfix form whose value is used needs the old value, so it always goes through
        // EXPRMULTI.
        bool simple = IsSimpleLvalue(left) && (!post || (flags & BindFlags.Statement) != 0);
        EXPR get = left;
        EXPRMULTI multi = simple ? null : NewMulti(tree, left, out get);
        EXPR value;
        PREDEFTYPE pt = NumKind(StripNub(t), true);
        // Numeric types other than decimal, possibly nullable, and pointers add or subtract the
        // int 1 through the binary path.
        if (pt != PREDEFTYPE.UNDEFINED && pt != PREDEFTYPE.DECIMAL || t is PTRSYM)
        {
            EXPR op = BindBinaryOp(tree, inc ? EXPRKIND.ADD : EXPRKIND.SUB, get, NewConst(GetPredef(PREDEFTYPE.INT), 1, null));
            if (!op.IsOK) return op;
            // The result returns to the target type: a byte target's int result is converted back
            // to byte, and a nullable one is cast. In checked mode that cast is flagged for
            // overflow.
            value = op.TypeSym == t ? op : t is NUBSYM ? MustCast(op, t, tree) : BuildNumericConversion(op, t, true, tree);
            if (value.Kind == EXPRKIND.CAST && checkedMode) value.Flags |= EXPRFLAG.CHECKOVERFLOW;
        }
        else
        {
            EXPRWRAP w = Wrap(get);
            // Decimal and user types use op_Increment or op_Decrement. For a nullable target the
            // operator is applied to its value, and NubCond below yields that result only when the
            // target has a value.
            value = BindUserOp(tree, inc ? "op_Increment" : "op_Decrement", t is NUBSYM ? NubValue(w) : get);
            if (value == null) return OpError(tree, CSCERRID.ERR_BadUnaryOp, inc ? "++" : "--", left);
            value = MustConvert(value, t, tree);
            if (t is NUBSYM) value = NubCond(tree, NubHas(w), value, t);
        }
        if (simple) return NewBinop(tree, EXPRKIND.ASSG, t, left, value, EXPRFLAG.ASSGOP);
        multi.OperandExpr = value;
        // Marks that the expression's value is the old value, not the stored one.
        if (post) multi.Flags |= EXPRFLAG.ISPOSTOP;
        return multi;
    }
}
}
