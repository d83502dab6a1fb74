/*
 * Member group node with the looked-up name and its source node, type arguments, receiver, parent
 * type and symbol kind.
 */
namespace Elcs
{
    internal class EXPRMEMGRP : EXPR
    {
        internal BASENODE NameNode;
        internal string Name;
        internal TypeArray TypeArguments;
        internal SYMKIND SymKind;
        internal TYPESYM ParentTypeSym;
        internal METHPROPSYM MethPropSym;
        internal EXPR ObjectExpr;
        internal TypeArray ContainingTypeArray;

    }
}
