using System;
using System.Collections.Generic;

namespace Elcs
{
    // A member symbol together with the (instantiated) type it is found in.
    internal class SymWithType
    {
        internal SYM Sym;
        internal AGGTYPESYM AggTypeSym;
        internal bool IsNull => Sym == null;

        internal void Set(SYM sym, AGGTYPESYM ats) { Sym = sym; AggTypeSym = ats; }
        internal void Clear() { Set(null, null); }
        internal bool Equals(SymWithType other) => other != null && Sym == other.Sym && AggTypeSym == other.AggTypeSym;
    }

    internal class MethPropWithType : SymWithType
    {
        internal METHPROPSYM MethPropSym => Sym as METHPROPSYM;
    }

    internal class MethWithType : MethPropWithType
    {
        internal METHSYM MethSym => Sym as METHSYM;
    }

    internal class PropWithType : MethPropWithType
    {
        internal PROPSYM PropSym => Sym as PROPSYM;
    }

    internal class FieldWithType : SymWithType
    {
        internal MEMBVARSYM FieldSym => Sym as MEMBVARSYM;
    }

    internal class EventWithType : SymWithType
    {
        internal EVENTSYM EventSym => Sym as EVENTSYM;
    }

    // A method or property with its method type arguments as well.
    internal class MethPropWithInst : MethPropWithType
    {
        internal TypeArray TypeArguments;

        internal void Set(SYM sym, AGGTYPESYM ats, TypeArray typeArgs) { Set(sym, ats); TypeArguments = typeArgs; }
    }

    internal class MethWithInst : MethPropWithInst
    {
        internal METHSYM MethSym => Sym as METHSYM;
    }
}
