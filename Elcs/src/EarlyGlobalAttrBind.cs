/*
 * Binds assembly- and module-level attributes in the early pass. Compile walks the chain of
 * GLOBALATTRSYM lists with one binder, re-initializing it for each list and flagging any list that
 * raised errors. BindAttr lets CLSCompliant, DefaultCharSet, CompilationRelaxations,
 * RuntimeCompatibility and friend-assembly attributes through to VerifyAndEmitPredef, which
 * records their effect on the compiler or the output file. Hash algorithm, culture, delay-sign,
 * key-file, key-name and version attributes are instead read in BindAttr and pushed into the
 * compiler's CAssemblyInitialAttributes, and BindAttr always reports them as not bound.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Configuration.Assemblies;


namespace Elcs
{
    internal class EarlyGlobalAttrBind : AttrBind
    {
        //////////////////////////////////////////////////////////////////////////////////

        public static void Compile(COMPILER compiler, GLOBALATTRSYM globalAttributes)
        {
            // A null chain means there are no global attribute lists to bind.
            if (globalAttributes == null)
            {
                // This assembly has no global attribute.
                return;
            }

            EarlyGlobalAttrBind compileGlobalAttrBind = new EarlyGlobalAttrBind(compiler, globalAttributes);
            while (true)
            {
                // Errors are counted around each list. A list that added any error gets
                // HadAttributeError and is then skipped by any pass that checks the flag, as both
                // this loop and GlobalAttrBind.Compile do.
                int before = compiler.ErrorCount();
                if (!globalAttributes.HadAttributeError)
                {
                    compileGlobalAttrBind.ProcessAll(globalAttributes.ParseTreeNode, null);
                }
                if (before != compiler.ErrorCount())
                {
                    globalAttributes.HadAttributeError = true;
                }

                globalAttributes = globalAttributes.NextAttributeSym;
                if (globalAttributes == null)
                {
                    // Nothing more to bind.
                    break;
                }

                // The same binder is reused; Init points it at the next list before ProcessAll
                // runs again.
                compileGlobalAttrBind.Init(globalAttributes);
            }
        }

        //////////////////////////////////////////////////////////////////////////////////

        protected EarlyGlobalAttrBind(
        COMPILER compiler,
        GLOBALATTRSYM globalAttributes)
            : base(compiler, true)
        {
            Init(globalAttributes);
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Is this an attribute that we want to bind right now? During the early
        // pass, we only bind certain ones that can affect symbol table construction.

        protected override bool BindAttr(ATTRNODE attr)
        {
            // These five are bound in full through the base and reach VerifyAndEmitPredef below.
            if (predefinedAttribute == PREDEFATTR.CLSCOMPLIANT ||
                predefinedAttribute == PREDEFATTR.DEFAULTCHARSET ||
                predefinedAttribute == PREDEFATTR.COMPILATIONRELAXATIONS ||
                predefinedAttribute == PREDEFATTR.RUNTIMECOMPATIBILITY ||
                predefinedAttribute == PREDEFATTR.FRIENDASSEMBLY)
            {
                // These need early evaluation.
                return base.BindAttr(attr);
            }
            // We will evaluate these attributes during early phase using Reflection-Emit.

            CAssemblyInitialAttributes attrInfo = compiler.AssemblyInitialAttributes;
            // Without an initial-attributes object there is nowhere to store the values, so every
            // other attribute is skipped.
            if (attrInfo == null)
            {
                return false;
            }

            CAssemblyInitialAttributes.Kind kind =
                CAssemblyInitialAttributes.NeedToInit(attributeTypeSym.GetAggregate().Type);
            // NeedToInit maps the attribute's runtime type to a setting kind; attributes of no
            // kind are skipped in this pass.
            if (kind == CAssemblyInitialAttributes.Kind.None)
            {
                return false;
            }

            // The attribute is bound through the base so that its constructor call and constant
            // arguments exist, but from here on it is handled entirely in this method.
            if (!base.BindAttr(attr))
            {
                return false;
            }

            // Only the first constructor argument is examined, and only when it is a constant;
            // ArgumentsExpr is itself that constant when there is a single argument. Any other
            // shape leaves returnValue false, with no exception and no error node.
            EXPRCALL ctorCall = ctorExpr as EXPRCALL;
            EXPR arg1 = ctorCall != null ? ctorCall.ArgumentsExpr : null;
            EXPRCONSTANT exprConstant = arg1 as EXPRCONSTANT;
            bool returnValue = false;
            Exception exception = null;
            BASENODE errorNode = null;
            switch (kind)
            {
                case CAssemblyInitialAttributes.Kind.HashAlgorithm:
                    if (exprConstant != null && exprConstant.ConstVal != null)
                    {
                        Object value = exprConstant.ConstVal.GetObject();
                        // The constant must have exactly the AssemblyHashAlgorithm enum type; the
                        // setter's success marks the node as emitted.
                        if (value.GetType() == typeof(AssemblyHashAlgorithm))
                        {
                            returnValue = attrInfo.SetHashAlgorithm((AssemblyHashAlgorithm)value);
                            if (returnValue)
                            {
                                attr.Emitted = true;
                            }
                            else
                            {
                                errorNode = exprConstant.TreeNode;
                            }
                        }
                    }
                    break;
                case CAssemblyInitialAttributes.Kind.Culture:
                    if (exprConstant != null && exprConstant.ConstVal != null && exprConstant.ConstVal.IsString)
                    {
                        returnValue = attrInfo.SetCulture(exprConstant.ConstVal.GetString(), out exception);
                        if (returnValue)
                        {
                            attr.Emitted = true;
                        }
                        else
                        {
                            errorNode = exprConstant.TreeNode;
                        }
                    }
                    break;
                // Unlike hash algorithm, culture and version, a successful delay-sign, key-file or
                // key-name setting does not set Emitted on the node.
                case CAssemblyInitialAttributes.Kind.DelaySign:
                    if (exprConstant != null && exprConstant.ConstVal != null && exprConstant.ConstVal.IsBool)
                    {
                        returnValue = attrInfo.SetDelaySign(exprConstant.ConstVal.GetBool(), out exception);
                        if (!returnValue)
                        {
                            errorNode = exprConstant.TreeNode;
                        }
                    }
                    break;
                case CAssemblyInitialAttributes.Kind.KeyFile:
                    if (exprConstant != null && exprConstant.ConstVal != null && exprConstant.ConstVal.IsString)
                    {
                        returnValue = attrInfo.SetKeyFile(exprConstant.ConstVal.GetString(), out exception);
                        if (!returnValue)
                        {
                            errorNode = exprConstant.TreeNode;
                        }
                    }
                    break;
                case CAssemblyInitialAttributes.Kind.KeyName:
                    if (exprConstant != null && exprConstant.ConstVal != null && exprConstant.ConstVal.IsString)
                    {
                        returnValue = attrInfo.SetKeyName(exprConstant.ConstVal.GetString(), out exception);
                        if (!returnValue)
                        {
                            errorNode = exprConstant.TreeNode;
                        }
                    }
                    break;
                case CAssemblyInitialAttributes.Kind.Version:
                    if (exprConstant != null && exprConstant.ConstVal != null && exprConstant.ConstVal.IsString)
                    {
                        returnValue = attrInfo.SetVersion(exprConstant.ConstVal.GetString(), out exception);
                        if (returnValue)
                        {
                            attr.Emitted = true;
                        }
                        else
                        {
                            errorNode = exprConstant.TreeNode;
                        }
                    }
                    break;
            }

            // Each failed case is reported as an error: with the setter's exception when it gave
            // one, otherwise with a generic message. For example, a Culture argument that is not a
            // constant string arrives here with both exception and errorNode null.
            if (!returnValue)
            {
                // First try the exception thrown by Reflection-Emit, else use some generic error message.
                if (exception != null)
                {
                    compiler.Error(errorNode, ERRORKIND.ERROR, exception);
                }
                else
                {
                    compiler.Error(errorNode, ERRORKIND.ERROR, "internal compiler error");
                }
            }
            // Every path past the early list returns false, whether or not the value was stored.
            return false;
        }

        protected override void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            switch (predefinedAttribute)
            {
                case PREDEFATTR.DEFAULTCHARSET:
                    {
                        // The default character set is stored on the output file of the input file
                        // that declared the attribute.
                        OUTFILESYM outFile = sym.GetInputFile().GetOutFileSym();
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
                            int charSet;
                            // Only the first positional argument is read; the break below ends the
                            // loop after it.
                            this.GetValue(oneExpr, out charSet);

                            // The valid range is 0 to (int)CharSet.Auto; an out-of-range value is reported and stored as 0.
                            if (charSet < 0 || charSet > (int)CharSet.Auto)
                            {
                                // For example, 5 is reported and stored as 0, while CharSet.Auto
                                // is stored as is.
                                compiler.Error(oneExpr.TreeNode, CSCERRID.ERR_InvalidDefaultCharSetValue);
                                outFile.DefaultCharSet = (CharSet)0;
                            }
                            else
                                outFile.DefaultCharSet = (CharSet)charSet;
                            break;
                        }
                    }
                    break;
                case PREDEFATTR.COMPILATIONRELAXATIONS:
                    // Only an assembly-targeted CompilationRelaxations calls SuppressRelaxations;
                    // a module-targeted one has no effect here.
                    if (attrTarget == ATTRTARGET.ASSEMBLY)
                    {
                        compiler.SuppressRelaxations();
                    }
                    break;
                case PREDEFATTR.RUNTIMECOMPATIBILITY:
                    if (attrTarget == ATTRTARGET.ASSEMBLY)
                    {
                        // An assembly-targeted RuntimeCompatibility calls
                        // SuppressRuntimeCompatibility, and its named arguments are then
                        // inspected.
                        compiler.SuppressRuntimeCompatibility();

                        EXPR listExprs = namedArgumentsExpr;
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

                            // boolVal starts true, so an unreadable value does not count as false.
                            // Only an explicit WrapNonExceptionThrows = false calls
                            // SuppressWrapNonExceptionThrows; other named arguments are ignored.
                            bool boolVal = true;
                            if (argName == GetPredefName(PREDEFNAME.WRAPNONEXCEPTIONTHROWS) &&
                                this.GetValue(value, out boolVal) && boolVal == false)
                            {
                                compiler.SuppressWrapNonExceptionThrows();
                            }
                        }
                    }
                    break;
                case PREDEFATTR.FRIENDASSEMBLY:
                    // Records only that a friend-assembly attribute exists; its name is checked in
                    // GlobalAttrBind.
                    compiler.IsFriendDeclared = true;
                    break;
                case PREDEFATTR.KEYFILE:
                case PREDEFATTR.KEYNAME:
                case PREDEFATTR.DELAYSIGN:
                    // The signing flag goes on the manifest output file when there is one, else on
                    // the output file of the declaring input file.
                    if (compiler.GetManifestOutFile() != null)
                    {
                        compiler.GetManifestOutFile().HasSigningAttribute = true;
                    }
                    else
                    {
                        sym.GetInputFile().GetOutFileSym().HasSigningAttribute = true;
                    }
                    break;
            }
            // Every case, including the ones handled above, continues to the base handling.
            base.VerifyAndEmitPredef(attrNode);
        }
    }
}
