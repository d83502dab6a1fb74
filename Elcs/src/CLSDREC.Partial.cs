/*
 * Checks partial method declarations and merges a matching definition and implementation into one
 * method symbol. DefinePartial runs once for each partial method as it is declared, and looks for
 * an earlier partial with the same name and signature. When it finds one, it joins the two
 * attribute lists, moves the body onto the surviving symbol and detaches the newer one.
 * EndPartials runs after all members are declared and reports any implementation left without a
 * definition.
 */
using System.Linq;

namespace Elcs
{
    // Partial methods merge into the first declaration; Members() leaves out the others and one never implemented.
    internal partial class CLSDREC
    {
        /// <summary>
        /// Returns false when no earlier match exists, so meth stays a member of its own; returns
        /// true when meth has been folded into the earlier symbol and must not be treated as a
        /// separate member.
        /// </summary>
        bool DefinePartial(METHSYM meth, METHODBASENODE node, AGGSYM agg, AGGDECLSYM decl, BASENODE errNode)
        {
            // A declaration with a body is the implementation; one without a body is the
            // definition.
            bool body = meth.IsPartialImpl = node.BodyNode != null;
            meth.IsPartialDef = !body;
            if ((node.Flags & (ACCESSMODS | VIRTUALMODS | NODEFLAGS.MOD_NEW | NODEFLAGS.MOD_EXTERN)) != 0) compiler.Error(errNode, CSCERRID.ERR_PartialMethodInvalidModifier);
            if ((decl.ParseTreeNode.Flags & NODEFLAGS.MOD_PARTIAL) == 0) compiler.Error(errNode, CSCERRID.ERR_PartialMethodOnlyInPartialClass);
            if (meth.ReturnTypeSym != SymMgr.GetVoid()) compiler.Error(errNode, CSCERRID.ERR_PartialMethodMustReturnVoid);
            if (meth.ParameterTypes.List.Any(t => (t as PARAMMODSYM)?.IsOut == true)) compiler.Error(errNode, CSCERRID.ERR_PartialMethodCannotHaveOutParameters);
            // Matches only symbols still attached to agg (ParentSym == agg), so a symbol detached
            // by an earlier merge is never matched again.
            METHSYM o = SymIterator<SYM>.Children<METHSYM>(agg).FirstOrDefault(m => m != meth && m.ParentSym == agg && m.Name == meth.Name && (m.IsPartialDef || m.IsPartialImpl) && SameSignature(meth, m, agg.GetThisType()));
            if (o == null) return false;
            ErrArg a = new ErrArg(o);
            // Two bodies, or two body-less declarations, with one signature are each an error; the
            // merge still goes ahead.
            if (body ? o.IsPartialImpl : o.IsPartialDef) compiler.Error(errNode, body ? CSCERRID.ERR_PartialMethodOnlyOneActual : CSCERRID.ERR_PartialMethodOnlyOneLatent, a);
            if (o.IsStatic != meth.IsStatic) compiler.Error(errNode, CSCERRID.ERR_PartialMethodStaticDifference, a);
            if (o.IsUnsafe != meth.IsUnsafe) compiler.Error(errNode, CSCERRID.ERR_PartialMethodUnsafeDifference, a);
            // Appends list y after the last node of list x and returns the head; if x is empty the
            // result is just y.
            BASENODE Join(BASENODE x, BASENODE y) { BASENODE l = Nodes(x).LastOrDefault(); if (l != null) l.NextNode = y; return x ?? y; }
            METHODBASENODE d = o.ParseTreeNode as METHODBASENODE;
            // Both declarations end up pointing at the same joined list, so attributes from either
            // side are seen whichever node is read.
            d.AttributesNode = node.AttributesNode = Join(d.AttributesNode, node.AttributesNode);
            // Zip pairs parameters by position and stops at the shorter list; the signatures
            // already matched, so the counts agree.
            foreach (var p in Nodes(d.ParametersNode).Zip(Nodes(node.ParametersNode), (x, y) => new[] { x as PARAMETERNODE, y as PARAMETERNODE }))
                p[0].AttributesNode = p[1].AttributesNode = Join(p[0].AttributesNode, p[1].AttributesNode);
            // When the newer declaration carries the body, the surviving symbol switches to its
            // node and declaration, so the body that gets compiled is the implementation's.
            if (body) { o.ParseTreeNode = node; o.ContainingAggDeclSym = decl; }
            // The survivor is now both definition and implementation. meth becomes a definition
            // only and loses its parent, which is the shape Members() leaves out.
            o.IsPartialDef = o.IsPartialImpl = meth.IsPartialDef = true;
            meth.IsPartialImpl = false;
            meth.ParentSym = null;
            return true;
        }

        void EndPartials(AGGSYM agg)
        {
            // Only an implementation that was never merged still has IsPartialImpl without
            // IsPartialDef, so only it is reported.
            foreach (METHSYM m in Members(agg).OfType<METHSYM>()) if (!m.IsPartialDef && m.IsPartialImpl) compiler.Error(ErrNode(m), CSCERRID.ERR_PartialMethodMustHaveLatent, new ErrArg(m));
        }
    }
}
