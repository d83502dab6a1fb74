using System;

namespace Elcs
{
    internal class BASENODE
    {
        internal NODEKIND Kind;
        internal NODEFLAGS Flags;
        internal OPERATOR Operator;     // of OP, UNOP, BINOP (and CASELABEL-free) nodes
        internal BASENODE ParentNode, NextNode, PrevNode;
        internal int TokenIndex = -1;

        internal virtual BASENODE GetParent() { return ParentNode; }

        internal bool IsStatement => this is STATEMENTNODE;
        internal bool InGroup(NODEGROUP group)
        {
            switch (group)
            {
                case NODEGROUP.MEMBER: return this is MEMBERNODE;
                case NODEGROUP.AGGREGATE: return this is AGGREGATENODE || this is DELEGATENODE;
                case NODEGROUP.TYPE: return this is TYPEBASENODE;
                default: return IsStatement;
            }
        }
        internal bool IsDoubleColon => Kind == NODEKIND.DOT && AsDOT.Operand1 != null && AsDOT.Operand1.Kind == NODEKIND.ALIASNAME;

        internal BINOPNODE AsANYBINOP => this as BINOPNODE;
        internal BINOPNODE AsDOT => Kind == NODEKIND.DOT ? this as BINOPNODE : null;
        internal NAMENODE AsANYNAME => this as NAMENODE;
        internal NAMENODE AsSingleName => (Kind == NODEKIND.NAME || Kind == NODEKIND.ALIASNAME) ? this as NAMENODE : null;
        internal METHODBASENODE AsANYMETHOD => this as METHODBASENODE;
        internal PROPERTYNODE AsANYPROPERTY => this as PROPERTYNODE;
        internal AGGREGATENODE AsAGGREGATE => this as AGGREGATENODE;
        internal TYPEBASENODE AsTYPEBASE => this as TYPEBASENODE;
        internal FIELDNODE asANYFIELD() { return this as FIELDNODE; }

        // "A.B.C" of a NAME, GENERICNAME, ALIASNAME or DOT (alias::X gives "alias::X").
        internal static string NameText(BASENODE n)
        {
            if (n == null) return "";
            if (n.Kind == NODEKIND.DOT)
                return NameText(n.AsDOT.Operand1) + (n.IsDoubleColon ? "::" : ".") + NameText(n.AsDOT.Operand2);
            return n.AsANYNAME != null ? n.AsANYNAME.Name : "";
        }

        // The key of a declaration: its dotted name within its parents ("N.C`1.M"), generic arity as `n.
        // False for nodes that declare nothing.
        internal bool BuildKey(CNameManager nameManager, bool includeParent, bool includeGenerics, out string key)
        {
            key = null;
            BASENODE name = null, typeParams = null;
            switch (Kind)
            {
                case NODEKIND.NAMESPACE: name = ((NAMESPACENODE)this).NameNode; break;
                case NODEKIND.CLASS: case NODEKIND.STRUCT: case NODEKIND.INTERFACE: case NODEKIND.ENUM:
                    name = AsAGGREGATE.NameNode; typeParams = AsAGGREGATE.TypeParametersNode; break;
                case NODEKIND.DELEGATE: name = ((DELEGATENODE)this).NameNode; typeParams = ((DELEGATENODE)this).TypeParametersNode; break;
                case NODEKIND.METHOD: name = ((METHODNODE)this).NameNode;
                    if (name.Kind == NODEKIND.GENERICNAME) typeParams = ((GENERICNAMENODE)name).ParametersNode; break;
                case NODEKIND.CTOR: key = nameManager.GetPredefinedName(PREDEFNAME.CTOR); break;
                case NODEKIND.DTOR: key = "Finalize"; break;
                case NODEKIND.OPERATOR: key = ((OPERATORMETHODNODE)this).Operator.ToString(); break;
                case NODEKIND.PROPERTY: name = AsANYPROPERTY.NameNode; break;
                case NODEKIND.INDEXER: key = nameManager.GetPredefinedName(PREDEFNAME.INDEXERINTERNAL); break;
                case NODEKIND.ENUMMBR: name = ((ENUMMBRNODE)this).NameNode; break;
                case NODEKIND.VARDECL: name = ((VARDECLNODE)this).NameNode; break;
                default: return false;
            }
            if (key == null) key = NameText(name);
            int arity = NodeUtil.CountBinOpListNode(typeParams);
            if (includeGenerics && arity > 0) key += "`" + arity;
            if (includeParent)
            {
                BASENODE p = GetParent();
                while (p != null && !p.InGroup(NODEGROUP.AGGREGATE) && p.Kind != NODEKIND.NAMESPACE) p = p.GetParent();
                string parentKey;
                if (p != null && p.BuildKey(nameManager, true, includeGenerics, out parentKey) && parentKey.Length > 0)
                    key = parentKey + "." + key;
            }
            return true;
        }
    }

