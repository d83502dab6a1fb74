using System;
using System.Collections.Generic;

namespace Elcs
{
    // The lazily parsed body of a method or accessor.
    internal abstract class CInteriorNode
    {
        internal CSourceModuleBase Module;
        internal BASENODE ContainerNode;
        internal CInteriorNode(CSourceModuleBase module, BASENODE container) { Module = module; ContainerNode = container; }
    }

    internal class CInteriorTree
    {
        internal static CInteriorTree CreateInstance(CSourceData src, BASENODE node) { throw new NotImplementedException(); }
    }

    internal class CNodeDictionary : Dictionary<string, NODECHAIN>
    {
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
