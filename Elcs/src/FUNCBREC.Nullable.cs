using System.Collections.Generic;

namespace Elcs {
// Nullable types (T?, a NUBSYM over System.Nullable<T>): the nullable conversions and the lifted operators, whose
// result is QMARK(has, new T?(op(values)), default(T?)) over the operands saved in WRAPs.
internal partial class FUNCBREC
{
    static TYPESYM StripNub(TYPESYM t) => (t as NUBSYM)?.BaseTypeSym ?? t;

    EXPR NubHas(EXPR nub) => BindPatternProperty(nub.TreeNode, nub, "HasValue");
    EXPR NubValue(EXPR nub) => BindPatternCall(nub.TreeNode, nub, "GetValueOrDefault");

    EXPR NubNew(EXPR v, NUBSYM nub)
    {
        EXPR e = BindNew(v.TreeNode, nub.GetAggTypeSym(), new List<EXPR> { v }, null);
        e.TypeSym = nub;
        return e;
    }

    static EXPRWRAP Wrap(EXPR e)
    {
        EXPRWRAP w = NewExpr<EXPRWRAP>(e.TreeNode, EXPRKIND.WRAP, e.TypeSym);
        w.Expr = e;
        return w;
    }

    // has ? new T?(v) : default(T?)
    static EXPR NubCond(BASENODE tree, EXPR has, EXPR v, TYPESYM nub)
        => NewBinop(tree, EXPRKIND.QMARK, nub, has, NewBinop(tree, EXPRKIND.BINOP, nub, v, NewExpr<EXPRZEROINIT>(tree, EXPRKIND.ZEROINIT, nub)));

    // S -> T? and S? -> T? (lifted) for a conversion S -> T; S? -> T explicitly (Value). Null is Convert's.
    EXPR ConvertNub(EXPR expr, TYPESYM dest, ConvKind kind, BASENODE tree, bool build, bool userDefined)
    {
        NUBSYM ns = expr.TypeSym as NUBSYM, nd = dest as NUBSYM;
        TYPESYM d = StripNub(dest);
        if (nd == null && (ns == null || kind == ConvKind.Implicit)) return null;
        if (Convert(ns != null ? TypeOnly(ns.BaseTypeSym) : expr, d, kind, null, false, userDefined) == null) return null;
        if (!build) return expr;
        if (curAnon?.Tree != null) return NewCast(expr, dest, 0);
        if (ns == null) return NubNew(Convert(expr, d, kind, tree, true, userDefined), nd);
        if (nd == null) return Convert(BindPatternProperty(tree, expr, "Value"), d, kind, tree, true, userDefined);
        EXPRWRAP w = Wrap(expr);
        return NubCond(tree, NubHas(w), NubNew(Convert(NubValue(w), d, kind, tree, true, userDefined), nd), nd);
    }

    // A lifted unary (b null) or binary operator; x == null and x != null test HasValue.
    EXPR BindLiftedOp(BASENODE tree, EXPRKIND ek, EXPR a, EXPR b)
    {
        AGGTYPESYM bt = GetPredef(PREDEFTYPE.BOOL);
        bool eq = ek == EXPRKIND.EQ || ek == EXPRKIND.NE;
        if (eq && (a.TypeSym is NULLSYM || b.TypeSym is NULLSYM))
        {
            EXPR h = NubHas(a.TypeSym is NULLSYM ? b : a);
            return ek == EXPRKIND.NE ? h : NewBinop(tree, EXPRKIND.LOGNOT, bt, h, null);
        }
        EXPR[] ops = b == null ? new[] { a } : new[] { a, b }, has = new EXPR[ops.Length];
        for (int i = 0; i < ops.Length; i++)
        {
            EXPR o = ops[i];
            if (o.Kind == EXPRKIND.CONSTANT) { has[i] = NewConst(bt, true, null); continue; }
            EXPRWRAP w = Wrap(o);
            // a value that is not nullable is saved here too, so that every operand is evaluated first
            has[i] = o.TypeSym is NUBSYM ? NubHas(w) : NewBinop(tree, EXPRKIND.SEQUENCE, bt, w, NewConst(bt, true, null));
            ops[i] = o.TypeSym is NUBSYM ? NubValue(w) : w;
        }
        EXPR all = b == null ? has[0] : NewBinop(tree, EXPRKIND.BITAND, bt, has[0], has[1]);
        EXPR r = b == null ? BindUnaryOp(tree, ek, ops[0]) : BindBinaryOp(tree, ek, ops[0], ops[1]);
        if (!r.IsOK) return r;
        NUBSYM nub = symmgr.GetNubType(r.TypeSym);
        if (curAnon?.Tree != null && b != null && ((r as EXPRCALL)?.ArgumentsExpr ?? r) is EXPRBINOP x)
        {
            x.Operand1 = MustCast(a, symmgr.GetNubType(x.Operand1.TypeSym), tree);
            x.Operand2 = MustCast(b, symmgr.GetNubType(x.Operand2.TypeSym), tree);
            if (!IsRelational(ek)) r.TypeSym = nub;
            return r;
        }
        NUBSYM nb = symmgr.GetNubType(bt);
        if ((ek == EXPRKIND.BITAND || ek == EXPRKIND.BITOR) && StripNub(a.TypeSym) == bt && StripNub(b.TypeSym) == bt)
        {
            // bool? & and |: false & null is false, true | null true
            bool or = ek == EXPRKIND.BITOR;
            System.Func<int, EXPR> decides = i => NewBinop(tree, EXPRKIND.BITAND, bt, has[i], or ? ops[i] : NewBinop(tree, EXPRKIND.LOGNOT, bt, ops[i], null));
            return NewBinop(tree, EXPRKIND.QMARK, nb, NewBinop(tree, EXPRKIND.BITOR, bt, decides(0), decides(1)),
                NewBinop(tree, EXPRKIND.BINOP, nb, NubNew(NewConst(bt, or, tree), nb), NubCond(tree, all, NubNew(NewConst(bt, !or, tree), nb), nb)));
        }
        if (eq) return NewBinop(tree, ek == EXPRKIND.EQ ? EXPRKIND.LOGAND : EXPRKIND.LOGOR, bt, NewBinop(tree, ek, bt, has[0], has[1]), r);
        if (IsRelational(ek)) return NewBinop(tree, EXPRKIND.LOGAND, bt, all, r);
        return NubCond(tree, all, NubNew(r, nub), nub);
    }
}
}
