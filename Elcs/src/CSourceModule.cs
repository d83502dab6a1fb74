/*
 * Holds one source file's parse state and its diagnostics. ParseTopLevel lexes and parses only on
 * the first call and caches the tree for later calls. ErrorAt records each error into the
 * container for its category, dropping repeats at the same position and attaching #line-mapped
 * locations. GetErrors hands a container's errors out and leaves it empty. CSourceData and
 * CSourceText are small holders that point at the module and at the file's text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
    // The lexer/parser state of one source file: ParseTopLevel lexes (with the preprocessor) and parses it;
    // ParseInteriorNode parses a method body again on demand, without its errors.
    internal class CSourceModule : CSourceModuleBase
    {
        /// <summary>
        /// There is one container per error category, indexed by the category's int value; the
        /// array holds exactly two.
        /// </summary>
        readonly CErrorContainer[] errors = { new CErrorContainer(), new CErrorContainer() };
        /// <summary>
        /// Holds "id line col" keys of errors already recorded. Category is not part of the key.
        /// </summary>
        readonly HashSet<string> reported = new HashSet<string>();
        bool parsed;
        /// <summary>
        /// Starts as TOKENIZATION and becomes TOPLEVELPARSE once lexing has finished.
        /// </summary>
        internal ERRORCATEGORY Category = ERRORCATEGORY.TOKENIZATION;

        internal override CSourceModule SourceModule => this;
        /// <summary>
        /// Clone returns this same instance, so every clone shares this module's state.
        /// </summary>
        internal override CSourceModuleBase Clone(CSourceData pData) { return this; }
        internal CSourceModule(CController cntr) : base(cntr) { }
        /// <summary>
        /// The create argument is ignored, and each call makes a new wrapper around this module.
        /// </summary>
        internal CSourceData GetSourceData(bool create) { return new CSourceData(this); }

        // The errors of a category found so far; each is handed out once.
        internal override CErrorContainer GetErrors(CSourceData pData, ERRORCATEGORY iCategory)
        {
            // The container is swapped for an empty one before filtering, so a later call returns
            // only errors added since. Errors whose warnings are disabled are dropped, not kept
            // for later.
            CErrorContainer found = errors[(int)iCategory], kept = new CErrorContainer();
            errors[(int)iCategory] = new CErrorContainer();
            foreach (CError e in found.Errors)
                if (!IsWarningDisabled(e)) kept.Add(e);
            return kept;
        }

        internal override bool ParseTopLevel(CSourceData pData, out BASENODE ppNode, bool fCreateParseDiffs)
        {
            if (!parsed)
            {
                // The flag is set before lexing, so every later call returns the cached
                // treeTopNode without lexing again.
                parsed = true;
                new CLexer(this, SourceText.Text).Lex();
                Category = ERRORCATEGORY.TOPLEVELPARSE;
                parser = new CParser(this);
                treeTopNode = parser.ParseSourceModule();
            }
            ppNode = treeTopNode;
            return ppNode != null;
        }

        // With its #line mapping.
        internal void ErrorAt(ERRORCATEGORY category, CSCERRID id, int line, int col, int endLine, int endCol, params string[] args)
        {
            // An error with the same id, line and column is recorded only once, even if its end
            // position, arguments or category differ.
            if (!reported.Add((int)id + " " + line + " " + col)) return;
            CError error;
            if (!Controller.CreateError(id, Array.ConvertAll(args, a => new ErrArg(a)), out error, false)) return;
            string file = IOUtil.SelectFileName(SourceFileInfo, OptionManager.FullPaths), mapFile;
            bool hidden, mapped;
            // The line is mapped through the #line table, which gives the target file name and
            // whether a mapping applied.
            int mapLine = LineMap.Map(line, out mapFile, out hidden, out mapped);
            POSDATA start = new POSDATA { LineIndex = line, CharIndex = col }, end = new POSDATA { LineIndex = endLine, CharIndex = endCol };
            if (mapped)
                error.AddLocation(file, start, end, mapFile, new POSDATA { LineIndex = mapLine, CharIndex = col },
                    new POSDATA { LineIndex = mapLine + endLine - line, CharIndex = endCol });
            else
                error.AddLocation(file, start, end, null, new POSDATA(), new POSDATA());
            // The error is stored under the category passed in, not under the Category field.
            errors[(int)category].Add(error);
        }
    }

    internal class CSourceData
    {
        internal CSourceModule Module;
        internal CSourceData(CSourceModule module) { Module = module; }
        internal bool ParseTopLevel(out BASENODE node) { return Module.ParseTopLevel(this, out node, false); }
        internal CErrorContainer GetErrors(ERRORCATEGORY category) { return Module.GetErrors(this, category); }
    }

    internal class CSourceText
    {
        internal FileInfo SourceFileInfo;
        internal string Text;
        internal CSourceText(FileInfo fileInfo, string text) { SourceFileInfo = fileInfo; Text = text; }
    }
}
