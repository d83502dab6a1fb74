using System.Linq;

namespace Elcs
{
    // Partial methods: the declaration with a body merges into the first one (its node and decl moved there); one
    // never implemented stays for lookups but is not emitted, and FUNCBREC drops the calls to it.
    internal partial class CLSDREC
    {
        const NODEFLAGS NOTPARTIAL = ACCESSMODS | VIRTUALMODS | NODEFLAGS.MOD_NEW | NODEFLAGS.MOD_EXTERN;

        NODEFLAGS PartialMods(NODEFLAGS f, BASENODE errNode)
        {
            if ((f & NODEFLAGS.MOD_PARTIAL) == 0 || (f & NOTPARTIAL) == 0) return f;
            compiler.Error(errNode, CSCERRID.ERR_PartialMethodInvalidModifier);
            return f & ~NOTPARTIAL;
        }

        // True if meth is merged into (or clashes with) an earlier declaration, and dropped.
        bool DefinePartial(METHSYM meth, METHODBASENODE node, AGGSYM agg, AGGDECLSYM decl, BASENODE errNode)
        {
            bool body = meth.IsPartialImpl = node.BodyNode != null;
            meth.IsPartialDef = !body;
            if ((decl.ParseTreeNode.Flags & NODEFLAGS.MOD_PARTIAL) == 0) compiler.Error(errNode, CSCERRID.ERR_PartialMethodOnlyInPartialClass);
            if (meth.ReturnTypeSym != SymMgr.GetVoid()) compiler.Error(errNode, CSCERRID.ERR_PartialMethodMustReturnVoid);
            if (meth.ParameterTypes.List.Any(t => (t as PARAMMODSYM)?.IsOut == true)) compiler.Error(errNode, CSCERRID.ERR_PartialMethodCannotHaveOutParameters);
            METHSYM o = Members(agg).OfType<METHSYM>().FirstOrDefault(m => m != meth && m.Name == meth.Name && (m.IsPartialDef || m.IsPartialImpl) && SameSignature(meth, m, agg.GetThisType()));
            if (o == null) return false;
            ErrArg a = new ErrArg(o);
            if (body ? o.IsPartialImpl : o.IsPartialDef) compiler.Error(errNode, body ? CSCERRID.ERR_PartialMethodOnlyOneActual : CSCERRID.ERR_PartialMethodOnlyOneLatent, a);
            if (o.IsStatic != meth.IsStatic) compiler.Error(errNode, CSCERRID.ERR_PartialMethodStaticDifference, a);
            if (o.IsUnsafe != meth.IsUnsafe) compiler.Error(errNode, CSCERRID.ERR_PartialMethodUnsafeDifference, a);
            if (body) { o.ParseTreeNode = node; o.ContainingAggDeclSym = decl; }
            o.IsPartialDef = o.IsPartialImpl = true;
            Unlink(agg, meth);
            meth.ParentSym = null;
            return true;
        }

        void EndPartials(AGGSYM agg)
        {
            foreach (METHSYM m in Members(agg).OfType<METHSYM>())
                if (!m.IsPartialDef && m.IsPartialImpl) compiler.Error(ErrNode(m), CSCERRID.ERR_PartialMethodMustHaveLatent, new ErrArg(m));
                else if (!m.IsPartialImpl && m.IsPartialDef) Unlink(agg, m);
        }

        static void Unlink(AGGSYM agg, SYM sym)
        {
            var rest = SymIterator<SYM>.Children<SYM>(agg).Where(s => s != sym).ToList();
            agg.ClearChildList();
            rest.ForEach(agg.AddToChildList);
        }
    }
}
