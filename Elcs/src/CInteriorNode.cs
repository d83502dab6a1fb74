/*
 * Gives a method or accessor node access to its body block, parsing the body on demand when the
 * parser has not built it yet. The parse runs under the module's StateLock, so only one thread
 * parses a module at a time. The remaining types are small helpers: a string-keyed map of node
 * chains, a chain link with a global ordinal, and a key/node pair.
 */
using System;
using System.Collections.Generic;

namespace Elcs
{
    // The body of a method or accessor (CPrimaryInteriorNode in Secondary.cs).
    internal abstract class CInteriorNode
    {
        internal CSourceModuleBase Module;
        internal CInteriorNode(CSourceModuleBase module, BASENODE container) { Module = module; }
    }

    internal class CInteriorTree
    {
        internal BASENODE Node;
        /// <summary>
        /// Accessors keep their body on ACCESSORNODE; every other kind is read through AsANYMETHOD,
        /// so Node must be one of these kinds or this throws.
        /// </summary>
        internal BLOCKNODE BodyNode => Node.Kind == NODEKIND.ACCESSOR ? (Node as ACCESSORNODE).BodyNode : Node.AsANYMETHOD.BodyNode;

        internal static CInteriorTree CreateInstance(CSourceData src, BASENODE node)
        {
            CInteriorTree tree = new CInteriorTree { Node = node };
            // A null body means its parse was put off; ParseInteriorNode is expected to fill it in
            // on the same node, which BodyNode then reads.
            if (tree.BodyNode == null)
                lock (src.Module.StateLock) src.Module.ParseInteriorNode(node);
            return tree;
        }
    }

    internal class CNodeDictionary : Dictionary<string, NODECHAIN>
    {
        /// <summary>
        /// Returns false and a null chain when the key is absent, rather than throwing.
        /// </summary>
        internal bool Find(string key, out NODECHAIN chain) { return TryGetValue(key, out chain); }
    }

    internal class NODECHAIN
    {
        internal int GlobalOrdinalIndex;
        internal NODECHAIN Next;
    }

    internal class KEYEDNODE
    {
        internal string Key;
        internal BASENODE Node;
    }

    [Flags]
    internal enum ExtentFlags
    {
        FULL = 0,
    }
}
