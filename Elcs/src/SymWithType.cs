namespace Elcs
{
    internal class SymWithType
    {
        internal SYM Sym;
        internal AGGTYPESYM AggTypeSym;
        internal bool IsNull => Sym == null;
    }

    internal class MethPropWithType : SymWithType
    {
    }

    internal class MethWithType : MethPropWithType
    {
    }

    internal class PropWithType : MethPropWithType
    {
    }

    internal class FieldWithType : SymWithType
    {
        internal MEMBVARSYM FieldSym => Sym as MEMBVARSYM;
    }

    internal class EventWithType : SymWithType
    {
        internal EVENTSYM EventSym => Sym as EVENTSYM;
    }

    internal class MethPropWithInst : MethPropWithType
    {
        internal TypeArray TypeArguments;
    }

    internal class MethWithInst : MethPropWithInst
    {
        internal METHSYM MethSym => Sym as METHSYM;
    }
}
