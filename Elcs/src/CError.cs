/*
 * Defines the error record and its arguments. A CError carries an id, a kind, formatted text and a
 * list of locations, each holding the real position plus an optional #line-mapped file and start;
 * LocationText prefers the mapped pair when it is set. ERRLOC computes a line, column and extent
 * for a syntax node, taking the file from the input symbol or from the namespace node at the
 * tree's root. ErrArg is a tagged value: each constructor sets ErrorArgumentKind and fills only
 * the matching field.
 */
using System;
using System.Collections.Generic;

namespace Elcs
{
    // FATAL stops the compilation (COMPILER.SubmitError throws); NONE lets the error id choose.
    internal enum ERRORKIND { NONE, FATAL, ERROR, WARNING }

    internal enum ERRORCATEGORY { TOKENIZATION, TOPLEVELPARSE }

    internal class CError
    {
        internal class Location
        {
            internal string File, MapFile;
            internal POSDATA Start, End, MapStart;
        }

        internal CSCERRID ErrorID;
        internal ERRORKIND Kind;
        internal bool WasWarning;   // a warning, even when /warnaserror reports it as an error
        internal string Text;
        internal List<Location> Locations = new List<Location>();

        internal CError(CSCERRID id, ERRORKIND kind, string text)
        {
            // WasWarning is fixed here, so changing Kind to ERROR later keeps the original warning
            // status.
            ErrorID = id; Kind = kind; Text = text; WasWarning = kind == ERRORKIND.WARNING;
        }

        internal int LocationCount { get { return Locations.Count; } }

        internal bool AddLocation(string file, POSDATA start, POSDATA end, string mapFile, POSDATA mapStart, POSDATA mapEnd)
        {
            // Every call appends, so locations keep the order they were added and duplicates are
            // kept.
            Locations.Add(new Location { File = file, Start = start, End = end, MapFile = mapFile, MapStart = mapStart });
            return true;
        }

        internal bool GetUnmappedLocationAt(int index, out string file, out POSDATA start, out POSDATA end)
        {
            file = null; start = end = null;
            // An index out of range returns false with file, start and end null.
            if (index < 0 || index >= Locations.Count) return false;
            file = Locations[index].File; start = Locations[index].Start; end = Locations[index].End;
            return true;
        }

        // "file(line,col): " of location index, with #line mapping, or "" with no file.
        internal string LocationText(int index)
        {
            Location loc = Locations[index];
            string file = loc.MapFile ?? loc.File;
            // The mapped start is used only with a mapped file and an initialized start; otherwise
            // the real start is kept even when only the file is mapped.
            POSDATA pos = (loc.MapFile != null && loc.MapStart != null && !loc.MapStart.IsUninitialized) ? loc.MapStart : loc.Start;
            if (String.IsNullOrEmpty(file)) return "";
            if (pos == null || pos.IsUninitialized) return file + ": ";
            // Positions are zero-based, so line index 9 and char index 4 print as file(10,5): .
            return String.Format("{0}({1},{2}): ", file, pos.LineIndex + 1, pos.CharIndex + 1);
        }
    }

    internal class CErrorContainer
    {
        internal List<CError> Errors = new List<CError>();
        /// <summary>
        /// Null errors are ignored, so Count includes only real errors.
        /// </summary>
        internal void Add(CError error) { if (error != null) Errors.Add(error); }
        internal int Count { get { return Errors.Count; } }
    }

    internal class ERRLOC
    {
        internal string SourceFileName, SourceMapFileName;
        /// <summary>
        /// The indexes start at -1 for no position; HasLocation tests only the line.
        /// </summary>
        internal int LineIndex = -1, CharIndex = -1, Extent, MappedLineIndex = -1;
        internal bool HasLocation { get { return LineIndex >= 0; } }

        internal ERRLOC() { }

        internal ERRLOC(INFILESYM infile, bool fullPath)
        {
            // Without FileInfo, the symbol's Name is used as the file name.
            if (infile != null) SourceFileName = infile.FileInfo != null ? IOUtil.SelectFileName(infile.FileInfo, fullPath) : infile.Name;
        }

        internal ERRLOC(INFILESYM infile, BASENODE node, bool fullPath) : this(infile, fullPath)
        {
            // The line is set only when the file has source data, so a symbol without source keeps
            // -1.
            if (infile != null && node != null && infile.SourceData != null) SetLine(infile.SourceData.Module, node);
        }

        // The file is found from the NAMESPACENODE at the top of the tree.
        internal ERRLOC(BSYMMGR symmgr, BASENODE node, bool fullPath)
        {
            BASENODE top = node;
            while (top != null && top.ParentNode != null) top = top.ParentNode;
            NAMESPACENODE nsNode = top as NAMESPACENODE;
            // With no root namespace node or no file info, the location stays empty.
            if (nsNode == null || nsNode.SourceFileInfo == null) return;
            INFILESYM infile = symmgr.FindInfileSym(nsNode.SourceFileInfo.FullName);
            SourceFileName = IOUtil.SelectFileName(nsNode.SourceFileInfo, fullPath);
            // The file name is set even when the symbol lookup fails, but then no line is filled.
            if (infile != null && infile.SourceData != null) SetLine(infile.SourceData.Module, node);
        }

