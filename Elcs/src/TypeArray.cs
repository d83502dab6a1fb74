using System;
using System.Collections.Generic;

namespace Elcs
{
    // Arrays made by BSYMMGR.AllocParams are shared, so equal arrays are the same object.
    internal class TypeArray
    {
        internal readonly List<TYPESYM> List;
        internal AggStateEnum AggState;

        internal TypeArray() { List = new List<TYPESYM>(); }
        internal TypeArray(IEnumerable<TYPESYM> types) { List = new List<TYPESYM>(types); }

        internal int Count => List.Count;
        internal TYPESYM this[int i] => List[i];
        internal static int Size(TypeArray ta) => ta == null ? 0 : ta.Count;
    }

    internal class SubstContext
    {
        internal TypeArray ClassTypes, MethodTypes;
        internal SubstTypeFlagsEnum Flags;

        internal SubstContext(AGGTYPESYM ats, TypeArray methodTypes, SubstTypeFlagsEnum flags)
        {
            ClassTypes = ats?.AllTypeArguments;
            MethodTypes = methodTypes;
            Flags = flags;
        }

        internal bool FNop() => TypeArray.Size(ClassTypes) == 0 && TypeArray.Size(MethodTypes) == 0;
    }

    [Flags]
    internal enum SubstTypeFlagsEnum
    {
        NormNone = 0,
    }
}
