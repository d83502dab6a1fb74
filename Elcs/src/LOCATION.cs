/*
 * Locations form a stack linked through PreviousLocation. Each kind answers for what it holds, and
 * the base class passes every other question to the location below, so the innermost file, node or
 * symbol wins.
 */
namespace Elcs
{
    // What the compiler is working on, kept as a stack (COMPILER.SetLocation/PopLocation).
    internal abstract class LOCATION
    {
        internal LOCATION PreviousLocation;
        internal virtual INFILESYM GetFile() { return PreviousLocation != null ? PreviousLocation.GetFile() : null; }
        internal virtual BASENODE GetNode() { return PreviousLocation != null ? PreviousLocation.GetNode() : null; }
        internal virtual SYM GetSymbol() { return PreviousLocation != null ? PreviousLocation.GetSymbol() : null; }
    }

    internal class FILELOCATION : LOCATION
    {
        INFILESYM file;
        internal FILELOCATION(INFILESYM file) { this.file = file; }
        internal override INFILESYM GetFile() { return file; }
        /// <summary>
        /// A file location ends the chain for nodes and symbols, so none from the locations below
        /// it leak through.
        /// </summary>
        internal override BASENODE GetNode() { return null; }
        internal override SYM GetSymbol() { return null; }
    }

    internal class NODELOCATION : LOCATION
    {
        BASENODE node;
        internal NODELOCATION(BASENODE node) { this.node = node; }
        internal override BASENODE GetNode() { return node; }
    }

    internal class STAGELOCATION : LOCATION
    {
        internal STAGELOCATION(COMPILER.STAGE stage) { }
    }

    internal class SYMLOCATION : LOCATION
    {
        SYM sym;
        internal SYMLOCATION(SYM sym) { this.sym = sym; }
        internal override SYM GetSymbol() { return sym; }
        /// <summary>
        /// The file comes from the symbol itself; the locations below are asked only when the
        /// symbol is null.
        /// </summary>
        internal override INFILESYM GetFile() { return sym != null ? sym.GetSomeInputFile() : base.GetFile(); }
    }
}
