/*
 * Expression-tree node classes derived from EXPR or EXPRSTMT hold the data for labels, gotos,
 * switches, try blocks, temporaries, concatenations, array initializers, anonymous methods and
 * reflection handles. Most are plain field holders, and the logic sits in a few members. EXPRLABEL
 * keeps an intrusive stack through its private NextLabel link, and its Set copies one label's
 * state into another, which EXPRSWITCHLABEL extends. EXPRGOTO stores its target as either a name
 * or a resolved label in one field. EXPRGOTOIF and EXPRTRY answer control-flow questions by asking
 * their child expressions.
 */
using System;
using System.Collections.Generic;

namespace Elcs {
//---------------------------------------------------------------------------------------
// EXPRNSPACE
//---------------------------------------------------------------------------------------

internal class EXPRNSPACE : EXPR
{
    internal NSAIDSYM    NsAidSym;
};



//---------------------------------------------------------------------------------------
// EXPRLABEL
//---------------------------------------------------------------------------------------

internal class EXPRLABEL : EXPRSTMT
{
    internal BBLOCK      BBlock;
    internal SCOPESYM    ScopeSym;
    internal LABELSYM    LabelSym;    
    /// <summary>
    /// Every new label starts with an empty BitSet. Set replaces it with a new BitSet built from
    /// the source's, or with null if the source had none, so the two labels never share one BitSet
    /// object.
    /// </summary>
    internal BitSet    EnterBitSet = new BitSet();
    internal int         TsFinallyScan;

    /// <summary>
    /// Link to the label below this one on a stack built by PushOnStack. The bottom label links to
    /// itself rather than to null, so a non-null value marks a label that is on a stack and null
    /// marks one that is not.
    /// </summary>
    private EXPRLABEL    NextLabel;

    /// <summary>
    /// Pushes this label by making it the new top and linking it to the old top. Example: pushing A
    /// onto an empty stack gives top = A and A.NextLabel = A, and pushing B then gives top = B and
    /// B.NextLabel = A.
    /// </summary>
    internal void PushOnStack(ref EXPRLABEL topLabel)
    {
        NextLabel = topLabel;
        // The stack has no object of its own: the caller's head variable, updated here through
        // ref, together with the NextLabel links forms it.
        topLabel = this;

        // On an empty stack the old top is null, which InStack would read as not stacked, so the
        // bottom label points to itself instead.
        if (NextLabel == null)
        {
            NextLabel = this;
        }
    }

    /// <summary>
    /// Removes and returns the top label, or returns null when the stack is empty. It clears the
    /// popped label's link, so InStack is false for it afterwards.
    /// </summary>
    internal static EXPRLABEL PopFromStack(ref EXPRLABEL topLabel)
    {
        EXPRLABEL expr = topLabel;

        if (expr == null)
        {
            return null;
        }

        topLabel = expr.NextLabel;
        expr.NextLabel = null;

        // Only the bottom label links to itself, so reaching that link means the stack is now
        // empty. Continuing the push example: popping B leaves top = A, and popping A sets top to
        // A's self-link, which equals A, so top becomes null.
        if (topLabel == expr)
        {
            topLabel = null;
        }

        return expr;
    }

    /// <summary>
    /// True from PushOnStack until the PopFromStack that removes this label.
    /// </summary>
    internal bool InStack()
    {
        return NextLabel != null;
    }

    /// <summary>
    /// Copies every label field from src when src is an EXPRLABEL, after base.Set copies the EXPR
    /// part; for any other source only the base part is copied. NextLabel is copied as well, so the
    /// copy reports InStack the same as src.
    /// </summary>
    internal override void Set(EXPR src)
    {
        base.Set(src);

        EXPRLABEL d = src as EXPRLABEL;

        if (d != null)
        {
            this.BBlock = d.BBlock;
            this.ScopeSym = d.ScopeSym;
            this.LabelSym = d.LabelSym;
            this.EnterBitSet = (d.EnterBitSet == null) ? null : new BitSet(d.EnterBitSet);
            this.TsFinallyScan = d.TsFinallyScan;
            this.NextLabel = d.NextLabel;

        }
    }
};

//---------------------------------------------------------------------------------------
// EXPRGOTO
//---------------------------------------------------------------------------------------

internal class EXPRGOTO : EXPRSTMT
{
    /// <summary>
    /// Holds either the unresolved label name or the resolved EXPRLABEL. Assigning through one
    /// property replaces whatever the other stored, and each getter returns null when the field
    /// holds the other kind or nothing.
    /// </summary>
    private object labelObject;
    
    internal string LabelName
    {
        get { return labelObject as string; }
        set { labelObject = value; }
    }

    internal EXPRLABEL LabelExpr
    {
        get { return labelObject as EXPRLABEL; }
        set { labelObject = value; }
    }

