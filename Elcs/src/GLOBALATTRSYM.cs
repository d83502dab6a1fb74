using System;

namespace Elcs
{
    // Symbol for a global (assembly or module level) attribute.
    class GLOBALATTRSYM : SYM
    {
        /// <summary>
        /// Which element (assembly or module) the attribute applies to.
        /// </summary>
        internal AttributeTargets ElementKind;
        internal BASENODE ParseTreeNode;
        internal string AttributeName;
        internal object[] PositionalArguments;
        /// <summary>
        /// Global attributes form a singly linked list through this field.
        /// </summary>
        internal GLOBALATTRSYM NextAttributeSym;
    } // class GLOBALATTRSYM
} // namespace Elcs
