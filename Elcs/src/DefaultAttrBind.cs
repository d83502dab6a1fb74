using System;
using System.Reflection.Emit;
using System.Security;
using System.Security.Permissions;

namespace Elcs
{
    /// <summary>
    /// Binds the attributes on a symbol in two passes. The early pass handles only Obsolete, Conditional and
    /// CLSCompliant. The late pass binds everything and emits the results to Reflection.Emit
    /// builders.
    /// </summary>
    internal class DefaultAttrBind : AttrBind
    {
        //////////////////////////////////////////////////////////////////////////////////

        public static void CompileEarly(COMPILER compiler, SYM sym)
        {
            BASENODE attributesNode = null;
            // An aggregate is processed through its own symbol, so a null attributes node does not
            // end the call here. Any other symbol with no attribute list has nothing to bind.
            if (!sym.IsAGGSYM)
            {
                attributesNode = sym.GetAttributesNode();
                if (attributesNode == null)
                {
                    return;
                }
            }

            DefaultAttrBind compileEarlyAttrBind = new DefaultAttrBind(compiler, sym, true);
            if (sym.IsAGGSYM)
            {
                compileEarlyAttrBind.ProcessAll(sym as AGGSYM, null);
            }
            else
            {
                compileEarlyAttrBind.ProcessAll(attributesNode, null);
            }
        }

        //////////////////////////////////////////////////////////////////////////////////

        internal static void CompileAndEmit(COMPILER compiler, SYM sym)
        {
            // Unlike CompileEarly, aggregates take no special path here. A symbol with no
            // attributes node returns before anything is compiled.
            BASENODE attributesNode = sym.GetAttributesNode();
            if (attributesNode == null)
            {
                return;
            }

            // The attributes are first bound in the context of the containing declaration. The
            // full DefaultAttrBind pass then processes the same node.
            UnknownAttrBind.Compile(compiler, sym.ContainingDeclaration(), attributesNode);

            DefaultAttrBind attrBind = new DefaultAttrBind(compiler, sym, false);
            attrBind.ProcessAll(attributesNode, null);
        }

        // The attributes of a parameter, or (target ReturnValue) of the return value of meth, on its ParameterBuilder.
        internal static void CompileParam(COMPILER compiler, METHSYM meth, PARAMINFO param, BASENODE attributes, AttributeTargets target)
        {
            DefaultAttrBind attrBind = new DefaultAttrBind(compiler, meth, false) { param = param, meth = meth, onlyTargeted = param.ParameterNode == null };
            attrBind.Init(target, attrBind.contextSym);
            attrBind.ProcessAll(attributes, null);
        }

        PARAMINFO param;
        METHSYM meth;

        //////////////////////////////////////////////////////////////////////////////////

        protected DefaultAttrBind(COMPILER compiler, SYM sym, bool early) : base(compiler, early)
        {
            Init(sym);
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Is this an attribute that we want to bind right now? If during the early
        // pass, we only bind certain ones that can affect symbol table construction.
        // For the second pass, we bind all of them.

        protected override bool BindAttr(ATTRNODE attr)
        {
            if (isEarly)
            {
                // The early pass skips every attribute except these three. They can change
                // symbol-table construction, so they must be known before the later pass.
                if (!(predefinedAttribute == PREDEFATTR.OBSOLETE || predefinedAttribute == PREDEFATTR.CLSCOMPLIANT || predefinedAttribute == PREDEFATTR.CONDITIONAL || attributeTypeSym.IsPredefType(PREDEFTYPE.INDEXERNAME)))
                    return false;
            }

            return base.BindAttr(attr);
        }

        //////////////////////////////////////////////////////////////////////////////////

        internal override void EmitCustomAttribute(CustomAttributeBuilder caBuilder)
        {
            // Events and parameters set the attribute here; other symbols through the base.
            if (param != null)
                (param.ParameterBuilder ?? (param.ParameterBuilder = meth.MethodBuilder.DefineParameter(0, 0, null))).SetCustomAttribute(caBuilder);
            else if (sym is EVENTSYM)
            {
                EventBuilder evbBuilder = (sym as EVENTSYM).EventBuilder;
                if (caBuilder != null && evbBuilder != null)
                {
                    // Reflection.Emit can reject an attribute on an event builder. That failure is
                    // swallowed, so the event is emitted without that attribute and no error is
                    // raised here.
                    try
                    {
                        evbBuilder.SetCustomAttribute(caBuilder);
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            else
            {
                base.EmitCustomAttribute(caBuilder);
            }
        }
    }
}