    internal SCOPESYM    CurrentScopeSym;  // For finally-setting for leave changes.
    internal SCOPESYM    TargetScopeSym;
    internal EXPRGOTO    PreviousExpr;
};

//---------------------------------------------------------------------------------------
// EXPRGOTOIF
//---------------------------------------------------------------------------------------

internal class EXPRGOTOIF : EXPRGOTO
{
    internal EXPR ConditionExpr;
    /// <summary>
    /// Asks ConditionExpr, given HasSense, whether its result is known to make the jump happen.
    /// ConditionExpr must be set before this or FNeverJumps is called.
    /// </summary>
    internal bool AlwaysJumps()
    {
        return ConditionExpr.IsTrueResult(this.HasSense);
    }
    /// <summary>
    /// Mirror of AlwaysJumps: true when ConditionExpr, given HasSense, reports a result that is
    /// known to stop the jump.
    /// </summary>
    internal bool FNeverJumps()
    {
        return ConditionExpr.IsFalseResult(this.HasSense);
    }
    internal bool        HasSense;
};

//---------------------------------------------------------------------------------------
// EXPRFUNCPTR
//---------------------------------------------------------------------------------------

internal class EXPRFUNCPTR : EXPR
{
    internal MethWithInst MethWithInst = new MethWithInst();
    internal EXPR ObjectExpr;
};

//---------------------------------------------------------------------------------------
// EXPRSWITCH
//---------------------------------------------------------------------------------------

internal class EXPRSWITCH : EXPRSTMT
{
    internal EXPR       ArgumentExpr;
    internal int        LabelCount;
    internal EXPRSWITCHLABEL    BodiesExpr;
    internal EXPRLABEL    BreakLabelExpr;
    internal EXPRLABEL    NullLabelExpr;
    internal List<EXPRSWITCHLABEL> LabelArray = new List<EXPRSWITCHLABEL>();
    internal System.Reflection.FieldInfo    HashTableInfo;    // FieldInfo for the hashtable in this switch.
};

//---------------------------------------------------------------------------------------
// EXPRHANDLER
//---------------------------------------------------------------------------------------

internal class EXPRHANDLER : EXPRSTMT
{
    internal EXPRBLOCK HandlerBlock;
    internal LOCVARSYM    ParameterSym;
};

//---------------------------------------------------------------------------------------
// EXPRTRY
//---------------------------------------------------------------------------------------

internal class EXPRTRY : EXPRSTMT
{
    internal EXPRBLOCK     TryBlockExpr;
    internal EXPRSTMT      HandlersExpr;

    /// <summary>
    /// True only when this try carries EXPRFLAG.LITERALCONST and the end of HandlersExpr cannot be
    /// reached. The &amp;&amp; short-circuits, so HandlersExpr is read, and must be non-null, only
    /// when that flag is set.
    /// </summary>
    internal bool IsFinallyBlocked() 
    {
        return (this.Flags & EXPRFLAG.LITERALCONST) != 0 && !HandlersExpr.ReachableEnd();
    }
};

//---------------------------------------------------------------------------------------
// EXPRSWITCHLABEL
//---------------------------------------------------------------------------------------

internal class EXPRSWITCHLABEL : EXPRLABEL
{
    internal EXPR     KeyExpr;    // The case 1: label or "default"
    internal EXPRSTMT        StatementsExpr; // All the statements under this case, (before any break)
    internal bool        FallThroughProcessed;