        private void SetLine(CSourceModule module, BASENODE node)
        {
            POSDATA pos = module.GetSingleTokenPos(node.TokenIndex);
            // An unknown token position leaves the location without a line.
            if (pos == null || pos.IsUninitialized) return;
            LineIndex = pos.LineIndex; CharIndex = pos.CharIndex;
            int first, last;
            module.GetTokenExtent(node, out first, out last);
            POSDATA end = module.GetSingleTokenPos(last);
            // The extent runs from the first to the last token on one line and is at least 1:
            // start column 4 and last token column 9 give 6, and a last token on another line
            // gives 1.
            Extent = (end != null && end.LineIndex == LineIndex) ? Math.Max(1, end.CharIndex - CharIndex + 1) : 1;
            string mapFile; bool hidden, mapped;
            int line = LineIndex;
            // A copy of the line is mapped, so LineIndex keeps the physical line; MappedLineIndex
            // and the map file are set only when mapped is true.
            module.MapLocation(ref line, out mapFile, out hidden, out mapped);
            if (mapped) { MappedLineIndex = line; SourceMapFileName = mapFile; }
        }
    }

    internal enum ErrArgKindEnum
    {
        Int, ResNo, SymKind, AggKind, Sym, Name, Str, PredefName, LocNode, NameNode, TypeNode, Ptr,
        SymWithType, MethWithInst
    }

    [Flags]
    internal enum ErrArgFlagsEnum { None = 0, Ref = 1, NoStr = 2, Unique = 4 }

    internal class ErrArg
    {
        internal ErrArgKindEnum ErrorArgumentKind;
        internal ErrArgFlagsEnum ErrorArgumentFlags;
        internal int Int;
        internal ResNo ResNo;
        internal SYMKIND SymKind;
        internal AggKindEnum AggKind;
        internal SYM Sym;
        internal string Name, Str;
        internal PREDEFNAME PredefinedName;
        internal BASENODE BaseNode;
        internal object Ptr;
        internal SymWithType SymWithType;
        internal MethPropWithInst MethPropWithInst;
        /// <summary>
        /// The three node views all read BaseNode; the kind tag tells which role the node plays.
        /// </summary>
        internal BASENODE NameNode { get { return BaseNode; } }
        internal BASENODE TypeNode { get { return BaseNode; } }
        internal BASENODE LocNode { get { return BaseNode; } }

        internal ErrArg() { }
        internal ErrArg(string str) { ErrorArgumentKind = ErrArgKindEnum.Str; Str = str; }
        internal ErrArg(int n) { ErrorArgumentKind = ErrArgKindEnum.Int; Int = n; }
        internal ErrArg(ResNo resNo) { ErrorArgumentKind = ErrArgKindEnum.ResNo; ResNo = resNo; }
        internal ErrArg(SYMKIND sk) { ErrorArgumentKind = ErrArgKindEnum.SymKind; SymKind = sk; }
        internal ErrArg(AggKindEnum ak) { ErrorArgumentKind = ErrArgKindEnum.AggKind; AggKind = ak; }
        internal ErrArg(PREDEFNAME pn) { ErrorArgumentKind = ErrArgKindEnum.PredefName; PredefinedName = pn; }
        internal ErrArg(SYM sym) : this(sym, ErrArgFlagsEnum.None) { }
        internal ErrArg(SYM sym, ErrArgFlagsEnum flags) { ErrorArgumentKind = ErrArgKindEnum.Sym; Sym = sym; ErrorArgumentFlags = flags; }
        internal ErrArg(SymWithType swt) { ErrorArgumentKind = ErrArgKindEnum.SymWithType; SymWithType = swt; }
        internal ErrArg(MethPropWithInst mwi) { ErrorArgumentKind = ErrArgKindEnum.MethWithInst; MethPropWithInst = mwi; }
        internal ErrArg(BASENODE node, ErrArgKindEnum kind) { ErrorArgumentKind = kind; BaseNode = node; }
    }

    // An argument whose symbol or node also adds its location to the error.
    internal class ErrArgRef : ErrArg
    {
        internal ErrArgRef(string str) : base(str) { ErrorArgumentFlags = ErrArgFlagsEnum.Ref; }
        internal ErrArgRef(SYM sym) : base(sym, ErrArgFlagsEnum.Ref) { }
    }

    internal class ErrArgNameNode : ErrArg
    {
        internal ErrArgNameNode(BASENODE node) : base(node, ErrArgKindEnum.NameNode) { }
    }

    // Thrown by COMPILER.ThrowFatalException to stop the compilation.
    internal class CSException : Exception
    {
        internal CSException() : base("fatal error") { }
    }

    internal class LogicError : Exception
    {
        internal LogicError(string message) : base(message) { }
    }
}
