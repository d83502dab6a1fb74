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
        ACCESSOR, ALIASNAME, ARRAYTYPE, CLASS, CONST, CTOR, DOT, DTOR, ENUMMBR, GENERICNAME, INDEXER, LIST, METHOD, NAME,
        NAMEDTYPE, NULLABLETYPE, OPENNAME, OPENTYPE, OPERATOR, POINTERTYPE, PREDEFINEDTYPE, PROPERTY, STRUCT, VARDECL,
    }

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
        PARMMOD_REF = 0x10000,          // on a PARAMETERNODE
        PARMMOD_OUT = 0x20000,
        PARMMOD_PARAMS = 0x40000,
        MEMBER_EVENT = 0x80000,         // on the FIELDNODE or PROPERTYNODE of an event
        CONSTRAINT_REFTYPE = 0x100000,  // on a CONSTRAINTNODE: class, struct, new()
        CONSTRAINT_VALTYPE = 0x200000,
        CONSTRAINT_NEWABLE = 0x400000,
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