    /// <summary>
    /// Extends the EXPRLABEL copy with the case key, the statements and the fall-through flag.
    /// KeyExpr and StatementsExpr are copied as references, so both labels then point at the same
    /// subtrees.
    /// </summary>
    internal override void Set(EXPR src)
    {
        base.Set(src);

        EXPRSWITCHLABEL d = src as EXPRSWITCHLABEL;

        if (d != null)
        {
            KeyExpr = d.KeyExpr;
            StatementsExpr = d.StatementsExpr;
            FallThroughProcessed = d.FallThroughProcessed;
        }
    }
};

//--------------------------------------------------------------------------------------
//
//      EXPRMULTIGET: Postop on an object Left
//
//---------------------------------------------------------------------------------------

internal class EXPRMULTIGET : EXPR
{
    internal EXPRMULTI MultiExpr;
};
        
//---------------------------------------------------------------------------------------
//
//      EXPRMULTI, for assg ops.  
//
//---------------------------------------------------------------------------------------

internal class EXPRMULTI : EXPR
{
    internal EXPR  LeftExpr;
    internal EXPR  OperandExpr;
    internal MultiOpInfo MultiOpInfo;
};

//---------------------------------------------------------------------------------------
//
//      EXPRSTTMP - Store object expr in temp slot
//
//---------------------------------------------------------------------------------------

internal class EXPRSTTMP : EXPR
{
    internal EXPR SourceExpr;
    /// <summary>
    /// EXPRLDTMP and EXPRFREETMP reach this slot through their TmpExpr, so a store, its loads and
    /// its free all refer to one slot.
    /// </summary>
    internal LOCSLOTINFO LocSlotInfo;
};
        
//---------------------------------------------------------------------------------------
//
//      EXPRLDTMP - Load object expr from temp slot
//
//---------------------------------------------------------------------------------------

internal class EXPRLDTMP : EXPR
{
    /// <summary>
    /// Refers to the store node rather than to a slot, so the load uses whatever LocSlotInfo that
    /// EXPRSTTMP holds.
    /// </summary>
    internal EXPRSTTMP TmpExpr;
};
    
//---------------------------------------------------------------------------------------
//
//      EXPRFREETMP -- Frees a temp slot.
//
//---------------------------------------------------------------------------------------


internal class EXPRFREETMP : EXPR
{
    /// <summary>
    /// Names the temp to free by its EXPRSTTMP, tying the free to the store that filled the slot.
    /// </summary>
    internal EXPRSTTMP TmpExpr;
};
        
//---------------------------------------------------------------------------------------
//
//      EXPRWRAP - Wraps and arbitrary expression in a EXPRSTTEMP & 
//      EXPRFREETMP expr. Used for: string.Concat, hoisting common 
//      indices of [,] ElemRef exprs, and the like.  There are three kinds
//      of expr wraps: DEFINE, STORE/LOAD, and PERSIST 
//
//---------------------------------------------------------------------------------------
        
internal class EXPRWRAP : EXPR
{
    internal EXPR Expr;
    /// <summary>
    /// The wrap holds its slot directly, not through an EXPRSTTMP as the separate temp nodes above
    /// do.
    /// </summary>
    internal LOCSLOTINFO LocSlotInfo;
    internal bool DoNotFree;
    internal bool NeedEmptySlot;
    internal bool IsPinned;
    internal TEMP_KIND TempKind;
    internal SCOPESYM ContainingScopeSym;
};

//---------------------------------------------------------------------------------------
//
//      EXPRCONCAT - Concat exprs... ++
//
//---------------------------------------------------------------------------------------

internal class EXPRCONCAT : EXPR
{
    internal EXPR List;
    internal EXPR ListLast;
    internal int     Count;


    /// <summary>
    /// List, ListLast and Count are reset together, leaving an empty list with a zero count, so
    /// none of the three is left pointing at operands from before.
    /// </summary>
    internal void ClearList()
    {
        List = null;
        ListLast = null;
        Count = 0;
    }
};

//---------------------------------------------------------------------------------------
// EXPRARRINIT
//---------------------------------------------------------------------------------------

internal class EXPRARRINIT : EXPR
{
    internal EXPR ArgumentsExpr;
    internal List<int> DimSizes = new List<int>();    // List of dim sizes for each initializer.
};

//---------------------------------------------------------------------------------------
// EXPRNOOP
//---------------------------------------------------------------------------------------

internal class EXPRNOOP : EXPRSTMT
{
};

//---------------------------------------------------------------------------------------
// EXPRDEBUGNOOP
//---------------------------------------------------------------------------------------

internal class EXPRDEBUGNOOP : EXPRSTMT
{
};

//-----------------------------------------------------------------------------
// EXPRANONMETH
//-----------------------------------------------------------------------------

internal class EXPRANONMETH : EXPR
{
    internal AnonMethInfo AnonymousMethodInfo;
    /// <summary>
    /// False while AnonymousMethodInfo is still null, so reading it before the info is attached
    /// does not throw.
    /// </summary>
    internal bool Compiled
    {
        get { return AnonymousMethodInfo != null && AnonymousMethodInfo.Compiled; }
    }
};
//-----------------------------------------------------------------------------
// EXPRLAMBDAEXPR
//-----------------------------------------------------------------------------

internal class EXPRLAMBDAEXPR : EXPRANONMETH
{
    internal List<LOCVARSYM> ParameterList;
    internal bool ParameterTypesAreImplicit;
};

//---------------------------------------------------------------------------------------
// EXPRSYSTEMTYPE - holds a System.Type for EXPRMEMGROUP
//---------------------------------------------------------------------------------------
internal class EXPRSYSTEMTYPE : EXPR
{
    internal Type Type;
};
//---------------------------------------------------------------------------------------
// EXPRFIELDINFO - holds a metadata FieldInfo for EXPRMEMGROUP
//---------------------------------------------------------------------------------------
internal class EXPRFIELDINFO : EXPR
{
    internal System.Reflection.FieldInfo FieldInfo;
};
//---------------------------------------------------------------------------------------
// EXPRMETHODINFO
//---------------------------------------------------------------------------------------
internal class EXPRMETHODINFO : EXPR
{
    internal System.Reflection.MethodInfo MethodInfo;
};

//---------------------------------------------------------------------------------------
// EXPRDELIM
//---------------------------------------------------------------------------------------
internal class EXPRDELIM : EXPRSTMT
{
    internal DELIMKIND    DelimKind;
    /// <summary>
    /// Every delimiter node starts with its own empty BitSet.
    /// </summary>
    internal BitSet BitSet = new BitSet();
};

//---------------------------------------------------------------------------------------
// EXPRERROR for indication of error expressions 
// ---------------------------------------------------------------------------------------
internal class EXPRERROR : EXPR
{
    internal string ErrorString;
};
}
