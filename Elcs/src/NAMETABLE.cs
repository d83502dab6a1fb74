using System.Collections.Generic;

namespace Elcs
{
    // The set of defined (preprocessor or conditional) symbols.
    internal class NAMETABLE : HashSet<string>
    {
        internal bool IsDefined(string name) { return Contains(name); }
        internal void ClearAll() { Clear(); }
    }
}
