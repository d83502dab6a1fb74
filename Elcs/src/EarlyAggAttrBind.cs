/*
 * Runs the early attribute pass over one aggregate type. It binds only the attributes that shape
 * the symbol: AttributeUsage, Obsolete, CLSCompliant, Conditional, ComImport, CoClass and
 * user-defined security attributes. Compile builds one binder for the aggregate and hands it to
 * the inherited ProcessAll, which calls back into BindAttr to filter each attribute and into
 * VerifyAndEmitPredef to record its effect on the AGGSYM. AttributeUsage fills AttributeClass and
 * IsMultipleAttribute, while ComImport and CoClass fill the COM fields. ValidateAttrs then checks
 * those fields against each other and copies the link-demand flag.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Elcs
{
    internal class EarlyAggAttrBind : AttrBind
    {
        /// <summary>
        /// The aggregate that every recorded attribute effect is written to; it is set once in the
        /// constructor.
        /// </summary>
        protected AGGSYM AggSym;
        /// <summary>
        /// Receives the symbol names from Conditional attributes through AddConditionalName; it is
        /// taken from the aggregate's ConditionalSymbolNameList at construction.
        /// </summary>
        protected List<string> ConditionList;

        //////////////////////////////////////////////////////////////////////////////////

        public static void Compile(COMPILER compiler, AGGSYM cls)
        {
            EarlyAggAttrBind compileAttrBind = new EarlyAggAttrBind(compiler, cls);
            compileAttrBind.ProcessAll(cls, null);
        }

        //////////////////////////////////////////////////////////////////////////////////

        protected EarlyAggAttrBind(COMPILER compiler, AGGSYM agg) : base(compiler, true)
        {
            AggSym = agg;
            // The list is read before Init so that AddConditionalName has a target for any
            // Conditional attribute the pass binds.
            ConditionList = AggSym.ConditionalSymbolNameList;
            Init(agg);
        }

        //////////////////////////////////////////////////////////////////////////////////

        protected override bool BindAttr(ATTRNODE attr)
        {
            // Returning false drops the attribute from this pass; only the six listed predefined
            // attributes and security attributes reach the base binder.
            switch (predefinedAttribute)
            {
                case PREDEFATTR.ATTRIBUTEUSAGE:
                case PREDEFATTR.OBSOLETE:
                case PREDEFATTR.CLSCOMPLIANT:
                case PREDEFATTR.CONDITIONAL:
                case PREDEFATTR.COMIMPORT:
                case PREDEFATTR.COCLASS:
                    {
                        break;
                    }
                // Any other attribute is bound now only if its type resolved and is a security
                // attribute; an unresolved type (null) is skipped.
                default:
                    {
                        // Check if this is a user-defined security attribute.
                        if (attributeTypeSym == null || !attributeTypeSym.IsSecurityAttribute())
                        {
                            return false;
                        }
                        break;
                    }
            }

            return base.BindAttr(attr);
        }

        protected override void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            // CoClass and ComImport are fully handled here and return without reaching the base;
            // AttributeUsage also always returns from its case.
            switch (predefinedAttribute)
            {
                case PREDEFATTR.COCLASS:
                    {
                        ProcessCoClass(attrNode);
                        return; // Done processing
                    }
                case PREDEFATTR.COMIMPORT:
                    {
                        AggSym.IsComImport = true;
                        return; // Done processing
                    }
                case PREDEFATTR.CONDITIONAL:
                    {
                        // Conditional is allowed only on attribute classes; the error is reported,
                        // but the base handling still runs after the break.
                        if (!AggSym.IsAttribute)
                        {
                            compiler.Error(attrNode.NameNode, CSCERRID.ERR_ConditionalOnNonAttributeClass,
                                new ErrArg(attributeTypeSym));
                        }
                        break;
                    }
                case PREDEFATTR.ATTRIBUTEUSAGE:
                    {
                        BASENODE nameNode = attrNode.NameNode;

                        // If one exists, give an error and quit.
                        if (AggSym.AttributeClass != 0)
                        {
                            // If we've already seen one, give an error and take the first.
                            if (AggSym.PredefinedTypeID != PREDEFTYPE.ATTRIBUTEUSAGE &&
                                AggSym.PredefinedTypeID != PREDEFTYPE.CONDITIONAL &&
                                AggSym.PredefinedTypeID != PREDEFTYPE.OBSOLETE &&
                                AggSym.PredefinedTypeID != PREDEFTYPE.CLSCOMPLIANT)
                            {
                                // A second AttributeUsage on an ordinary class keeps the first
                                // target set and stops here. For the four predefined attribute
                                // types, a value already present is cleared instead and the
                                // arguments are bound again.
                                compiler.Error(nameNode, CSCERRID.ERR_DuplicateAttribute, new ErrArgNameNode(nameNode));
                                return;
                            }
                            AggSym.AttributeClass = 0;
                        }

                        // Set once an AllowMultiple named argument has been read, so that a second
                        // one is reported as a duplicate.
                        bool duplicateMultiple = false;
                        // Positional arguments come as a right-nested LIST chain: each LIST node
                        // holds one argument in Operand1 and the rest in Operand2, and the last
                        // argument is a bare expression.
                        EXPR listExprs = (ctorExpr as EXPRCALL).ArgumentsExpr;
                        while (listExprs != null)
                        {
                            EXPR oneExpr;
                            if (listExprs.Kind == EXPRKIND.LIST)
                            {
                                oneExpr = listExprs.AsBIN.Operand1;
                                listExprs = listExprs.AsBIN.Operand2;
                            }
                            else
                            {
                                oneExpr = listExprs;
                                listExprs = null;
                            }

                            // Only one positional argument is accepted. Once the first has set
                            // AttributeClass, a further one reports the constructor as deprecated
                            // and ends processing, skipping the named arguments and the default
                            // below. If the first could not be read, AttributeClass is still 0 and
                            // the next one is not rejected.
                            if (AggSym.AttributeClass != 0)
                            {
                                compiler.Error(attrNode, CSCERRID.ERR_DeprecatedSymbolStr,
                                    new ErrArg((ctorExpr as EXPRCALL).MethodWithInst),
                                    new ErrArg("Use single argument contsructor instead"));
                                return;
                            }

                            int result;
                            if (GetValue(oneExpr, out result))
                            {
                                // A valid target set is nonzero with no bits outside
                                // AttributeTargets.All. For example, AttributeTargets.Class |
                                // AttributeTargets.Method (4 | 64 = 68) is stored as is, while 0
                                // is reported and replaced with All.
                                if (result == 0 || (result & ~((int)System.AttributeTargets.All)) != 0)
                                {
                                    compiler.Error(oneExpr.TreeNode, CSCERRID.ERR_InvalidAttributeArgument, new ErrArgNameNode(attrNode.NameNode));
                                    // set to All to suppress further errors.
                                    AggSym.AttributeClass = System.AttributeTargets.All;
                                }
                                else
                                {
                                    AggSym.AttributeClass = (System.AttributeTargets)result;
                                }
                            }
                        }

                        // Named arguments use the same LIST chain; only ValidOn and AllowMultiple
                        // are interpreted, and any other name is ignored here.
                        listExprs = namedArgumentsExpr;
                        while (listExprs != null)
                        {
                            EXPR oneExpr;
                            if (listExprs.Kind == EXPRKIND.LIST)
                            {
                                oneExpr = listExprs.AsBIN.Operand1;
                                listExprs = listExprs.AsBIN.Operand2;
                            }
                            else
                            {
                                oneExpr = listExprs;
                                listExprs = null;
                            }
                            String argName = GetNamedArgumentName(oneExpr);

                            EXPR value = GetNamedArgumentValue(oneExpr);

                            if (argName == GetPredefName(PREDEFNAME.VALIDON))
                            {
                                // ValidOn counts as a duplicate whenever the target set is already
                                // known, including one set by the positional argument. So a
                                // positional Class followed by ValidOn reports the named argument
                                // and keeps Class.
                                if (AggSym.AttributeClass != 0)
                                {
                                    compiler.Error(
                                        oneExpr.TreeNode,
                                        CSCERRID.ERR_DuplicateNamedAttributeArgument, new ErrArg(argName)
                                        );
                                    continue;
                                }

                                int result;
                                if (GetValue(value, out result))
                                {
                                    // Same range rule as the positional argument: zero, or bits
                                    // outside All, are reported and All is stored.
                                    if (result == 0 || (result & ~((int)System.AttributeTargets.All)) != 0)
                                    {
                                        compiler.Error(
                                            oneExpr.TreeNode,
                                            CSCERRID.ERR_InvalidNamedArgument, new ErrArg(argName)
                                            );
                                        // set to All to suppress further errors.
                                        AggSym.AttributeClass = System.AttributeTargets.All;
                                    }
                                    else
                                    {
                                        AggSym.AttributeClass = (System.AttributeTargets)result;
                                    }
                                }
                            }

                            else if (argName == GetPredefName(PREDEFNAME.ALLOWMULTIPLE))
                            {
                                // if it's specified twice, give an error
                                bool allow = false;
                                // duplicateMultiple only becomes true after a value was read, so
                                // an unreadable first AllowMultiple does not make a later one a
                                // duplicate.
                                if (duplicateMultiple)
                                {
                                    compiler.Error(
                                        oneExpr.TreeNode,
                                        CSCERRID.ERR_DuplicateNamedAttributeArgument, new ErrArg(argName)
                                        );
                                }
                                else if (GetValue(value, out allow))
                                {
                                    AggSym.IsMultipleAttribute = allow;
                                    duplicateMultiple = true;
                                }
                            }
                        }

                        // If no Targets, pick a default of AttributeTargets.All
                        if (AggSym.AttributeClass == 0)
                        {
                            // Reached when no target was given or none could be read, so this path
                            // never leaves AttributeClass at 0.
                            AggSym.AttributeClass = System.AttributeTargets.All;
                        }
                        return;
                    }
            }
            // Obsolete, CLSCompliant, Conditional and security attributes continue to the base
            // handling.
            base.VerifyAndEmitPredef(attrNode);
        }
        protected override void ValidateAttrs()
        {
            // Copies the link-demand flag gathered by the base binder onto the aggregate.
            AggSym.HasLinkDemand = hasLinkDemand;

            // A CoClass on an interface is kept only together with ComImport. Otherwise a warning
            // is reported and both fields set by ProcessCoClass are cleared, so the interface gets
            // no underlying class type.
            if (!AggSym.IsComImport && AggSym.IsInterface && AggSym.ComImportCoClass != null)
            {
                compiler.ErrorRef(null, CSCERRID.WRN_CoClassWithoutComImport, new ErrArgRef(AggSym));
                // don't set up this class's underlying type
                AggSym.UnderlyingTypeSym = null;
                AggSym.ComImportCoClass = null;
            }
        }
        protected override void AddConditionalName(string name)
        {
            // The name is added to ConditionList through the symbol manager's AddToGlobalNameList.
            compiler.MainSymbolManager.AddToGlobalNameList(name, ConditionList);
        }

        /// <summary>
        /// Records the coclass named by a typeof argument; attributes on non-interfaces are ignored
        /// without error. Each positional argument of type System.Type is read, and one whose type
        /// is a class with a resolvable full name sets UnderlyingTypeSym and ComImportCoClass, so
        /// with several such arguments the last one wins.
        /// </summary>
        protected void ProcessCoClass(ATTRNODE attr)
        {
            // this only applies to interfaces
            if (AggSym.IsInterface)
            {
                EXPR listExprs = (ctorExpr as EXPRCALL).ArgumentsExpr;
                while (listExprs != null)
                {
                    EXPR oneExpr;
                    if (listExprs.Kind == EXPRKIND.LIST)
                    {
                        oneExpr = listExprs.AsBIN.Operand1;
                        listExprs = listExprs.AsBIN.Operand2;
                    }
                    else
                    {
                        oneExpr = listExprs;
                        listExprs = null;
                    }

                    if (oneExpr.TypeSym.IsPredefType(PREDEFTYPE.TYPE))
                    {
                        TYPESYM type = null;
                        // If any Type argument cannot be read as a value, processing stops and
                        // earlier results stay as set.
                        if (!GetValue(oneExpr, out type))
                        {
                            return;
                        }
                        // A null type or a non-class type, such as an interface, is skipped
                        // without error.
                        if ((type != null) && type.IsClassType())
                        {
                            string fullName = null;
                            if (MetaDataHelper.GetFullName(type.GetAggregate(), out fullName))
                            {
                                AggSym.UnderlyingTypeSym = type as AGGTYPESYM;
                                AggSym.ComImportCoClass = fullName;
                            }
                        }
                    }
                }
            }
        }
    }
}
