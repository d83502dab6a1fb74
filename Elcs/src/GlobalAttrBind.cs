/*
 * Binds and emits assembly- and module-level attributes in the late pass, and adds the attributes
 * the compiler synthesizes. Compile first walks the GLOBALATTRSYM chain with one binder, skipping
 * lists flagged with errors. It processes parsed lists through ProcessAll and name-only entries
 * through ProcessAssemblyAttribute, and records whether a Debuggable attribute was seen. A second
 * binder with no attribute list, targeted at the module or assembly, then emits synthesized
 * UnverifiableCode or SecurityPermission, Debuggable, CompilationRelaxations and
 * RuntimeCompatibility attributes as options and earlier results require. EmitCustomAttribute
 * routes each built attribute to the module builder or the assembly builder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Security.Permissions;


namespace Elcs
{
    internal class GlobalAttrBind : AttrBind
    {
        //////////////////////////////////////////////////////////////////////////////////
        // Compiles global attributes (attributes specified at the top of every file).

        protected GLOBALATTRSYM globalAttributeSym;
        /// <summary>
        /// Chooses the emit target: ModuleBuilder when true, the assembly builder otherwise.
        /// </summary>
        protected bool isModule;
        /// <summary>
        /// Set by VerifyAndEmitPredef when a DebuggableAttribute is processed; Compile reads it to
        /// decide whether to synthesize one.
        /// </summary>
        internal bool HadDebuggable;

        internal static void Compile(
        COMPILER compiler,
        PARENTSYM contextSym,
        GLOBALATTRSYM globalAttrSym,
        bool isModule, Dictionary<SecurityAction, PermissionSet> permissionSets
        )
        {
            GlobalAttrBind compileGlobalAttrBind = null;
            bool hadDebuggable = false;

            // A null chain skips straight to the synthesized attributes.
            if (globalAttrSym != null)
            {
                // Explicit global attributes specified by programmer.

                compileGlobalAttrBind = new GlobalAttrBind(compiler, globalAttrSym, isModule);

                while (true)
                {
                    int before = compiler.ErrorCount();
                    if (!globalAttrSym.HadAttributeError)
                    {
                        // An entry has either a parse tree or just a name with positional
                        // arguments. The name-only form is processed only when the standard
                        // library is referenced, because ProcessAssemblyAttribute looks the type
                        // up there.
                        if (globalAttrSym.ParseTreeNode != null)
                        {
                            compileGlobalAttrBind.ProcessAll(globalAttrSym.ParseTreeNode, permissionSets);
                        }
                        else if (!string.IsNullOrEmpty(globalAttrSym.AttributeName) && (!compiler.OptionManager.NoStdLib))
                        {
                            // User didn't specify [assembly:], so we need at least an MsCorLib to exist.
                            compileGlobalAttrBind.ProcessAssemblyAttribute(globalAttrSym.AttributeName, globalAttrSym.PositionalArguments);
                        }
                    }
                    // As in the early pass, an error raised while processing marks the list so
                    // that later passes skip it.
                    if (before != compiler.ErrorCount())
                    {
                        globalAttrSym.HadAttributeError = true;
                    }

                    globalAttrSym = globalAttrSym.NextAttributeSym;
                    if (globalAttrSym == null)
                    {
                        // Nothing more to bind.
                        break;
                    }

                    compileGlobalAttrBind.Init(globalAttrSym);
                }

                // Read from the first binder before it is replaced, since the second binder starts
                // with HadDebuggable false.
                hadDebuggable = compileGlobalAttrBind.HadDebuggable;
            }

            // Now compile the synthesized attributes.

            compileGlobalAttrBind = new GlobalAttrBind(compiler, isModule, contextSym);

            // Under the unsafe option, a module gets UnverifiableCodeAttribute and an assembly
            // gets a SecurityPermissionAttribute built with skip-verification arguments. Each is
            // emitted only if the predefined types it needs are available, and only the assembly
            // one receives permissionSets.
            if (compiler.OptionManager.Unsafe)
            {
                if (isModule)
                {
                    if (null != compiler.GetOptPredefType(PREDEFTYPE.UNVERIFCODEATTRIBUTE, false))
                    {
                        compileGlobalAttrBind.ProcessSynthAttr(
                            compiler.GetOptPredefType(PREDEFTYPE.UNVERIFCODEATTRIBUTE, true),
                            compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.UNVERIFCODEATTRIBUTE),
                            null);
                    }
                }
                else
                {
                    if (null != compiler.GetOptPredefType(PREDEFTYPE.UNVERIFCODEATTRIBUTE, false) &&
                        null != compiler.GetOptPredefType(PREDEFTYPE.SECURITYPERMATTRIBUTE, false) &&
                        null != compiler.GetOptPredefType(PREDEFTYPE.SECURITYACTION, false))
                    {
                        // Synthesize a SecurityPermissionAttribute that skips verification.
                        compileGlobalAttrBind.ProcessSynthAttr(
                            compiler.GetOptPredefType(PREDEFTYPE.SECURITYPERMATTRIBUTE, true),
                            compiler.FuncBRec.BindSimplePredefinedAttribute(
                                PREDEFTYPE.SECURITYPERMATTRIBUTE,
                                compiler.FuncBRec.BindSkipVerifyArgs()),
                            compiler.FuncBRec.BindSkipVerifyNamedArgs(), permissionSets);
                    }
                }
            }

            // A non-null permissionSets ends the method after the security attribute, so no
            // Debuggable, CompilationRelaxations or RuntimeCompatibility attribute is synthesized
            // in that call.
            if (permissionSets != null)
            {
                // We are only compiling for decl security in early bind mode. Nothing more to do really.
                return;
            }

            if (!isModule)
            {
                // Synthesize a DebuggableAttribute if no debuggable attribute
                // has been defined for the assembly.
                if (!hadDebuggable && compiler.BuildAssembly)
                {
                    // Synthesized only for an assembly being built that has no Debuggable
                    // attribute of its own; a null argument expression from BindDebuggableArgs
                    // means none is added.
                    EXPR debuggableArgs = compiler.FuncBRec.BindDebuggableArgs();
                    if (debuggableArgs != null)
                    {
                        compileGlobalAttrBind.ProcessSynthAttr(
                            compiler.GetOptPredefType(PREDEFTYPE.DEBUGGABLEATTRIBUTE, true),
                            compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.DEBUGGABLEATTRIBUTE, debuggableArgs),
                            null);
                    }
                }

                // Synthesize a CompilationRelaxationsAttribute.
                if (compiler.EmitRelaxations() && null != compiler.GetOptPredefType(PREDEFTYPE.COMPILATIONRELAXATIONS, false))
                {
                    // EmitRelaxations decides whether this is added; EarlyGlobalAttrBind calls
                    // SuppressRelaxations when the source applies the attribute to the assembly.
                    compileGlobalAttrBind.ProcessSynthAttr(
                        compiler.GetOptPredefType(PREDEFTYPE.COMPILATIONRELAXATIONS, true),
                        compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.COMPILATIONRELAXATIONS, compiler.FuncBRec.BindCompilationRelaxationsAttributeArgs()),
                        null);
                }

                // Synthesize a RuntimeCompatibilityAttribute with its named arguments.
                if (compiler.EmitRuntimeCompatibility())
                {
                    // EmitRuntimeCompatibility decides whether this is added; EarlyGlobalAttrBind
                    // calls SuppressRuntimeCompatibility for a source RuntimeCompatibility on the
                    // assembly.
                    compileGlobalAttrBind.ProcessSynthAttr(
                        compiler.GetOptPredefType(PREDEFTYPE.RUNTIMECOMPATIBILITY, true),
                        compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.RUNTIMECOMPATIBILITY, null),
                        compiler.FuncBRec.BindRuntimeCompatibilityAttributeNamedArgs());
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////////////

        protected GlobalAttrBind(COMPILER compiler, GLOBALATTRSYM globalAttributes, bool isModule) : base(compiler, false)
        {
            globalAttributeSym = globalAttributes;
            this.isModule = isModule;
            HadDebuggable = false;
            Init(globalAttributeSym);
        }

        /// <summary>
        /// Binder for synthesized attributes: with no attribute list, Init receives the Module or
        /// Assembly target and the context symbol directly.
        /// </summary>
        protected GlobalAttrBind(COMPILER compiler, bool isModule, PARENTSYM context) : base(compiler, false)
        {
            globalAttributeSym = null;
            HadDebuggable = false;
            this.isModule = isModule;
            Init(this.isModule ? AttributeTargets.Module : AttributeTargets.Assembly, context);
        }

        //////////////////////////////////////////////////////////////////////////////////

        protected override void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            BASENODE nameNode = attrNode.NameNode;
            string switchName = null;

            // Check if csc defined attributes are specified and warn the user that he should have used
            // the csc option instead.
            switch (predefinedAttribute)
            {
                // Key file, key name and delay sign map to the option names used in the warning
                // below.
                case PREDEFATTR.KEYFILE:
                    switchName = "keyfile";
                    break;
                case PREDEFATTR.KEYNAME:
                    switchName = "keycontainer";
                    break;
                case PREDEFATTR.DELAYSIGN:
                    switchName = "delaysign";
                    break;
                case PREDEFATTR.DEBUGGABLE:
                    // Recorded so that Compile does not synthesize a second one.
                    HadDebuggable = true;
                    break;
                case PREDEFATTR.FRIENDASSEMBLY:
                    {
                        string friendAssemblyName = null;
                        // Only the first positional argument is checked. A rejected
                        // friend-assembly name returns before the base handling, so the attribute
                        // is not emitted.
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
                            this.GetValue(oneExpr, out friendAssemblyName);
                            if (!compiler.Importer.CheckFriendAssemblyName(oneExpr.TreeNode, friendAssemblyName, sym.GetInputFile().GetOutFileSym()))
                            {
                                return;
                            }
                            break;
                        }
                    }
                    break;
            }

            if (predefinedAttribute == PREDEFATTR.KEYFILE ||
                predefinedAttribute == PREDEFATTR.KEYNAME ||
                predefinedAttribute == PREDEFATTR.DELAYSIGN)
            {
                // Give warning if the constructor is with a single string argument or single bool argument.
                bool useSwitchWarning = true;
                // The warning is given unless some bool argument is false or unreadable, or some
                // string argument is empty or unreadable; arguments of other types do not matter.
                // For example, [assembly: AssemblyDelaySign(true)] warns with delaysign, while
                // [assembly: AssemblyKeyFile("")] does not.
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

                    if (oneExpr.TypeSym.IsPredefType(PREDEFTYPE.BOOL))
                    {
                        bool result;
                        if (!GetValue(oneExpr, out result) || !result)
                        {
                            useSwitchWarning = false;
                            break;
                        }
                    }
                    else if (oneExpr.TypeSym.IsPredefType(PREDEFTYPE.STRING))
                    {
                        string result = null;
                        if (!GetValue(oneExpr, out result) || string.IsNullOrEmpty(result))
                        {
                            useSwitchWarning = false;
                            break;
                        }
                    }
                }
                if (useSwitchWarning)
                {
                    compiler.Error(nameNode, CSCERRID.WRN_UseSwitchInsteadOfAttribute, new ErrArg(switchName), new ErrArgNameNode(nameNode));
                }
            }

            // Nodes already marked Emitted, such as those the early global pass marked after
            // storing their values, are not emitted again.
            if (!attrNode.Emitted)
            {
                base.VerifyAndEmitPredef(attrNode);
            }
        }

        //////////////////////////////////////////////////////////////////////////////////

        internal override void EmitCustomAttribute(CustomAttributeBuilder caBuilder)
        {
            // A null builder is ignored.
            if (caBuilder == null)
            {
                return;
            }

            OUTFILESYM outFileSym;
            // Inside a namespace declaration the target is the output file of its input file;
            // otherwise the context must itself be an output file, and the cast gives null for
            // anything else.
            if (contextSym.Kind == SYMKIND.NSDECLSYM)
            {
                outFileSym = contextSym.GetInputFile().GetOutFileSym();
            }
            else
            {
                outFileSym = contextSym as OUTFILESYM;
            }

            // Module attributes go to the ModuleBuilder; assembly attributes go to
            // AssemblyBuilderEx only when the output file has one.
            if (isModule) outFileSym.ModuleBuilder.SetCustomAttribute(caBuilder);
            else if ((outFileSym != null) && (outFileSym.AssemblyBuilderEx != null))
            {
                outFileSym.AssemblyBuilderEx.SetCustomAttribute(caBuilder);
            }
        }

        // This function is used to process Assembly attributes supplied by a command line
        // switch. These may include AssmeblyTitleAttributes, AssemblyCopyrightAttribute, 
        // etc.  It looks up the attribute in msCorLib based on the 'attrName' passed in, 
        // builds the custom attribute, and emits the attribute.
        //
        internal void ProcessAssemblyAttribute(string attrName, object[] posArgs)
        {
            // The attribute type is looked up by name in the standard library assembly; an unknown
            // name is skipped without an error.
            CAssemblyEx assemblyMsCorLib = compiler.MainSymbolManager.MsCorLibSym.AssemblyEx;
            System.Type type = assemblyMsCorLib.GetType(attrName);
            if (type == null)
                return;
            ConstructorInfo attrConstructor;
            Type[] parameterTypes = Type.EmptyTypes;

            // Constructor parameter types are the runtime types of the given arguments, so the
            // constructor must match them exactly. For example, one string argument selects a
            // constructor taking a string, and no arguments selects the parameterless one.
            if (posArgs.Length > 0)
            {
                parameterTypes = new Type[posArgs.Length];
                for (int i = 0; i < posArgs.Length; ++i)
                {
                    parameterTypes[i] = posArgs[i].GetType();
                }
            }

            try
            {
                // An ArgumentException from the lookup is reported as an error, and nothing is
                // emitted.
                attrConstructor = type.GetConstructor(parameterTypes);
            }
            catch (System.ArgumentException e)
            {
                compiler.Controller.ReportError(ERRORKIND.ERROR, e);
                return;
            }

            // Create cab and emit the attribute.
            CustomAttributeBuilder caBuilder = ReflectionUtil.CreateCustomAttributeBuilder(attrConstructor, posArgs, null, null, null, null);
            // The built attribute goes through EmitCustomAttribute, the same route as parsed
            // attributes.
            if (caBuilder != null)
            {
                EmitCustomAttribute(caBuilder);
            }
        }
    }
}
