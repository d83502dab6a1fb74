using System.Collections.Generic;

namespace Elcs
{
    internal class LEXDATA
    {
        internal List<POSDATA> Tokens = new List<POSDATA>();
        internal List<int> LineOffsets = new List<int>(), Transitions = new List<int>(), RegionStarts = new List<int>(), RegionEnds = new List<int>();
        internal CWarningMap WarningMap = new CWarningMap();
        internal int TokenCount => Tokens.Count;
        internal POSDATA TokenAt(int index) { return Tokens[index]; }
    }

    internal class LEXDATABLOCK : LEXDATA
    {
        internal void ClearTokens() { Tokens.Clear(); }
        /// <summary>
        /// The Init methods keep the given lists themselves, not copies, so later changes made by
        /// the caller show through here.
        /// </summary>
        internal void InitLineOffsets(List<int> offsets) { LineOffsets = offsets; }
        internal void InitTransition(List<int> transitions) { Transitions = transitions; }
        internal void InitRegion(List<int> starts, List<int> ends) { RegionStarts = starts; RegionEnds = ends; }
        internal void CloneTo(LEXDATA to)
        {
            // The lists are new, but the POSDATA objects and the CWarningMap stay shared with this
            // block, so changing a position in one changes it in the other.
            to.Tokens = new List<POSDATA>(Tokens); to.LineOffsets = new List<int>(LineOffsets); to.Transitions = new List<int>(Transitions);
            to.RegionStarts = new List<int>(RegionStarts); to.RegionEnds = new List<int>(RegionEnds); to.WarningMap = WarningMap;
        }
    }

    // 0-based line and character; -1 when uninitialized. Compares by value.
    internal class POSDATA
    {
        internal int LineIndex = -1, CharIndex = -1;
        internal bool IsUninitialized => LineIndex < 0;
        internal void SetUninitialized() { LineIndex = CharIndex = -1; }
        public static bool operator ==(POSDATA a, POSDATA b)
        {
            if (ReferenceEquals(a, b)) return true;
            return !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.LineIndex == b.LineIndex && a.CharIndex == b.CharIndex;
        }
        public static bool operator !=(POSDATA a, POSDATA b) { return !(a == b); }
        public override bool Equals(object obj) { return this == (obj as POSDATA); }
        public override int GetHashCode() { return (LineIndex << 12) ^ CharIndex; }
    }

    // The #line directives of a file, in line order.
    internal class CLineMap
    {
        internal class Entry { internal int Line, MappedLine; internal string File; internal bool Hidden, Default; }
        internal List<Entry> Entries = new List<Entry>();
        internal void Clear() { Entries.Clear(); }
        internal bool IsEmpty => Entries.Count == 0;
        internal int Map(int line, out string fileName, out bool isHidden, out bool isMapped)
        {
            Entry e = Entries.FindLast(x => x.Line <= line);
            isMapped = e != null && !e.Default && !e.Hidden;
            isHidden = e != null && e.Hidden;
            fileName = isMapped ? e.File : null;
            return isMapped ? e.MappedLine + line - e.Line : line;
        }
    }

    // The #pragma warning directives of a file, in line order (Number 0 = all warnings).
    internal class CWarningMap
    {
        internal class Entry { internal int Line, Number; internal bool Disable; }
        internal List<Entry> Entries = new List<Entry>();
        internal bool IsEmpty => Entries.Count == 0;
        internal bool IsWarningDisabled(int number, int startLine, int endLine)
        {
            bool off = false;
            foreach (Entry e in Entries)
            {
                if (e.Line > startLine) break;
                if (e.Number == 0 || e.Number == number) off = e.Disable;
            }
            return off;
        }
    }
}
