using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;

namespace Elcs
{
    // Base of the attribute binders (SSCLI ATTRBIND). Init stores the symbol and context; ProcessAll
    // walks the attribute declarations, binds each attribute and calls the virtuals below.
    internal class AttrBind
    {
        protected COMPILER compiler;
        protected bool isEarly;
        protected SYM sym;                              // symbol the attributes apply to (null for synthesized)
        protected PARENTSYM contextSym;                 // declaration the attributes are bound in
        protected AttributeTargets attributeTargets;    // element kind of sym
        protected ATTRTARGET attrTarget;                // location that sym accepts
        // The attribute being bound.
        protected AGGTYPESYM attributeTypeSym;
        protected PREDEFATTR predefinedAttribute;
        protected EXPR ctorExpr;
        protected EXPR namedArgumentsExpr;
        protected bool hasLinkDemand;

        protected AttrBind(COMPILER compiler, bool isEarly) { this.compiler = compiler; this.isEarly = isEarly; }

        protected void Init(SYM sym)
        {
            this.sym = sym;
            contextSym = sym.ContainingDeclaration() as PARENTSYM;
            attributeTargets = ElementKind(sym);
            attrTarget = TargetOf(attributeTargets);
        }

        protected void Init(AttributeTargets targets, PARENTSYM context)
        {
            sym = null;
            contextSym = context;
            attributeTargets = targets;
            attrTarget = TargetOf(targets);
        }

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

        // Binds the attribute lists of a declaration (or of every declaration of an aggregate),
        // then calls ValidateAttrs. permissionSets, when given, collects declarative security.
        protected void ProcessAll(BASENODE attributes, Dictionary<SecurityAction, PermissionSet> permissionSets) { throw new NotImplementedException(); }
        protected void ProcessAll(AGGSYM agg, Dictionary<SecurityAction, PermissionSet> permissionSets) { throw new NotImplementedException(); }

        // Binds an attribute the compiler makes itself (no source node).
        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPR ctor, EXPR namedArgs) { ProcessSynthAttr(attrType, ctor, namedArgs, null); }
        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPRBLOCK ctor, Dictionary<SecurityAction, PermissionSet> permissionSets) { ProcessSynthAttr(attrType, ctor, null, permissionSets); }
        protected void ProcessSynthAttr(AGGTYPESYM attrType, EXPR ctor, EXPR namedArgs, Dictionary<SecurityAction, PermissionSet> permissionSets) { throw new NotImplementedException(); }

        // Emits the attributes the compiler adds to sym on its own (CompilerGenerated ...).
        protected void CompileFabricatedAttr() { throw new NotImplementedException(); }

        protected virtual bool BindAttr(ATTRNODE attr) { throw new NotImplementedException(); }
        internal virtual void EmitCustomAttribute(System.Reflection.Emit.CustomAttributeBuilder caBuilder) { throw new NotImplementedException(); }
        protected virtual void VerifyAndEmitPredef(ATTRNODE attrNode) { throw new NotImplementedException(); }
        protected virtual void VerifyAndEmitCore(ATTRNODE attrNode) { throw new NotImplementedException(); }
        protected virtual void ValidateAttrs() { }
        protected virtual void AddConditionalName(string name) { throw new NotImplementedException(); }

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
