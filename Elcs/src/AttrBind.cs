/*
 * Binds the attributes written on a symbol, or synthesized for it, and turns them into changes on
 * the symbol and into emitted metadata. Init records the symbol, the declaration that names bind
 * in, and the target kind. ProcessAll then walks the attribute sections and binds each attribute's
 * class and constructor call. VerifyAndEmitPredef applies the predefined attributes, and outside
 * the early pass VerifyAndEmitCore either emits a CustomAttributeBuilder or folds a security
 * attribute into a permission set for its action. The current attribute type, constructor call and
 * named arguments live in fields that are reused for each attribute, so attributes are handled
 * strictly one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;

namespace Elcs
{
    // Base of the attribute binders (SSCLI ATTRBIND). ProcessAll walks the attribute declarations, binds each
    // attribute and calls the virtuals below.
    internal class AttrBind
    {
        protected COMPILER compiler;
        /// <summary>
        /// In the early pass, predefined attributes change the symbol, but nothing is emitted and
        /// usage is not checked.
        /// </summary>
        protected bool isEarly;
        protected SYM sym;                              // symbol the attributes apply to (null for synthesized)
        protected PARENTSYM contextSym;                 // declaration the attributes are bound in
        protected AttributeTargets attributeTargets;    // element kind of sym
        protected ATTRTARGET attrTarget;                // location that sym accepts
        protected AGGTYPESYM attributeTypeSym;
        protected PREDEFATTR predefinedAttribute;
        protected EXPR ctorExpr;
        protected EXPR namedArgumentsExpr;
        /// <summary>
        /// When onlyTargeted is set, sections without an explicit target are skipped, so only
        /// sections naming this symbol's target apply.
        /// </summary>
        protected bool hasLinkDemand, onlyTargeted;

        protected AttrBind(COMPILER compiler, bool isEarly) { this.compiler = compiler; this.isEarly = isEarly; }

        protected void Init(SYM sym)
        {
            this.sym = sym;
            // Prefers the containing declaration, so attribute names bind in that declaration's
            // scope; otherwise the parent symbol is used.
            contextSym = sym.ContainingDeclaration() as PARENTSYM ?? sym.ParentSym as PARENTSYM;
            attributeTargets = ElementKind(sym);
            attrTarget = TargetOf(attributeTargets);
            // A method whose parse tree is a variable declarator, or a field marked as an event,
            // accepts only sections that name its target explicitly.
            onlyTargeted = sym is METHSYM && sym.GetParseTree() is VARDECLNODE || (sym as MEMBVARSYM)?.IsEvent == true;
        }

        /// <summary>
        /// Used when there is no symbol: sym stays null, so the paths that change the symbol or use
        /// its builders are skipped.
        /// </summary>
        protected void Init(AttributeTargets targets, PARENTSYM context)
        {
            sym = null;
            contextSym = context;
            attributeTargets = targets;
            attrTarget = TargetOf(targets);
        }

        /// <summary>
        /// Gives the AttributeTargets flag that AttributeUsage is checked against. Symbols of any
        /// other kind give 0, which ValidUsage lets through without a target check.
        /// </summary>
        protected static AttributeTargets ElementKind(SYM sym)
        {
            switch (sym)
            {
                case AGGSYM agg:
                    switch (agg.AggKind)
                    {
                        case AggKindEnum.Struct: return AttributeTargets.Struct;
                        case AggKindEnum.Interface: return AttributeTargets.Interface;
                        case AggKindEnum.Enum: return AttributeTargets.Enum;
                        case AggKindEnum.Delegate: return AttributeTargets.Delegate;
                        default: return AttributeTargets.Class;
                    }
                case METHSYM meth: return meth.IsCtor ? AttributeTargets.Constructor : AttributeTargets.Method;
                case PROPSYM _: return AttributeTargets.Property;
                case EVENTSYM _: return AttributeTargets.Event;
                case MEMBVARSYM _: return AttributeTargets.Field;
                case TYVARSYM _: return AttributeTargets.GenericParameter;
                case GLOBALATTRSYM ga: return ga.ElementKind;
                default: return 0;
            }
        }

        protected static ATTRTARGET TargetOf(AttributeTargets targets)
        {
            // Collapses the flag to the target a section can name. For example, Struct and
            // Delegate both map to TYPE, so a type-targeted section fits every aggregate kind. A
            // combined or zero flag gives UNKNOWN, and ProcessSections then binds nothing.
            switch (targets)
            {
                case AttributeTargets.Assembly: return ATTRTARGET.ASSEMBLY;
                case AttributeTargets.Module: return ATTRTARGET.MODULE;
                case AttributeTargets.Class: case AttributeTargets.Struct: case AttributeTargets.Enum:
                case AttributeTargets.Interface: case AttributeTargets.Delegate: return ATTRTARGET.TYPE;
                case AttributeTargets.Method: case AttributeTargets.Constructor: return ATTRTARGET.METHOD;
                case AttributeTargets.Field: return ATTRTARGET.FIELD;
                case AttributeTargets.Property: return ATTRTARGET.PROPERTY;
                case AttributeTargets.Event: return ATTRTARGET.EVENT;
                case AttributeTargets.Parameter: return ATTRTARGET.PARAM;
                case AttributeTargets.ReturnValue: return ATTRTARGET.RETURN;
                case AttributeTargets.GenericParameter: return ATTRTARGET.TYPEVAR;
                default: return ATTRTARGET.UNKNOWN;
            }
        }

        // Binds the attribute sections whose target is this binder's (or none is given), then ValidateAttrs.
        protected void ProcessAll(BASENODE attributes, Dictionary<SecurityAction, PermissionSet> permissionSets)
        {
            // Usage checks and declarative security happen only in the late pass when no
            // permission sets are passed in. Sets that are passed in replace the binder's own as
            // the place security attributes are collected.
            checkUsage = !isEarly && permissionSets == null;
            perms = permissionSets ?? perms;
            // An aggregate gathers sections from all its partial declarations; other symbols use
            // the given node.
            if (sym is AGGSYM) ProcessAll(sym as AGGSYM, permissionSets);
            else
            {
                ProcessSections(attributes);
                ValidateAttrs();
            }
            // Each collected permission set becomes declarative security on the constructor or
            // method builder. The last else belongs to the METHSYM test, so every other symbol
            // goes through the aggregate's TypeBuilder.
            if (checkUsage) foreach (var p in perms) if (sym is METHSYM m) if (m.IsCtor) m.ConstructorBuilder.AddDeclarativeSecurity(p.Key, p.Value); else m.MethodBuilder.AddDeclarativeSecurity(p.Key, p.Value); else (sym as AGGSYM).TypeBuilder.AddDeclarativeSecurity(p.Key, p.Value);
        }

        protected void ProcessAll(AGGSYM agg, Dictionary<SecurityAction, PermissionSet> permissionSets)
        {
            // contextSym is switched to each partial declaration so names bind in that
            // declaration's scope, then restored before ValidateAttrs runs.
            PARENTSYM context = contextSym;
            for (AGGDECLSYM decl = agg.FirstDeclSym; decl != null; decl = decl.NextDeclSym)
            {
                contextSym = decl;
                ProcessSections(AttributesOf(decl));
            }
            contextSym = context;
            ValidateAttrs();
        }

        static BASENODE AttributesOf(AGGDECLSYM decl) => (decl.ParseTreeNode as AGGREGATENODE)?.AttributesNode ?? (decl.ParseTreeNode as DELEGATENODE)?.AttributesNode;

        internal static BASENODE AttributesOf(AGGSYM agg)
        {
            // Returns the attributes of the first declaration that has any, and null when none
            // has.
            for (AGGDECLSYM decl = agg.FirstDeclSym; decl != null; decl = decl.NextDeclSym) if (AttributesOf(decl) != null) return AttributesOf(decl);
            return null;
        }

        void ProcessSections(BASENODE attributes)
        {
            // A global attribute symbol holds one section of the chain.
            foreach (ATTRDECLNODE section in (sym is GLOBALATTRSYM ? new[] { attributes } : TypeBind.Nodes(attributes)).OfType<ATTRDECLNODE>())
            {
                // Skips a section when this binder's target is UNKNOWN or the section names
                // another target. An untargeted section is also skipped when onlyTargeted is set.
                // For example, an untargeted section on a field-marked event applies only if it is
                // written with the event's target.
                if (attrTarget == ATTRTARGET.UNKNOWN || section.Target != attrTarget && (section.Target != ATTRTARGET.UNKNOWN || onlyTargeted)) continue;
                foreach (ATTRNODE attr in TypeBind.Nodes(section.AttributesNode).OfType<ATTRNODE>())
                {
                    attributeTypeSym = BindAttributeType(attr.NameNode);
                    // An attribute is dropped when its class fails to bind or usage fails. A
                    // GlobalAttrBind also skips security attributes in the checking pass and all
                    // other attributes in the other pass.
                    if (attributeTypeSym == null || checkUsage && !ValidUsage(attr.NameNode) || this is GlobalAttrBind && attributeTypeSym.IsSecurityAttribute() == checkUsage) continue;
                    predefinedAttribute = PredefAttrOf(attributeTypeSym);
                    // Cleared so that a failed bind cannot leave the previous attribute's call in
                    // place.
                    ctorExpr = namedArgumentsExpr = null;
                    if (BindAttr(attr)) VerifyAndEmitPredef(attr);
                }
            }
        }

        /// <summary>
        /// perms persists across ProcessAll calls unless replaced. used remembers every attribute
        /// class this instance has seen, so a repeat in another partial declaration is still
        /// reported.
        /// </summary>
        bool checkUsage;
        Dictionary<SecurityAction, PermissionSet> perms = new Dictionary<SecurityAction, PermissionSet>();
        HashSet<AGGSYM> used = new HashSet<AGGSYM>();

        // CS0592 if the AttributeUsage of the class (or of its nearest base that has one) leaves out this target,
        // CS0579 if given twice without AllowMultiple (AttributeUsage's own duplicate is reported early).
        bool ValidUsage(BASENODE name)
        {
            // Walks up the bases to the first class with an AttributeUsage mask. For example, B :
            // A with no mask of its own uses A's mask, and A's IsMultipleAttribute decides whether
            // repeats are allowed.
            AGGSYM agg = attributeTypeSym.GetAggregate(), u = agg;
            while (u.AttributeClass == 0 && u.GetBaseAgg() != null) u = u.GetBaseAgg();
            if (attributeTargets != 0 && u.AttributeClass != 0 && (u.AttributeClass & attributeTargets) == 0)
                compiler.Error(name, CSCERRID.ERR_AttributeOnBadSymbolType, new ErrArgNameNode(name), new ErrArg(u.AttributeClass.ToString().ToLower()));
            else if (used.Add(agg) || u.IsMultipleAttribute || predefinedAttribute == PREDEFATTR.ATTRIBUTEUSAGE) return true;
            else compiler.Error(name, CSCERRID.ERR_DuplicateAttribute, new ErrArgNameNode(name));
            return false;
        }

        // The attribute class named Name or NameAttribute (CS0246 if neither, CS0616 if not an attribute class).
        AGGTYPESYM BindAttributeType(BASENODE name)
        {
            NAMENODE last = (name.Kind == NODEKIND.DOT ? name.AsDOT.Operand2 : name) as NAMENODE;
            TypeBind binder = compiler.ClsDeclRec.TypeBinder;
            AGGTYPESYM type = null;
            // The suffixed form is tried first and quietly. For example, Obsolete is tried as
            // ObsoleteAttribute, and the written name is bound only if that fails.
            if (last != null && !last.Name.EndsWith("Attribute", StringComparison.Ordinal))
            {
                string plain = last.Name;
                last.Name = plain + "Attribute";
                type = binder.BindQuietly(name, contextSym) as AGGTYPESYM;
                // The name node is part of the parse tree, so it is restored right after the quiet
                // bind.
                last.Name = plain;
            }
            // Falls back to binding the name as written, through a new type node that keeps the
            // name's position and parent.
            TYPESYM t = type ?? binder.BindType(new NAMEDTYPENODE { NameNode = name, TokenIndex = name.TokenIndex, ParentNode = name.ParentNode }, contextSym);
            if (t.IsERRORSYM) return null;
            AGGSYM agg = t.GetAggregate();
            // Besides classes marked as attributes, the predefined Attribute class itself is
            // accepted.
            if (agg == null || !agg.IsAttribute && !agg.IsPredefAgg(PREDEFTYPE.ATTRIBUTE))
            {
                compiler.Error(name, CSCERRID.ERR_NotAnAttributeClass, new ErrArg(t));
                return null;
            }
            return t as AGGTYPESYM;
        }

        /// <summary>
        /// Keyed by runtime full name, so only an aggregate whose runtime type has one of these
        /// names counts as predefined.
        /// </summary>
        static readonly Dictionary<string, PREDEFATTR> predefAttrs = new Dictionary<string, PREDEFATTR>
        {
            { "System.AttributeUsageAttribute", PREDEFATTR.ATTRIBUTEUSAGE }, { "System.ObsoleteAttribute", PREDEFATTR.OBSOLETE },
            { "System.CLSCompliantAttribute", PREDEFATTR.CLSCOMPLIANT }, { "System.Diagnostics.ConditionalAttribute", PREDEFATTR.CONDITIONAL },
            { "System.Runtime.InteropServices.ComImportAttribute", PREDEFATTR.COMIMPORT }, { "System.Runtime.InteropServices.CoClassAttribute", PREDEFATTR.COCLASS },
            { "System.Runtime.InteropServices.FieldOffsetAttribute", PREDEFATTR.STRUCTOFFSET }, { "System.Runtime.CompilerServices.FixedBufferAttribute", PREDEFATTR.FIXED },
            { "System.Runtime.InteropServices.DefaultCharSetAttribute", PREDEFATTR.DEFAULTCHARSET },
            { "System.Runtime.CompilerServices.CompilationRelaxationsAttribute", PREDEFATTR.COMPILATIONRELAXATIONS },
            { "System.Runtime.CompilerServices.RuntimeCompatibilityAttribute", PREDEFATTR.RUNTIMECOMPATIBILITY },
            { "System.Runtime.CompilerServices.InternalsVisibleToAttribute", PREDEFATTR.FRIENDASSEMBLY }, { "System.Diagnostics.DebuggableAttribute", PREDEFATTR.DEBUGGABLE },
            { "System.Reflection.AssemblyKeyFileAttribute", PREDEFATTR.KEYFILE }, { "System.Reflection.AssemblyKeyNameAttribute", PREDEFATTR.KEYNAME },
            { "System.Reflection.AssemblyDelaySignAttribute", PREDEFATTR.DELAYSIGN },
        };

        static PREDEFATTR PredefAttrOf(AGGTYPESYM type)
        {
            PREDEFATTR pa;
            // An aggregate with no runtime Type yet gets NONE.
            string name = type.GetAggregate().Type?.FullName;
            return name != null && predefAttrs.TryGetValue(name, out pa) ? pa : PREDEFATTR.NONE;
        }

        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPR ctor, EXPR namedArgs) { ProcessSynthAttr(attrType, ctor, namedArgs, null); }
        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPRBLOCK ctor, Dictionary<SecurityAction, PermissionSet> permissionSets)
        {
            ProcessSynthAttr(attrType, ctor, null, permissionSets);
        }

        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPR ctor, EXPR namedArgs, Dictionary<SecurityAction, PermissionSet> permissionSets)
        {
            attributeTypeSym = attrType;
            predefinedAttribute = PredefAttrOf(attrType);
            // A block constructor is reduced to the expression of its statement; any other
            // expression is used as given.
            ctorExpr = ((ctor as EXPRBLOCK)?.StatementsExpr as EXPRSTMTAS)?.Expr ?? ctor;
            namedArgumentsExpr = namedArgs;
            perms = permissionSets ?? perms;
            // Nothing is emitted for a null constructor. The predefined-attribute effects and
            // ValidateAttrs are not run on this path, and there is no attribute node for error
            // positions.
            if (ctor != null) VerifyAndEmitCore(null);
        }

        // Marks sym as made by the compiler (CompilerGenerated) when it has no source of its own.
        protected void CompileFabricatedAttr()
        {
            // Only symbols whose names begin with '<' are marked.
            if (sym != null && sym.Name != null && sym.Name.StartsWith("<")) CompilerGeneratedAttrBind.EmitAttribute(compiler, sym);
        }

        protected virtual bool BindAttr(ATTRNODE attr)
        {
            ctorExpr = compiler.FuncBRec.BindAttribute(contextSym, attributeTypeSym, attr, out namedArgumentsExpr);
            // Binding fails unless the result is a constructor call; the named arguments come back
            // through the out field.
            return ctorExpr is EXPRCALL;
        }

        internal virtual void EmitCustomAttribute(System.Reflection.Emit.CustomAttributeBuilder caBuilder)
        {
            Exception ex = null;
            switch (sym)
            {
                case METHSYM m: m.SetCustomAttribute(caBuilder, out ex); break;
                case PROPSYM p: p.SetCustomAttribute(caBuilder, out ex); break;
                case MEMBVARSYM f: f.SetCustomAttribute(caBuilder, out ex); break;
                case EVENTSYM e: e.SetCustomAttribute(caBuilder, out ex); break;
                // For a type variable, the generic parameters of its method, or otherwise of its
                // aggregate, are indexed by TotalIndex and cast to their builder.
                case TYVARSYM t: ((System.Reflection.Emit.GenericTypeParameterBuilder)((t.ParentSym as METHSYM)?.GenericParameterTypes ?? (t.ParentSym as AGGSYM).GenericParameterTypes)[t.TotalIndex]).SetCustomAttribute(caBuilder); break;
                case AGGSYM a:
                    try { a.TypeBuilder?.SetCustomAttribute(caBuilder); }
                    catch (ArgumentException e) { ex = e; }
                    break;
            }
            // Errors raised by reflection are reported as compiler errors instead of escaping.
            if (ex != null) compiler.Error(ERRORKIND.ERROR, ex);
        }

        // The predefined attributes that change the symbol (CLSCompliant, Conditional); then, in the late pass,
        // the attribute is emitted.
        protected virtual void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            EXPR first = FirstArg(ctorExpr);
            bool isCLS;
            string name;
            // CLSCompliant changes the symbol only when its argument is a constant.
            if (predefinedAttribute == PREDEFATTR.CLSCOMPLIANT && sym != null && GetValue(first, out isCLS))
            {
                sym.HasCLSAttribute = true;
                sym.IsCLS = isCLS;
            }
            else if (predefinedAttribute == PREDEFATTR.CONDITIONAL && GetValue(first, out name)) AddConditionalName(name);
            else if (predefinedAttribute == PREDEFATTR.OBSOLETE && sym != null)
            {
                GetValue(first, out name);
                // The message comes from the first argument, and the second argument, if it is a
                // constant true, marks the use as an error. isCLS is reused to hold it.
                sym.SetDeprecated(GetValue(ILGENREC.Items((ctorExpr as EXPRCALL).ArgumentsExpr).ElementAtOrDefault(1), out isCLS) && isCLS, name);
            }
            else if (attributeTypeSym.IsPredefType(PREDEFTYPE.INDEXERNAME) && GetValue(first, out name) && sym is INDEXERSYM ix)
            {
                // Each accessor keeps its first four characters and takes the new name. For
                // example, with name Value, get_Item becomes get_Value.
                foreach (METHSYM a in new[] { ix.GetMethodSym, ix.SetMethodSym }) if (a != null) a.Name = a.Name.Substring(0, 4) + (ix.RealName = name);
                // Returns early, so an IndexerName attribute is never emitted itself.
                return;
            }
            // Non-predefined attributes reach this point too, and they are emitted only in the
            // late pass.
            if (!isEarly) VerifyAndEmitCore(attrNode);
        }

        static EXPR FirstArg(EXPR call)
        {
            EXPR args = (call as EXPRCALL)?.ArgumentsExpr;
            // Several arguments form a LIST whose left operand is the first one; a single argument
            // is returned as it is, and no arguments give null.
            return args != null && args.Kind == EXPRKIND.LIST ? args.AsBIN.Operand1 : args;
        }

        protected virtual void VerifyAndEmitCore(ATTRNODE attrNode)
        {
            EXPRCALL call = ctorExpr as EXPRCALL;
            ConstructorInfo ctor = call?.MethodWithInst.MethSym?.ConstructorInfo;
            List<string> cond = attributeTypeSym.GetAggregate().ConditionalSymbolNameList;
            // The attribute class's type is created before its constructor and members are used in
            // a builder.
            compiler.ClsDeclRec.CreateType(attributeTypeSym);
            // A conditional attribute class is emitted only if one of its symbols is defined in
            // the module of the context's input file.
            if (ctor == null || cond.Count > 0 && !cond.Exists(contextSym.GetInputFile().SourceData.Module.IsSymbolDefined)) return;
            List<PropertyInfo> props = new List<PropertyInfo>();
            List<FieldInfo> fields = new List<FieldInfo>();
            List<object> propValues = new List<object>(), fieldValues = new List<object>();
            foreach (EXPR named in ILGENREC.Items(namedArgumentsExpr))
            {
                EXPR lhs = named.AsBIN.Operand1;
                object value = ValueOf(GetNamedArgumentValue(named));
                // Each named argument is an assignment, and it is split by whether its left side
                // is a field or a property.
                if (lhs.Kind == EXPRKIND.FIELD) { fields.Add((lhs as EXPRFIELD).FieldWithType.FieldSym.FieldInfo); fieldValues.Add(value); }
                else { props.Add(((lhs as EXPRPROP).SlotPropWithType.Sym as PROPSYM).PropertyInfo); propValues.Add(value); }
            }
            if (attributeTypeSym.IsSecurityAttribute())
            {
                // A security attribute is instantiated through reflection, so its permission can
                // be created at compile time. Only property arguments are applied here.
                SecurityAttribute a = (SecurityAttribute)ctor.Invoke(ILGENREC.Items(call.ArgumentsExpr).Select(ValueOf).ToArray());
                for (int i = 0; i < props.Count; i++) props[i].SetValue(a, propValues[i]);
                // Permissions with the same SecurityAction are merged into one set.
                if (!perms.ContainsKey(a.Action)) perms[a.Action] = new PermissionSet(null);
                perms[a.Action].AddPermission(a.CreatePermission());
                return;
            }
            try
            {
                EmitCustomAttribute(ReflectionUtil.CreateCustomAttributeBuilder(ctor, ILGENREC.Items(call.ArgumentsExpr).Select(ValueOf).ToArray(),
                    props.ToArray(), propValues.ToArray(), fields.ToArray(), fieldValues.ToArray()));
            }
            catch (ArgumentException e) { compiler.Error(attrNode, ERRORKIND.ERROR, e); }
        }

        // The value of an argument as a custom attribute builder takes it.
        object ValueOf(EXPR expr)
        {
            EXPRTYPEOF t = expr as EXPRTYPEOF;
            CLSDREC c = compiler.ClsDeclRec;
            // For an open generic typeof, the aggregate's own Type, which is the generic
            // definition, is used; otherwise the runtime type of the type symbol is used.
            if (t != null) return (t.Flags & EXPRFLAG.OPENTYPE) != 0 ? t.SourceTypeSym.GetAggregate().Type : c.RuntimeType(t.SourceTypeSym);
            // Casts are stripped, so the builder sees the underlying value.
            if (expr is EXPRCAST) return ValueOf((expr as EXPRCAST).Operand);
            if (expr is EXPRARRINIT || expr.Kind == EXPRKIND.NEWARRAY)
            {
                object[] v = ILGENREC.Items((expr as EXPRARRINIT)?.ArgumentsExpr).Select(ValueOf).ToArray();
                // An array value needs a real array of the element's runtime type, not object[],
                // so the values are copied into a typed array.
                Array a = Array.CreateInstance(c.RuntimeType((expr.TypeSym as ARRAYSYM).ElementTypeSym), v.Length);
                Array.Copy(v, a, v.Length);
                return a;
            }
            object value = (expr as EXPRCONSTANT)?.ConstVal.GetObject();
            Type type = c.RuntimeType(expr.TypeSym);
            // Null, strings and values already of the target type are returned unchanged.
            if (value == null || type == null || type == value.GetType() || value is string) return value;
            // A constant typed as an enum is boxed as that enum. For example, an int 3 becomes the
            // enum value 3.
            if (type.IsEnum) return Enum.ToObject(type, value);
            // Other primitive mismatches are converted; for example, a constant stored as an int
            // for a long argument becomes a long.
            return type.IsPrimitive ? Convert.ChangeType(value, type) : value;
        }

        protected virtual void ValidateAttrs() { }

        protected virtual void AddConditionalName(string name)
        {
            METHSYM meth = sym as METHSYM;
            // The list is created on first use.
            if (meth != null) (meth.ConditionalSymbolNameList ?? (meth.ConditionalSymbolNameList = new List<string>())).Add(name);
        }

        // Values of bound attribute arguments: constants and typeof.
        protected bool GetValue(EXPR expr, out int value)
        {
            EXPRCONSTANT c = expr as EXPRCONSTANT;
            value = c != null ? c.ConstVal.GetInt() : 0;
            return c != null;
        }

        protected bool GetValue(EXPR expr, out bool value)
        {
            EXPRCONSTANT c = expr as EXPRCONSTANT;
            value = c != null && c.ConstVal.GetBool();
            return c != null;
        }

        protected bool GetValue(EXPR expr, out string value)
        {
            EXPRCONSTANT c = expr as EXPRCONSTANT;
            value = c != null ? c.GetStringValue() : null;
            return c != null;
        }

        protected bool GetValue(EXPR expr, out TYPESYM value)
        {
            EXPRTYPEOF t = expr as EXPRTYPEOF;
            value = t != null ? t.SourceTypeSym : null;
            return t != null;
        }

        // A named argument is bound as an assignment to a field or property.
        protected string GetNamedArgumentName(EXPR expr)
        {
            // The name is read from the field or property on the left side of the assignment.
            EXPR lhs = expr.AsBIN.Operand1;
            return lhs.Kind == EXPRKIND.FIELD ? (lhs as EXPRFIELD).FieldWithType.Sym.Name : (lhs as EXPRPROP).SlotPropWithType.Sym.Name;
        }

        protected EXPR GetNamedArgumentValue(EXPR expr) { return expr.AsBIN.Operand2; }

        protected string GetPredefName(PREDEFNAME pn) { return compiler.NameManager.GetPredefinedName(pn); }
    }

    internal enum ATTRTARGET
    {
        ASSEMBLY, MODULE, TYPE, METHOD, FIELD, PROPERTY, EVENT, PARAM, RETURN, TYPEVAR, UNKNOWN,
    }

    internal enum PREDEFATTR
    {
        NONE,
        ATTRIBUTEUSAGE, OBSOLETE, CLSCOMPLIANT, CONDITIONAL, COMIMPORT, COCLASS, STRUCTOFFSET, FIXED,
        DEFAULTCHARSET, COMPILATIONRELAXATIONS, RUNTIMECOMPATIBILITY, FRIENDASSEMBLY, DEBUGGABLE,
        KEYFILE, KEYNAME, DELAYSIGN,
    }
}
