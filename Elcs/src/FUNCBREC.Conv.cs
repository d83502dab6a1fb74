/*
 * Decides whether an expression converts to a target type and, when asked, builds the converted
 * expression tree. Convert is the single dispatcher: it tries error inputs, method groups,
 * anonymous methods, null, pointers, numerics, zero-to-enum, enum casts, reference and boxing,
 * explicit reference and unboxing, nullable, and finally user-defined operators, in that order,
 * returning null when none applies. The build flag separates questions (CanConvert, CanConvertType
 * and the probes inside user-defined lookup) from tree construction, and MustConvert and MustCast
 * wrap it to report a diagnostic on failure. Constants are folded through ConvertConst and
 * FromBits instead of emitted as casts, decimal conversions become calls to System.Decimal
 * operators, and method groups become delegate constructor calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elcs {
/// <summary>
/// Convert tests only for Explicit, so Explicit admits everything Implicit does plus narrowing,
/// enum, unboxing and downcast cases.
/// </summary>
internal enum ConvKind { Implicit, Explicit }

// Conversions: implicit and explicit, numeric (with constant folding), reference, boxing, enum, user-defined.
internal partial class FUNCBREC
{
    // Implicit numeric conversions, by source (BYTE .. ULONG order of PREDEFTYPE).
    static readonly string[] implicitNumeric = {
        "SHORT USHORT INT UINT LONG ULONG FLOAT DOUBLE DECIMAL",    // BYTE
        "INT LONG FLOAT DOUBLE DECIMAL",                            // SHORT
        "LONG FLOAT DOUBLE DECIMAL",                                // INT
        "FLOAT DOUBLE DECIMAL",                                     // LONG
        "DOUBLE",                                                   // FLOAT
        "", "",                                                     // DOUBLE, DECIMAL
        "USHORT INT UINT LONG ULONG FLOAT DOUBLE DECIMAL",          // CHAR
        "",                                                         // BOOL
        "SHORT INT LONG FLOAT DOUBLE DECIMAL",                      // SBYTE
        "INT UINT LONG ULONG FLOAT DOUBLE DECIMAL",                 // USHORT
        "LONG ULONG FLOAT DOUBLE DECIMAL",                          // UINT
        "FLOAT DOUBLE DECIMAL",                                     // ULONG
    };

    /// <summary>
    /// Picks the source row by its PREDEFTYPE ordinal and looks for the target's enum name as a
    /// whole word; e.g. INT to LONG splits "LONG FLOAT DOUBLE DECIMAL" and finds "LONG". The row
    /// order must match the PREDEFTYPE order up to ULONG, and empty rows mean no implicit numeric
    /// widening from that source.
    /// </summary>
    static bool ImplicitNumeric(PREDEFTYPE from, PREDEFTYPE to)
        => from <= PREDEFTYPE.ULONG && Array.IndexOf(implicitNumeric[(int)from].Split(' '), to.ToString()) >= 0;

    // Numeric type (char included, bool not) or UNDEFINED; enums give their underlying type when asked.
    static PREDEFTYPE NumKind(TYPESYM t, bool enums = false)
    {
        // When the aggregate has no underlying type recorded, the enum itself is kept.
        if (enums && t.IsEnumType()) t = t.GetAggregate().UnderlyingTypeSym ?? t;
        PREDEFTYPE pt = t.IsAGGTYPESYM ? t.GetPredefType() : PREDEFTYPE.UNDEFINED;
        // Relies on every numeric predefined type, plus BOOL, sitting at or below ULONG in
        // PREDEFTYPE; BOOL is carved out so it never takes part in numeric conversions.
        return pt <= PREDEFTYPE.ULONG && pt != PREDEFTYPE.BOOL ? pt : PREDEFTYPE.UNDEFINED;
    }

    /// <summary>
    /// CHAR counts as integral here, so it takes part in pointer casts, constant range checks and
    /// zero-to-enum.
    /// </summary>
    static bool IsIntegral(PREDEFTYPE pt) => pt <= PREDEFTYPE.ULONG && pt != PREDEFTYPE.BOOL && pt != PREDEFTYPE.FLOAT && pt != PREDEFTYPE.DOUBLE && pt != PREDEFTYPE.DECIMAL;

    /// <summary>
    /// Build is false and no tree is passed, so no node is created and no error is reported.
    /// </summary>
    bool CanConvert(EXPR expr, TYPESYM dest, ConvKind kind) => Convert(expr, dest, kind, null, false) != null;

    // No constant or literal rules.
    bool CanConvertType(TYPESYM src, TYPESYM dest) => Convert(TypeOnly(src), dest, ConvKind.Implicit, null, false) != null;

    // A stand-in value of a type, for questions about conversions (never put in a tree).
    static EXPR TypeOnly(TYPESYM t) => NewExpr<EXPRCLASS>(null, EXPRKIND.LDTMP, t);

    // CS0029 (and friends) when it cannot be.
    EXPR MustConvert(EXPR expr, TYPESYM dest, BASENODE tree)
    {
        // Tries a real build first so errors inside the conversion itself (checked constant
        // overflow) are reported; a diagnostic is chosen below only when there is no conversion at
        // all.
        EXPR result = Convert(expr, dest, ConvKind.Implicit, tree, true);
        if (result != null) return result;
        tree = tree ?? expr.TreeNode;
        TYPESYM src = expr.TypeSym;
        // The chain picks the most specific message. For example, `byte b = 300;` has an int
        // constant, both sides numeric, and ConstFits false, so it reports ERR_ConstOutOfRange
        // with "300". A double literal to float or decimal suggests the "F" or "M" suffix, and an
        // existing explicit conversion gives the hint to cast.
        if (expr.Kind == EXPRKIND.MEMGRP)
            Compiler.Error(tree, CSCERRID.ERR_MethGrpToNonDel, new ErrArg((expr as EXPRMEMGRP).Name), new ErrArg(dest));
        else if (src is NULLSYM)
            Compiler.Error(tree, CSCERRID.ERR_ValueCantBeNull, new ErrArg(dest));
        else if (expr.Kind == EXPRKIND.CONSTANT && (expr.Flags & EXPRFLAG.LITERALCONST) != 0 && src.IsPredefType(PREDEFTYPE.DOUBLE) && (dest.IsPredefType(PREDEFTYPE.FLOAT) || dest.IsPredefType(PREDEFTYPE.DECIMAL)))
            Compiler.Error(tree, CSCERRID.ERR_LiteralDoubleCast, new ErrArg(dest), new ErrArg(dest.IsPredefType(PREDEFTYPE.FLOAT) ? "F" : "M"));
        else if (expr.Kind == EXPRKIND.CONSTANT && NumKind(src) != PREDEFTYPE.UNDEFINED && NumKind(dest) != PREDEFTYPE.UNDEFINED && IsIntegral(NumKind(src)) && !ConstFits(expr as EXPRCONSTANT, dest))
            Compiler.Error(tree, CSCERRID.ERR_ConstOutOfRange, new ErrArg(ConstText(expr as EXPRCONSTANT)), new ErrArg(dest));
        else if (Convert(expr, dest, ConvKind.Explicit, null, false) != null)
            Compiler.Error(tree, CSCERRID.ERR_NoImplicitConvCast, new ErrArg(src), new ErrArg(dest));
        else
            Compiler.Error(tree, CSCERRID.ERR_NoImplicitConv, new ErrArg(src), new ErrArg(dest));
        // An error node lets callers carry on without a cascade of further diagnostics.
        return NewError(tree);
    }

    // CS0030 when there is none.
    EXPR MustCast(EXPR expr, TYPESYM dest, BASENODE tree)
    {
        EXPR result = Convert(expr, dest, ConvKind.Explicit, tree, true);
        if (result != null) return result;
        // A method group gets the same method-group message as in MustConvert; everything else
        // gets the plain no-explicit-conversion error.
        if (expr.Kind == EXPRKIND.MEMGRP) Compiler.Error(tree, CSCERRID.ERR_MethGrpToNonDel, new ErrArg((expr as EXPRMEMGRP).Name), new ErrArg(dest));
        else Compiler.Error(tree, CSCERRID.ERR_NoExplicitConv, new ErrArg(expr.TypeSym), new ErrArg(dest));
        return NewError(tree);
    }

    /// <summary>
    /// The invariant culture keeps message text independent of the machine's locale, e.g. 1.5
    /// instead of 1,5.
    /// </summary>
    static string ConstText(EXPRCONSTANT c) => System.Convert.ToString(c.ConstVal.Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The cast takes the operand's tree node, and flags replace, not merge with, any flags already
    /// on the new node.
    /// </summary>
    static EXPRCAST NewCast(EXPR expr, TYPESYM dest, EXPRFLAG flags)
    {
        EXPRCAST c = NewExpr<EXPRCAST>(expr.TreeNode, EXPRKIND.CAST, dest);
        c.Operand = expr;
        c.Flags = flags;
        return c;
    }

    // The conversion of expr to dest, or null when there is none. With build false only the answer counts;
    // errors of the conversion itself (constant overflow in checked code) are reported when build is set.
    EXPR Convert(EXPR expr, TYPESYM dest, ConvKind kind, BASENODE tree, bool build, bool userDefined = true)
    {
        // A bad expression or a bad target returns expr unchanged, not null, so earlier failures
        // are not reported again as a missing conversion. Only a bad source type on an otherwise
        // good expression and target yields a fresh error node.
        TYPESYM src = expr.TypeSym;
        if (!expr.IsOK || !TypeOK(dest) || !TypeOK(src)) return expr.IsOK && TypeOK(dest) ? NewError(tree) : expr;
        // The same symbol needs no node at all.
        if (src == dest) return expr;
        bool isExplicit = kind == ConvKind.Explicit;
        // Method groups only ever reach delegate types; the answer comes from overload resolution
        // against the delegate's Invoke.
        if (expr.Kind == EXPRKIND.MEMGRP)
            return dest.GetAggregate()?.IsDelegate == true ? BindGrpToDelegate(tree ?? expr.TreeNode, expr as EXPRMEMGRP, dest as AGGTYPESYM, build) : null;
        if (src is ANONMETHSYM) return ConvertAnon(expr as EXPRANONMETH, dest, build);
        if (src.IsVOIDSYM || dest.IsVOIDSYM || src is METHGRPSYM) return null;
        // With build false, expr is returned only as a non-null answer. A reference or pointer
        // target gets a typed null constant, and a nullable target gets a zero-initialised value.
        if (src is NULLSYM)
        {
            if (dest.IsReferenceType() || dest is PTRSYM) return build ? NewConst(dest, null, expr.TreeNode) : expr;
            if (dest is NUBSYM) return build ? NewExpr<EXPRZEROINIT>(expr.TreeNode, EXPRKIND.ZEROINIT, dest) : expr;
            return null;
        }
        // Enums are not unwrapped here, so s and d stay UNDEFINED for them. For pointers, int* to
        // void* is implicit, long to int* only explicit, and int* to double never, since double is
        // not integral.
        PREDEFTYPE s = NumKind(src), d = NumKind(dest);
        // Pointers: implicitly to void*, explicitly to pointers and integral types and back.
        if (src is PTRSYM || dest is PTRSYM)
            return src is PTRSYM && (dest as PTRSYM)?.BaseTypeSym.IsVOIDSYM == true || isExplicit && (src is PTRSYM || IsIntegral(s)) && (dest is PTRSYM || IsIntegral(d)) ? (build ? NewCast(expr, dest, 0) : expr) : null;
        EXPRCONSTANT c = expr as EXPRCONSTANT;
        if (s != PREDEFTYPE.UNDEFINED && d != PREDEFTYPE.UNDEFINED)
        {
            // Constants widen the implicit set. `byte b = 200;` gives s INT and d BYTE, so
            // ImplicitNumeric is false, but IsImplicitConstant checks InRange(200, BYTE) and
            // allows it.
            bool ok = isExplicit || ImplicitNumeric(s, d) || (c != null && IsImplicitConstant(c, s, d));
            if (!ok) return null;
            return build ? BuildNumericConversion(expr, dest, isExplicit, tree) : expr;
        }
        // Constant zero to any enum.
        if (c != null && dest.IsEnumType() && IsIntegral(s) && c.ConstVal.GetLong() == 0 && !(c.ConstVal.Value is ulong && c.ConstVal.GetULong() != 0))
            return build ? NewConst(dest, ConvertConst(0, NumKind(dest, true), false), expr.TreeNode) : expr;
        // Explicit enum conversions: enum <-> numeric, enum <-> enum.
        PREDEFTYPE se = NumKind(src, true), de = NumKind(dest, true);
        // Explicit enum casts go through underlying types, so an enum on byte converts to int and
        // back. One side must be an enum, because plain numeric pairs were settled above.
        if (isExplicit && se != PREDEFTYPE.UNDEFINED && de != PREDEFTYPE.UNDEFINED && (src.IsEnumType() || dest.IsEnumType()))
            return build ? BuildNumericConversion(expr, dest, true, tree) : expr;
        // Covers upcasts, interface implementation and boxing; a nullable source is stripped
        // first, so int? boxes to object just as int does.
        if (IsImplicitReferenceOrBoxing(src, dest))
        {
            if (!build) return expr;
            // A value-type source is a boxing conversion and always gets a cast node.
            if (src.IsValueType()) return NewCast(expr, dest, 0);
            // A null reference constant is retyped in place. Otherwise a cast node is made when
            // explicit, outside an anonymous method body with a tree, or from a type parameter; in
            // the remaining case expr is returned with no cast node.
            return c != null && c.ConstVal.IsNull ? (EXPR)NewConst(dest, null, expr.TreeNode) : isExplicit || curAnon?.Tree == null || src is TYVARSYM ? NewCast(expr, dest, 0) : expr;
        }
        if (isExplicit)
        {
            // Unboxing: a reference-type source that is a base of the value target, nullable
            // stripped, e.g. object to int or object to int?.
            if (dest.IsValueType() && Compiler.IsBaseType(StripNub(dest), src) && src.IsReferenceType())
                return build ? NewCast(expr, dest, 0) : expr;
            // REFCHECK marks each of these as needing a runtime type check.
            if (IsExplicitReference(src, dest) || dest is TYVARSYM && (src.IsInterfaceType() || Compiler.IsBaseType(dest, src)) || src is TYVARSYM && dest.IsInterfaceType())
                return build ? NewCast(expr, dest, EXPRFLAG.REFCHECK) : expr;   // type parameters: unboxing or a type check
        }
        // Nullable conversions come after the standard ones; a null result falls through to
        // user-defined operators.
        if (src is NUBSYM || dest is NUBSYM)
        {
            EXPR nub = ConvertNub(expr, dest, kind, tree, build, userDefined);
            if (nub != null) return nub;
        }
        // Nested calls from BindUserDefinedConversion pass userDefined false, so at most one
        // user-defined operator is applied per conversion.
        if (userDefined && (src.IsAGGTYPESYM || dest.IsAGGTYPESYM))
            return BindUserDefinedConversion(expr, dest, kind, tree, build);
        return null;
    }

    /// <summary>
    /// A value-type target returns false, so boxing and reference conversions only ever reach
    /// reference targets.
    /// </summary>
    bool IsImplicitReferenceOrBoxing(TYPESYM src, TYPESYM dest)
    {
        if (dest.IsValueType() || src is PTRSYM || dest is PTRSYM) return false;
        return Compiler.IsBaseType(StripNub(src), dest);
    }

    /// <summary>
    /// IsBaseType(a, b) holds when b is a base of a, so the test at the next lines is a downcast.
    /// Interfaces convert to other interfaces and unsealed classes, and unsealed classes convert to
    /// interfaces.
    /// </summary>
    bool IsExplicitReference(TYPESYM src, TYPESYM dest)
    {
        if (!src.IsReferenceType() || !dest.IsReferenceType()) return false;
        if (Compiler.IsBaseType(dest, src)) return true;
        // Types with no aggregate, such as arrays and type parameters, count as unsealed.
        bool srcSealed = src.GetAggregate()?.IsSealed ?? false, destSealed = dest.GetAggregate()?.IsSealed ?? false;
        if (src.IsInterfaceType() && (dest.IsInterfaceType() || dest.IsClassType() && !destSealed)) return true;
        if (dest.IsInterfaceType() && src.IsClassType() && !srcSealed) return true;
        if (src is ARRAYSYM && dest is ARRAYSYM)
        {
            ARRAYSYM a = src as ARRAYSYM, b = dest as ARRAYSYM;
            // Same rank and reference element types that convert by this same rule, so object[] to
            // string[] passes but int[] to long[] never does.
            return a.Rank == b.Rank && a.ElementTypeSym.IsReferenceType() && b.ElementTypeSym.IsReferenceType() && IsExplicitReference(a.ElementTypeSym, b.ElementTypeSym);
        }
        if (dest is ARRAYSYM && src.IsPredefType(PREDEFTYPE.ARRAY)) return true;
        if (dest is ARRAYSYM && src.IsInterfaceType()) return true;
        return false;
    }

    // Implicit constant conversions: int constants that fit a smaller integral type, long to ulong.
    static bool IsImplicitConstant(EXPRCONSTANT c, PREDEFTYPE s, PREDEFTYPE d)
    {
        // CHAR is not in the list, so an int constant never converts implicitly to char. For
        // example, -1 to uint fails because InRange compares it against MinOf(UINT), which is 0.
        if (s == PREDEFTYPE.INT)
            return (d == PREDEFTYPE.SBYTE || d == PREDEFTYPE.BYTE || d == PREDEFTYPE.SHORT || d == PREDEFTYPE.USHORT || d == PREDEFTYPE.UINT || d == PREDEFTYPE.ULONG) && InRange(c.ConstVal.GetLong(), d);
        // Any non-negative long constant fits ulong, so only the sign is checked.
        return s == PREDEFTYPE.LONG && d == PREDEFTYPE.ULONG && c.ConstVal.GetLong() >= 0;
    }

    /// <summary>
    /// Targets that are not integral always fit. Constants holding a ulong are compared unsigned
    /// because they may lie above the long range.
    /// </summary>
    bool ConstFits(EXPRCONSTANT c, TYPESYM dest)
    {
        PREDEFTYPE d = NumKind(dest, true);
        if (!IsIntegral(d)) return true;
        return c.ConstVal.Value is ulong ? c.ConstVal.GetULong() <= MaxOf(d) : InRange(c.ConstVal.GetLong(), d);
    }

    /// <summary>
    /// A negative v skips the upper bound, and a non-negative v is compared as ulong. For example,
    /// v = 255 with BYTE passes (255 &lt;= 255), and v = -5 with BYTE fails against MinOf 0.
    /// </summary>
    static bool InRange(long v, PREDEFTYPE d) => v >= MinOf(d) && (v < 0 || (ulong)v <= MaxOf(d));

    /// <summary>
    /// Unsigned types, CHAR and anything that is not integral have a minimum of 0.
    /// </summary>
    static long MinOf(PREDEFTYPE d)
    {
        switch (d)
        {
            case PREDEFTYPE.SBYTE: return sbyte.MinValue;
            case PREDEFTYPE.SHORT: return short.MinValue;
            case PREDEFTYPE.INT: return int.MinValue;
            case PREDEFTYPE.LONG: return long.MinValue;
            default: return 0;
        }
    }

    /// <summary>
    /// ULONG and every unlisted kind get ulong.MaxValue, and CHAR shares the USHORT bound.
    /// </summary>
    static ulong MaxOf(PREDEFTYPE d)
    {
        switch (d)
        {
            case PREDEFTYPE.SBYTE: return (ulong)sbyte.MaxValue;
            case PREDEFTYPE.BYTE: return byte.MaxValue;
            case PREDEFTYPE.SHORT: return (ulong)short.MaxValue;
            case PREDEFTYPE.USHORT: case PREDEFTYPE.CHAR: return ushort.MaxValue;
            case PREDEFTYPE.INT: return int.MaxValue;
            case PREDEFTYPE.UINT: return uint.MaxValue;
            case PREDEFTYPE.LONG: return long.MaxValue;
            default: return ulong.MaxValue;
        }
    }

    // Numeric or enum conversion: folded for constants; decimal through System.Decimal's operators.
    EXPR BuildNumericConversion(EXPR expr, TYPESYM dest, bool isExplicit, BASENODE tree)
    {
        PREDEFTYPE s = NumKind(expr.TypeSym, true), d = NumKind(dest, true);
        EXPRCONSTANT c = expr as EXPRCONSTANT;
        if (c != null)
        {
            // Folding checks overflow in checked constant context for explicit casts, and always
            // for a decimal source; implicit conversions only widen or were range-checked as
            // constants.
            try { return NewConst(dest, ConvertConst(c.ConstVal.Value, d, constChecked && isExplicit || s == PREDEFTYPE.DECIMAL), expr.TreeNode); }
            catch (OverflowException)
            {
                // Overflow involving decimal uses the plain out-of-range error, while other
                // overflow uses the checked variant; nothing is reported when tree is null.
                if (tree != null) Compiler.Error(tree, s == PREDEFTYPE.DECIMAL || d == PREDEFTYPE.DECIMAL ? CSCERRID.ERR_ConstOutOfRange : CSCERRID.ERR_ConstOutOfRangeChecked, new ErrArg(ConstText(c)), new ErrArg(dest));
                return NewError(tree);
            }
        }
        // Exactly one side is decimal. For int to decimal, this looks up the Decimal operator
        // taking int and returning decimal and emits a call to it; an enum side is first replaced
        // by its underlying type.
        if ((s == PREDEFTYPE.DECIMAL) != (d == PREDEFTYPE.DECIMAL))
        {
            TYPESYM from = expr.TypeSym.IsEnumType() ? (TYPESYM)GetPredef(s) : expr.TypeSym;
            TYPESYM to = dest.IsEnumType() ? (TYPESYM)GetPredef(d) : dest;
            EXPR e = from == expr.TypeSym ? expr : NewCast(expr, from, 0);
            METHSYM op = FindDecimalOperator(from, to);
            // Null when Decimal has no operator with exactly this parameter and return type.
            if (op == null) return null;
            EXPRCALL call = NewExpr<EXPRCALL>(expr.TreeNode, EXPRKIND.CALL, to);
            call.MethodWithInst.Sym = op;
            call.MethodWithInst.AggTypeSym = GetPredef(PREDEFTYPE.DECIMAL);
            call.ArgumentsExpr = e;
            // The call yields the underlying type, so an enum target needs a cast back.
            return to == dest ? (EXPR)call : NewCast(call, dest, 0);
        }
        // Non-constant, non-decimal conversions get an overflow check only in checked mode and
        // only when explicit.
        return NewCast(expr, dest, checkedMode && isExplicit ? EXPRFLAG.CHECKOVERFLOW : 0);
    }

    /// <summary>
    /// Searches only Decimal itself (NoBases), implicit operators first, and requires exact
    /// parameter and return symbols.
    /// </summary>
    METHSYM FindDecimalOperator(TYPESYM from, TYPESYM to)
    {
        foreach (string name in new[] { "op_Implicit", "op_Explicit" })
        {
            MemberLookup ml = new MemberLookup();
            if (!ml.Lookup(Compiler, GetPredef(PREDEFTYPE.DECIMAL), name, null, SYMBMASK.METHSYM, MemLookFlags.Special | MemLookFlags.NoBases)) continue;
            foreach (SymWithType r in ml.Results)
            {
                METHSYM m = r.Sym as METHSYM;
                if (m.ReturnTypeSym == to && TypeArray.Size(m.ParameterTypes) == 1 && m.ParameterTypes[0] == from) return m;
            }
        }
        return null;
    }

    // Enums: to their underlying type; OverflowException when it does not fit and check is set (unchecked
    // integral conversions keep the low bits).
    static object ConvertConst(object v, PREDEFTYPE d, bool check)
    {
        // A char constant folds as its integer code, and a bool passes through untouched.
        if (v is char) v = (int)(char)v;
        if (v is bool) return v;
        if (v is float || v is double)
        {
            double dv = System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (d == PREDEFTYPE.FLOAT) return (float)dv;
            if (d == PREDEFTYPE.DOUBLE) return dv;
            // Casting a NaN or out-of-range double to decimal throws OverflowException, which
            // BuildNumericConversion catches.
            if (d == PREDEFTYPE.DECIMAL) return (decimal)dv;
            // Truncation goes toward zero: 3.9 becomes 3 and -3.9 becomes -3.
            double t = Math.Truncate(dv);
            if (double.IsNaN(t) || t < MinOf(d) || t > MaxOf(d))
            {
                if (check) throw new OverflowException();
                // Unchecked out-of-range values go through long and keep their low bits, and NaN
                // becomes 0.
                return FromBits(d, double.IsNaN(t) ? 0 : unchecked((ulong)(long)t));
            }
            // Negatives go through long so their two's-complement bits survive; e.g. -3.0 to INT
            // gives (ulong)(long)-3, which FromBits turns back into -3.
            return FromBits(d, t < 0 ? unchecked((ulong)(long)t) : (ulong)t);
        }
        // Integral and decimal sources go through decimal, which holds every integral value
        // exactly.
        decimal m = System.Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        if (d == PREDEFTYPE.FLOAT) return (float)m;
        if (d == PREDEFTYPE.DOUBLE) return (double)m;
        if (d == PREDEFTYPE.DECIMAL) return m;
        decimal tr = decimal.Truncate(m);
        bool fits = tr >= MinOf(d) && tr <= MaxOf(d);
        // A decimal source always throws on overflow, other sources only when check is set. For
        // example, unchecked (byte)300 has fits false, so FromBits(BYTE, 300) keeps the low byte
        // and gives 44.
        if (!fits && (check || v is decimal)) throw new OverflowException();
        return FromBits(d, tr < 0 ? unchecked((ulong)(long)tr) : (ulong)tr);
    }

    /// <summary>
    /// Keeps only the low bits that fit the target, and the default returns the ulong itself, which
    /// covers ULONG.
    /// </summary>
    static object FromBits(PREDEFTYPE d, ulong bits)
    {
        unchecked
        {
            switch (d)
            {
                case PREDEFTYPE.SBYTE: return (sbyte)bits;
                case PREDEFTYPE.BYTE: return (byte)bits;
                case PREDEFTYPE.SHORT: return (short)bits;
                case PREDEFTYPE.USHORT: return (ushort)bits;
                case PREDEFTYPE.CHAR: return (char)bits;
                case PREDEFTYPE.INT: return (int)bits;
                case PREDEFTYPE.UINT: return (uint)bits;
                case PREDEFTYPE.LONG: return (long)bits;
                default: return bits;
            }
        }
    }

    /// <summary>
    /// Bool gives false, numerics and enums give zero of the underlying type, and every other type
    /// gives null.
    /// </summary>
    static object ZeroOf(TYPESYM type)
    {
        PREDEFTYPE pt = NumKind(type, true);
        return type.IsPredefType(PREDEFTYPE.BOOL) ? (object)false : pt == PREDEFTYPE.UNDEFINED ? null : ConvertConst(0, pt, false);
    }

    // op_Implicit / op_Explicit of the source and target types (and their bases); the most specific one.
    EXPR BindUserDefinedConversion(EXPR expr, TYPESYM dest, ConvKind kind, BASENODE tree, bool build)
    {
        // Candidates come from both the source and target aggregates, skipping interfaces and
        // non-aggregates. Explicit conversions also consider op_Explicit, and a symbol found
        // through both types is kept once.
        TYPESYM src = expr.TypeSym;
        List<SymWithType> ops = new List<SymWithType>();
        foreach (TYPESYM t in new[] { src, dest })
        {
            if (!(t is AGGTYPESYM) || t.IsInterfaceType()) continue;
            foreach (string name in kind == ConvKind.Explicit ? new[] { "op_Implicit", "op_Explicit" } : new[] { "op_Implicit" })
            {
                MemberLookup ml = new MemberLookup();
                if (ml.Lookup(Compiler, t, name, parentAgg, SYMBMASK.METHSYM, MemLookFlags.Special))
                    foreach (SymWithType r in ml.Results) if (!ops.Exists(o => o.Sym == r.Sym)) ops.Add(r);
            }
        }
        // An operator qualifies when the source converts to its parameter and its result converts
        // to dest, with no nested user-defined step. It scores 2 for an exact parameter plus 1 for
        // an exact return; on ties the first found wins, which puts source-type operators first.
        SymWithType best = null;
        int bestScore = -1;
        foreach (SymWithType r in ops)
        {
            METHSYM m = r.Sym as METHSYM;
            // Only static one-parameter methods are operators here.
            if (!m.IsStatic || TypeArray.Size(m.ParameterTypes) != 1) continue;
            // Parameter and return types are substituted with the declaring instantiation, so
            // generic operators compare against concrete types.
            TYPESYM p = symmgr.SubstType(m.ParameterTypes[0], r.AggTypeSym), ret = symmgr.SubstType(m.ReturnTypeSym, r.AggTypeSym);
            bool inOk = Convert(expr, p, kind, null, false, false) != null;
            bool outOk = Convert(TypeOnly(ret), dest, kind, null, false, false) != null;
            if (!inOk || !outOk) continue;
            int score = (p == src ? 2 : 0) + (ret == dest ? 1 : 0);
            if (score > bestScore) { best = r; bestScore = score; }
        }
        if (best == null) return null;
        // In question mode expr is returned only as a non-null answer.
        if (!build) return expr;
        METHSYM op = best.Sym as METHSYM;
        TYPESYM pt = symmgr.SubstType(op.ParameterTypes[0], best.AggTypeSym);
        EXPRCALL call = NewExpr<EXPRCALL>(expr.TreeNode, EXPRKIND.CALL, symmgr.SubstType(op.ReturnTypeSym, best.AggTypeSym));
        call.MethodWithInst.Sym = op;
        call.MethodWithInst.AggTypeSym = best.AggTypeSym;
        // A standard conversion is applied to the argument before the operator and another to its
        // result after it; both report errors against tree.
        call.ArgumentsExpr = Convert(expr, pt, kind, tree, true, false);
        call.Flags |= EXPRFLAG.USERDEFINEDCONVERSION;
        return Convert(call, dest, kind, tree, true, false);
    }

    // new D(object, &method).
    EXPR BindGrpToDelegate(BASENODE tree, EXPRMEMGRP grp, AGGTYPESYM delType, bool build)
    {
        // Overload resolution runs with one argument of each Invoke parameter type. Ref and out
        // are carried by nodes whose flags hold the parameter modifier, and other parameters get a
        // null node.
        MemberLookup inv = new MemberLookup();
        if (!inv.Lookup(Compiler, delType, "Invoke", parentAgg, SYMBMASK.METHSYM, MemLookFlags.None)) return null;
        METHSYM invoke = inv.First as METHSYM;
        TypeArray pars = symmgr.SubstTypeArray(invoke.ParameterTypes, inv.Results[0].AggTypeSym);
        TYPESYM ret = symmgr.SubstType(invoke.ReturnTypeSym, inv.Results[0].AggTypeSym);
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> nodes = new List<BASENODE>();
        foreach (TYPESYM p in pars.List)
        {
            PARAMMODSYM mod = p as PARAMMODSYM;
            args.Add(TypeOnly(mod != null ? mod.ParamTypeSym : p));
            nodes.Add(mod == null ? null : new BASENODE { Flags = mod.IsOut ? NODEFLAGS.PARMMOD_OUT : NODEFLAGS.PARMMOD_REF });
        }
        // groupLookups maps a method-group expression to its member lookup.
        MemberLookup ml = groupLookups[grp];
        Cand best = ResolveOverload(tree, ml, grp.TypeArguments, args, nodes, grp.Name, false);
        EXPR recv = grp.ObjectExpr;
        // Extension methods are tried only for a real receiver object, not a type name or an
        // implicit this. The receiver is prepended as the first argument, and the levels are tried
        // in ExtensionLevels order until one resolves.
        if (best == null && !(recv is EXPRCLASS) && !implicitObjects.Contains(recv))
        { args.Insert(0, recv); nodes.Insert(0, null); foreach (MemberLookup l in ExtensionLevels(grp.Name)) if ((best = ResolveOverload(tree, l, grp.TypeArguments, args, nodes, grp.Name, false)) != null) break; }
        METHSYM meth = best?.Sym as METHSYM;
        // Expanded params forms and arity mismatches do not match a delegate signature.
        if (meth == null || best.Expanded || TypeArray.Size(meth.ParameterTypes) != args.Count)
        {
            if (build) Compiler.Error(tree, CSCERRID.ERR_MethDelegateMismatch, new ErrArg(grp.Name), new ErrArg(delType));
            return build ? NewError(tree) : null;
        }
        TYPESYM mret = symmgr.SubstType(meth.ReturnTypeSym, best.Ats, best.MethArgs);
        // Return types must match exactly or by reference conversion, so a method returning string
        // fits a delegate returning object, but one returning int does not, because boxing is
        // excluded.
        if (mret != ret && !(mret.IsReferenceType() && IsImplicitReferenceOrBoxing(mret, ret)))
        {
            if (build) Compiler.Error(tree, CSCERRID.ERR_MethDelegateMismatch, new ErrArg(grp.Name), new ErrArg(delType));
            return build ? NewError(tree) : null;
        }
        // In question mode the group itself serves as the non-null answer.
        if (!build) return grp;
        if (meth.IsPartialDef && !meth.IsPartialImpl) { Compiler.Error(tree, CSCERRID.ERR_PartialMethodToDelegate, new ErrArg(meth)); return NewError(tree); }
        // For an extension method the receiver becomes the delegate's bound object; otherwise
        // CheckStaticness decides whether there is an instance.
        EXPR obj = args.Count > pars.Count ? recv : CheckStaticness(tree, meth, meth.IsStatic, recv);
        if (obj != null && !obj.IsOK) return obj;
        return NewDelegate(tree, delType, meth, best.Ats, best.MethArgs, obj, IsBase(grp.ObjectExpr));
    }

    /// <summary>
    /// Builds a call to the delegate constructor with two arguments: the target object, or a null
    /// object constant for static methods, and a native-int function pointer to the method. A
    /// value-type receiver is boxed to object first.
    /// </summary>
    EXPR NewDelegate(BASENODE tree, AGGTYPESYM delType, METHSYM meth, AGGTYPESYM ats, TypeArray methArgs, EXPR obj, bool isBase)
    {
        AGGTYPESYM objType = GetPredef(PREDEFTYPE.OBJECT);
        EXPRFUNCPTR fp = NewExpr<EXPRFUNCPTR>(tree, EXPRKIND.FUNCPTR, GetPredef(PREDEFTYPE.INTPTR));
        fp.MethWithInst.Sym = meth;
        fp.MethWithInst.AggTypeSym = ats;
        fp.MethWithInst.TypeArguments = methArgs;
        if (obj != null) obj = obj.TypeSym.IsValueType() ? NewCast(obj, objType, 0) : obj;
        fp.ObjectExpr = obj;
        if (isBase) fp.Flags |= EXPRFLAG.BASECALL;
        MemberLookup ctors = new MemberLookup();
        // The constructor is looked up on the delegate type alone, and its first result is used.
        ctors.Lookup(Compiler, delType, Compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), parentAgg, SYMBMASK.METHSYM, MemLookFlags.NoBases);
        EXPRCALL call = NewExpr<EXPRCALL>(tree, EXPRKIND.CALL, delType);
        call.Flags |= EXPRFLAG.NEWOBJCALL;
        call.MethodWithInst.Sym = ctors.First;
        call.MethodWithInst.AggTypeSym = delType;
        call.ArgumentsExpr = NewBinop(null, EXPRKIND.LIST, null, obj ?? NewConst(objType, null, tree), fp);
        return call;
    }

    // new D(M): a method group.
    EXPR BindNewDelegate(NEWNODE tree, AGGTYPESYM delType, List<EXPR> args)
    {
        // Delegate creation takes exactly one argument, a method group, an anonymous method or
        // another delegate.
        if (args.Count != 1) return Err(tree, CSCERRID.ERR_BadCtorArgCount, new ErrArg(delType), new ErrArg(args.Count));
        EXPR arg = args[0];
        if (!arg.IsOK) return arg;
        if (arg.Kind == EXPRKIND.MEMGRP) return BindGrpToDelegate(tree, arg as EXPRMEMGRP, delType, true);
        if (arg.TypeSym is ANONMETHSYM) return MustConvert(arg, delType, tree);
        // Any argument that is not a delegate gets the method-name-expected error.
        if (arg.TypeSym.GetAggregate()?.IsDelegate != true) return Err(tree, CSCERRID.ERR_MethodNameExpected);
        MemberLookup ml = new MemberLookup();   // new D(d): the group d.Invoke
        ml.Lookup(Compiler, arg.TypeSym, "Invoke", parentAgg, SYMBMASK.METHSYM, MemLookFlags.None);
        // Binding Invoke on the delegate value produces a group whose receiver is that delegate,
        // and this then goes through the usual group-to-delegate path.
        return BindGrpToDelegate(tree, BindMemberResult(new NAMENODE { Name = "Invoke" }, ml, arg.TypeSym, arg, BSYMMGR.EmptyTypeArray, 0) as EXPRMEMGRP, delType, true);
    }

    /// <summary>
    /// Delegate addition and removal call Delegate.Combine or Remove on a and b, with b first
    /// converted to the delegate type so groups and anonymous methods work. The result is typed
    /// Delegate, so it is cast back to delType with a runtime type check.
    /// </summary>
    EXPR BindDelegateCombine(BASENODE tree, bool add, EXPR a, EXPR b, TYPESYM delType)
    {
        AGGTYPESYM del = GetPredef(PREDEFTYPE.DELEGATE);
        EXPR call = BindStaticCall(tree, del, add ? "Combine" : "Remove", a, MustConvert(b, delType, tree));
        return call.IsOK ? NewCast(call, delType, EXPRFLAG.REFCHECK) : call;
    }
}
}
