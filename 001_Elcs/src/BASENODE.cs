using System;
using System.Collections.Generic;

namespace Elcs
{
    internal class BASENODE
    {
        internal NODEKIND Kind;
        internal NODEFLAGS Flags;
        internal BASENODE ParentNode, NextNode, PrevNode;
        internal int TokenIndex = -1;

        internal virtual BASENODE GetParent() { return ParentNode; }

        internal bool IsStatement => this is STATEMENTNODE;
        internal bool InGroup(NODEGROUP group) { return group == NODEGROUP.MEMBER && this is MEMBERNODE; }
        // alias::name is a DOT whose left side is an ALIASNAME.
        internal bool IsDoubleColon => Kind == NODEKIND.DOT && AsDOT.Operand1 != null && AsDOT.Operand1.Kind == NODEKIND.ALIASNAME;

        internal BINOPNODE AsANYBINOP => this as BINOPNODE;
        internal BINOPNODE AsDOT => Kind == NODEKIND.DOT ? this as BINOPNODE : null;
        internal NAMENODE AsANYNAME => this as NAMENODE;
        internal NAMENODE AsSingleName => (Kind == NODEKIND.NAME || Kind == NODEKIND.ALIASNAME) ? this as NAMENODE : null;
        internal METHODBASENODE AsANYMETHOD => this as METHODBASENODE;
        internal PROPERTYNODE AsANYPROPERTY => this as PROPERTYNODE;
        internal TYPEBASENODE AsTYPEBASE => this as TYPEBASENODE;
        internal FIELDNODE asANYFIELD() { return this as FIELDNODE; }

        // The key that identifies a declaration node (XML doc comments, partial types).
        internal bool BuildKey(CNameManager nameManager, bool includeParent, bool includeGenerics, out string key) { throw new NotImplementedException(); }
    }

    internal enum NODEKIND
    {
        ACCESSOR, ALIASNAME, ANONBLOCK, ARRAYINIT, ARRAYTYPE, ARROW, ATTR, ATTRARG, ATTRDECL, BINOP, BLOCK, BREAK, CALL, CASE,
        CASELABEL, CATCH, CHECKED, CLASS, CONST, CONSTRAINT, CONSTVAL, CONTINUE, CTOR, DECLSTMT, DELEGATE, DEREF, DO, DOT,
        DTOR, EMPTYSTMT, ENUM, ENUMMBR, EXPRSTMT, FIELD, FOR, FROMCLAUSE, FROMCLAUSE2, GENERICNAME, GOTO, GROUPCLAUSE, IF,
        IMPLICITTYPE, INDEXER, INTERFACE, JOINCLAUSE, LABEL, LAMBDAEXPR, LETCLAUSE, LIST, LOCK, METHOD, NAME, NAMEDTYPE,
        NAMESPACE, NESTEDTYPE, NEW, NULLABLETYPE, OP, OPENNAME, OPENTYPE, OPERATOR, ORDERBYCLAUSE, PARAMETER,
        PARTIALMEMBER, POINTERTYPE, PREDEFINEDTYPE, PROPERTY, QUERYCONTINUATION, QUERYEXPR, RETURN, SELECTCLAUSE, STRUCT,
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
        MOD_ACCESSMODIFIERS = MOD_PRIVATE | MOD_PROTECTED | MOD_INTERNAL | MOD_PUBLIC,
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
        ANON_NOPARAMS = 0x10000,            // ANONBLOCK: "delegate { }" without a parameter list
        FIXED_BUFFER = 0x20000,             // FIELD: fixed size buffers
    }

    internal enum NODEGROUP
    {
        MEMBER,
    }

    internal class OPENTYPENODE : TYPEBASENODE
    {
        internal BASENODE NameNode;
    }
}
