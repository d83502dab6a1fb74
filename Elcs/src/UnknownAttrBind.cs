/*
 * Binds attribute lists whose target is not known, allowing all attribute targets, against a given
 * parent symbol.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal class UnknownAttrBind : AttrBind
    {
        internal static void Compile(COMPILER compiler, PARENTSYM context, BASENODE attributes)
        {
            // A null list returns before any binder is created.
            if (attributes == null)
            {
                return;
            }
            UnknownAttrBind unknownAttrBind = new UnknownAttrBind(compiler, context);
            unknownAttrBind.ProcessAll(attributes, null);
        }

        /// <summary>
        /// Walks the linked chain of global attribute symbols and binds each one's parse tree in
        /// its parent's context.
        /// </summary>
        internal static void Compile(COMPILER compiler, GLOBALATTRSYM sym)
        {
            while (sym != null)
            {
                UnknownAttrBind.Compile(compiler, sym.ParentSym, sym.ParseTreeNode);
                sym = sym.NextAttributeSym;
            }
        }

        protected UnknownAttrBind(COMPILER compiler, PARENTSYM context)
            : base(compiler, false)
        {
            attributeTargets = System.AttributeTargets.All;
            contextSym = context;
            attrTarget = ATTRTARGET.UNKNOWN;
        }

        protected void VerifyAndEmitPredef(ATTRNODE attr)
        {
        }

        protected void VerifyAndEmitCore(ATTRNODE attr)
        {
        }

    }
}
