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
        internal OPERATOR Op;   // UNOP, BINOP and OP nodes: the operator (SSCLI BASENODE::Op())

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
        ACCESSOR, ALIASNAME, ARRAYINIT, ARRAYTYPE, ARROW, ATTR, ATTRARG, BINOP, BLOCK, BREAK, CALL, CASE, CASELABEL,
        CATCH, CHECKED, CLASS, CONSTVAL, CONTINUE, CTOR, DECLSTMT, DEREF, DO, DOT, DTOR, EMPTYSTMT, ENUMMBR, EXPRSTMT,
        FOR, GENERICNAME, GOTO, IF, IMPLICITTYPE, INDEXER, LABEL, LIST, LOCK, METHOD, NAME, NAMEDTYPE, NEW, NULLABLETYPE, OP,
        OPENNAME, OPENTYPE, OPERATOR, POINTERTYPE, PREDEFINEDTYPE, PROPERTY, RETURN, STRUCT, SWITCH, THROW, TRY, UNOP,
        UNSAFE, VARDECL, WHILE,
    }

    [Flags]
    internal enum NODEFLAGS
    {
        NONE = 0,
        MOD_ABSTRACT = 0x01,
        MOD_OVERRIDE = 0x04,
        MOD_PRIVATE = 0x08,
        MOD_PROTECTED = 0x10,
        MOD_INTERNAL = 0x20,
        MOD_PUBLIC = 0x40,
        // Statement flags share the low bits (each on its own node kind).
        CONST_DECL = 0x01,                      // DECLSTMT: const locals
        GOTO_CASE = 0x01,                       // GOTO: goto case (Arguments the label) / goto default (none)
        UNCHECKED = 0x01,                       // CHECKED: unchecked
        FOR_FOREACH = 0x01, USING_DECL = 0x02,  // FOR: foreach, using statement (Initial a DECLSTMT or an expression)
        TRY_CATCH = 0x01, TRY_FINALLY = 0x02,   // TRY: CatchNode a LIST of CATCH / the finally BLOCK
        // On any argument expression and on PARAMETERNODE.
        PARMMOD_REF = 0x10000, PARMMOD_OUT = 0x20000, PARMMOD_PARAMS = 0x40000,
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