    internal enum NODEKIND
    {
        ACCESSOR, ALIASNAME, ANONBLOCK, ARRAYINIT, ARRAYTYPE, ARROW, ATTR, ATTRARG, ATTRDECL, BINOP, BLOCK, BREAK, CALL, CASE,
        CASELABEL, CATCH, CHECKED, CLASS, CONST, CONSTRAINT, CONSTVAL, CONTINUE, CTOR, DECLSTMT, DELEGATE, DEREF, DO, DOT,
        DTOR, EMPTYSTMT, ENUM, ENUMMBR, EXPRSTMT, FIELD, FOR, FROMCLAUSE, FROMCLAUSE2, GENERICNAME, GOTO, GROUPCLAUSE, IF,
        IMPLICITTYPE, INDEXER, INTERFACE, JOINCLAUSE, LABEL, LAMBDAEXPR, LETCLAUSE, LIST, LOCK, METHOD, NAME, NAMEDTYPE,
        NAMESPACE, NESTEDTYPE, NEW, NULLABLETYPE, OP, OPENNAME, OPENTYPE, OPERATOR, ORDERBYCLAUSE, PARAMETER,
        POINTERTYPE, PREDEFINEDTYPE, PROPERTY, QUERYCONTINUATION, QUERYEXPR, RETURN, SELECTCLAUSE, STRUCT,
        SWITCH, THROW, TRY, TYPEWITHATTR, UNOP, UNSAFE, USING, VARDECL, WHERECLAUSE, WHILE, YIELD,
    }

    // MOD_* are the modifiers of declarations. The other names reuse bits; each applies to the node kinds named.
    [Flags]
    internal enum NODEFLAGS
    {
        NONE = 0,
        MOD_ABSTRACT = 0x01,
        MOD_NEW = 0x02,
        MOD_OVERRIDE = 0x04,
        MOD_PRIVATE = 0x08,
        MOD_PROTECTED = 0x10,
        MOD_INTERNAL = 0x20,
        MOD_PUBLIC = 0x40,
        MOD_SEALED = 0x80,
        MOD_STATIC = 0x100,
        MOD_VIRTUAL = 0x200,
        MOD_EXTERN = 0x400,
        MOD_READONLY = 0x800,
        MOD_VOLATILE = 0x1000,
        MOD_UNSAFE = 0x2000,
        MOD_PARTIAL = 0x4000,
        NAME_MISSING = MOD_ABSTRACT,        // NAME: inserted by the parser after an error
        EVENT = 0x10000,                    // FIELD, PROPERTY: an event (PROPERTY: GetNode is add, SetNode is remove)
        CTOR_BASE = 0x20000,                // CTOR: ": base(...)"
        CTOR_THIS = 0x40000,                // CTOR: ": this(...)"
        METHOD_VARARGS = 0x80000,           // METHOD, CTOR: __arglist parameter
        PARMMOD_REF = 0x10000,              // PARAMETER, call arguments
        PARMMOD_OUT = 0x20000,
        PARMMOD_PARAMS = 0x40000,           // PARAMETER
        PARMMOD_THIS = 0x80000,             // PARAMETER of an extension method
        CONSTRAINT_REFTYPE = 0x10000,       // CONSTRAINT: class, struct, new()
        CONSTRAINT_VALTYPE = 0x20000,
        CONSTRAINT_NEWABLE = 0x40000,
        NEW_STACKALLOC = 0x100000,          // NEW (its other bits: see NEWNODE)
        CONST_DECL = 0x10000,               // DECLSTMT: const locals
        FIXED_DECL = 0x20000,               // FOR: fixed statement, InitialNode a DECLSTMT
        USING_DECL = 0x40000,               // FOR: using statement, InitialNode a DECLSTMT or expression
        FOR_FOREACH = 0x80000,              // FOR: foreach, InitialNode a DECLSTMT of one VARDECL, ExpressionNode the collection
        GOTO_CASE = 0x10000,                // GOTO: goto case (ArgumentsNode the label) or goto default (null)
        UNCHECKED = 0x10000,                // CHECKED statement: unchecked
        TRY_CATCH = 0x10000,                // TRY: CatchNode a list of CATCH
        TRY_FINALLY = 0x20000,              // TRY: CatchNode the finally BLOCK
        VARDECL_ARRAY = 0x10000,            // VARDECL of a fixed size buffer: ArgumentsNode the size
        ANON_NOPARAMS = 0x200000,           // ANONBLOCK: "delegate { }" without a parameter list
        FIXED_BUFFER = 0x20000,             // FIELD: fixed size buffers
    }

    internal enum NODEGROUP
    {
        MEMBER, AGGREGATE, TYPE,
    }

    internal class OPENTYPENODE : TYPEBASENODE
    {
        internal BASENODE NameNode;
    }
}
