/*
 * Finds the members a name denotes in a type. SearchTypes yields the types to look in, most
 * derived first, and Lookup walks each one, filtering by kind mask, user-callability and
 * accessibility. Methods and indexers collect across the whole chain unless a member of the same
 * signature is already held, while any other kind stops the walk. Results and DeclTypes grow in
 * step, one slot per member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs {
[Flags]
internal enum MemLookFlags
{
    None = 0,
    NoBases = 1,        // constructors: the type itself only
    Special = 2,        // operators and accessors too (found by their metadata names)
}

// The members of a name in a type and its bases (SSCLI MemberLookup): methods and indexers from every type up the
// chain, a member hiding a base one of the same signature; any other kind ends the search. DeclTypes: the type that
// declares each slot, for the "most derived" rule of overloads.
internal class MemberLookup
{
    internal List<SymWithType> Results = new List<SymWithType>();
    internal List<AGGTYPESYM> DeclTypes = new List<AGGTYPESYM>();
    internal SYM Inaccessible;

    /// <summary>
    /// Lookup adds a non-method only to an empty list and then returns, so in a fresh lookup the
    /// first result decides the kind of the whole list.
    /// </summary>
    internal SYM First => Results.Count > 0 ? Results[0].Sym : null;
    internal bool IsMethodGroup => First is METHSYM || (First as PROPSYM)?.IsIndexer == true;

    /// <summary>
    /// Results are not cleared first, so a second call on the same instance adds to what the first
    /// call found.
    /// </summary>
    internal bool Lookup(COMPILER c, TYPESYM type, string name, AGGSYM context, SYMBMASK mask, MemLookFlags flags)
    {
        BSYMMGR sm = c.MainSymbolManager;
        foreach (AGGTYPESYM ats in SearchTypes(c, type, (flags & MemLookFlags.NoBases) != 0))
        {
            AGGSYM agg = ats.GetAggregate();
            c.EnsureState(agg, AggStateEnum.Prepared);
            bool hadGroup = Results.Count > 0;
            for (SYM sym = sm.LookupAggMember(name, agg, mask); sym != null; sym = sym.NextSameNameSym)
            {
                // The same-name chain can reach symbols of other parents; the parent test keeps
                // only members declared in this aggregate.
                if ((sym.Mask & mask) == 0 || sym.ParentSym != agg) continue;
                METHSYM meth = sym as METHSYM;
                if (meth != null && (flags & MemLookFlags.Special) == 0 && !meth.IsUserCallable()) continue;
                // Only the first member dropped for access is kept in Inaccessible.
                if (!c.ClsDeclRec.TypeBinder.CheckAccess(sym, context)) { Inaccessible = Inaccessible ?? sym; continue; }
                bool group = meth != null || (sym as PROPSYM)?.IsIndexer == true;
                if (!group)
                {
                    // Once a more derived type has supplied methods, a non-method here is hidden
                    // and skipped while the walk goes on. Otherwise it stops the search and
                    // becomes the sole result if nothing was found yet.
                    if (hadGroup) continue;       // hidden by the methods of a derived type
                    if (Results.Count == 0) { Results.Add(Swt(sym, ats)); DeclTypes.Add(ats); }
                    return true;
                }
                int hidden = FindSameSignature(c, sym as METHPROPSYM, ats);
                if (hidden >= 0)
                {
                    if ((Results[hidden].Sym as METHPROPSYM).IsOverride) DeclTypes[hidden] = ats;
                    continue;
                }
                Results.Add(Swt(sym, ats));
                DeclTypes.Add(ats);
            }
        }
        return Results.Count > 0;
    }

    static SymWithType Swt(SYM sym, AGGTYPESYM ats) => new SymWithType { Sym = sym, AggTypeSym = ats };

    int FindSameSignature(COMPILER c, METHPROPSYM mps, AGGTYPESYM ats)
    {
        // Parameter types are substituted through each member's own containing type, so a member
        // of a generic base is compared in terms of its type arguments. Kind and method
        // type-parameter count must also match. Return types count only for conversion operators,
        // which may differ by return type alone.
        TypeArray pars = c.MainSymbolManager.SubstTypeArray(mps.ParameterTypes, ats);
        for (int i = 0; i < Results.Count; i++)
        {
            METHPROPSYM r = Results[i].Sym as METHPROPSYM;
            if (r == null || r.Kind != mps.Kind || TypeArray.Size((r as METHSYM)?.TypeVariables) != TypeArray.Size((mps as METHSYM)?.TypeVariables)) continue;
            if (SameTypes(c.MainSymbolManager.SubstTypeArray(r.ParameterTypes, Results[i].AggTypeSym), pars) && (r.ReturnTypeSym == mps.ReturnTypeSym || (mps as METHSYM)?.IsConversionOperator != true)) return i;
        }
        return -1;
    }

    internal static bool SameTypes(TypeArray a, TypeArray b)
    {
        if (TypeArray.Size(a) != TypeArray.Size(b)) return false;
        for (int i = 0; i < TypeArray.Size(a); i++) if (a[i] != b[i]) return false;
        return true;
    }

    // The types searched, most derived first (an interface before its bases: its members hide theirs).
    internal static IEnumerable<AGGTYPESYM> SearchTypes(COMPILER c, TYPESYM type, bool noBases)
    {
        AGGTYPESYM obj = c.GetReqPredefType(PREDEFTYPE.OBJECT, false);
        switch (type)
        {
            case AGGTYPESYM ats:
                if (noBases) { yield return ats; yield break; }
                c.EnsureState(ats, AggStateEnum.Prepared);
                if (ats.IsInterfaceType())
                {
                    yield return ats;
                    // Interfaces are sorted by how many interfaces each has, most first, so an
                    // interface comes before its own bases. For I3 whose interfaces are I2 and I1,
                    // where I2 has I1, the order is I3, I2, I1, then object. The sort is stable,
                    // so ties keep GetIfacesAll's order.
                    foreach (TYPESYM i in ats.GetIfacesAll().List.OrderByDescending(x => (x as AGGTYPESYM)?.GetIfacesAll().Count)) yield return i as AGGTYPESYM;
                    yield return obj;
                    yield break;
                }
                for (AGGTYPESYM t = ats; t != null; t = t.GetBaseClass()) yield return t;
                yield break;
            case ARRAYSYM _:
                foreach (AGGTYPESYM t in SearchTypes(c, c.GetReqPredefType(PREDEFTYPE.ARRAY, true), noBases)) yield return t;
                yield break;
            case NUBSYM nub:
                AGGTYPESYM nats = nub.GetAggTypeSym();
                if (nats != null) foreach (AGGTYPESYM t in SearchTypes(c, nats, noBases)) yield return t;
                yield break;
            case TYVARSYM tv:
                // A type parameter searches its base class chain, or object's when it has none,
                // then each interface in AllInterfaces. Pointers and other kinds yield nothing.
                foreach (AGGTYPESYM t in SearchTypes(c, tv.BaseClassSym ?? obj, noBases)) yield return t;
                for (int i = 0; i < TypeArray.Size(tv.AllInterfaces); i++) yield return tv.AllInterfaces[i] as AGGTYPESYM;
                yield break;
        }
    }
}
}
