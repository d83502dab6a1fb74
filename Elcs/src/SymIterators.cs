using System.Collections.Generic;
using System.Linq;

namespace Elcs
{
    // Reset returns the first symbol, Next the following one; both leave it in Current (null at the end).
    internal class SymIterator<T> where T : SYM
    {
        IEnumerator<T> e;
        internal T Current { get; private set; }
        protected T Start(IEnumerable<T> seq) { e = seq.GetEnumerator(); return Next(); }
        internal T Next() => Current = (e != null && e.MoveNext()) ? e.Current : null;

        internal static IEnumerable<U> Children<U>(PARENTSYM p) where U : SYM
        {
            for (SYM s = p?.FirstChildSym; s != null; s = s.NextSym) if (s is U) yield return (U)s;
        }
    }

    // The aggregates declared in a source file, nested ones included; each once (at its first declaration).
    internal class AggIterator : SymIterator<AGGSYM>
    {
        internal AGGSYM Reset(INFILESYM infile) => Start(Walk(infile.RootNsDeclSym));

        static IEnumerable<AGGSYM> Walk(DECLSYM decl)
        {
            foreach (DECLSYM d in Children<DECLSYM>(decl))
            {
                AGGDECLSYM ad = d as AGGDECLSYM;
                if (ad != null && ad.IsFirst) yield return ad.AggSym;
                foreach (AGGSYM agg in Walk(d)) yield return agg;
            }
        }
    }

    internal class InFileIterator : SymIterator<INFILESYM>
    {
        internal INFILESYM Reset(OUTFILESYM outfile) => Start(Children<INFILESYM>(outfile));
    }

    // The output files built from sources (not the metadata root nor separate resources).
    internal class SourceOutFileIterator : SymIterator<OUTFILESYM>
    {
        internal OUTFILESYM Reset(COMPILER compiler) => Start(OutFiles(compiler));

        internal static IEnumerable<OUTFILESYM> OutFiles(COMPILER compiler)
        {
            for (OUTFILESYM o = compiler.GetFirstOutFile(); o != null; o = o.NextOutputFile())
                if (o != compiler.MainSymbolManager.MetadataFileRootSym && !o.IsResource) yield return o;
        }
    }

    internal class SourceFileIterator : SymIterator<INFILESYM>
    {
        internal INFILESYM Reset(COMPILER compiler) => Start(SourceOutFileIterator.OutFiles(compiler).SelectMany(o => Children<INFILESYM>(o)));
    }
}
