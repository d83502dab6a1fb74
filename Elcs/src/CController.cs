/*
 * Drives one command-line compilation: Run expands the arguments, prints the banner unless /nologo
 * or -nologo appears, and lets the option manager fill an input set. It then creates the compiler
 * and runs Init, AddInputSet and Compile in that order. Diagnostics pass through CreateError,
 * which filters and formats them, and then SubmitError, which counts non-warnings and prints every
 * error; that count decides the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
    internal enum COMPILE_PHASE_ENUM { DECLARETYPES, IMPORTTYPES, DEFINE, PREPARE, CHECKIFACECHANGE, COMPILE, WRITEOUTPUT, WRITEINCFILE }

    internal enum CompilerPhaseEnum
    {
        None, Init, DeclareTypes, ImportTypes, InitPredefTypes, ResolveInheritance, DefineBounds, DefineMembers,
        EvalConstants, Prepare, PostPrepare, CompileMembers
    }

    // Host callbacks of the compilation; this command-line host has none.
    internal class CCompileCallbackForward
    {
    }

    // Runs a compilation from the command line: options, the compiler, and the diagnostics it reports.
    internal class CController
    {
        internal COptionManager OptionManager = new COptionManager();
        internal CNameManager NameManager = new CNameManager();
        internal COMPILER Compiler;
        internal int CountOfReportedErrors, CountOfWarnsReportedAsErrors;
        ConsoleOutput output;
        CompilerCreationFlags flags = CompilerCreationFlags.NONE;

        internal CController(ConsoleOutput output)
        {
            this.output = output;
        }

        internal bool CheckFlags(CompilerCreationFlags flag) { return (flags & flag) != 0; }

        internal void WriteLine(string text) { output.WriteLine(text); }

        // Returns the exit code: 0 when no error was reported.
        internal int Run(string[] args)
        {
            List<string> argList = COptionManager.ExpandArgs(this, args, new HashSet<string>());
            // The check is case-insensitive and runs before option processing, so the banner is
            // printed ahead of any option error.
            if (!argList.Exists(a => a.Length > 1 && (a[0] == '/' || a[0] == '-') && a.Substring(1).ToLowerInvariant() == "nologo"))
                output.PrintBanner();
            CInputSet inputSet = new CInputSet();
            OptionManager.ProcessArgs(this, argList, inputSet);
            // Any option error ends the run with exit code 1 before a compiler exists.
            if (CountOfReportedErrors > 0)
                return 1;
            Compiler = new COMPILER(this, NameManager);
            // The && chain short-circuits, so a later step runs only when every earlier one
            // succeeded; errors reported during Init also stop the chain even if Init returned
            // true. Term(false) runs only on failure.
            bool ok = Compiler.Init() && CountOfReportedErrors == 0 && Compiler.AddInputSet(inputSet) && Compiler.Compile(null);
            if (!ok) Compiler.Term(false);
            return ok && CountOfReportedErrors == 0 ? 0 : 1;
        }

        // A module for the source file, with the /define symbols in its preprocessor table.
        internal CSourceModule GetSourceModule(FileInfo fileInfo, bool genDebugInfo)
        {
            CSourceModule module = new CSourceModule(this);
            module.SourceText = new CSourceText(fileInfo, File.ReadAllText(fileInfo.FullName));
            foreach (string sym in OptionManager.DefineList) module.PreprocessorSymTable.Add(sym);
            return module;
        }

        // False when the warning is not reported (/warn level, /nowarn).
        internal bool CreateError(CSCERRID id, ErrArg[] args, out CError error, bool warnOverride)
        {
            error = null;
            CSCErrorInfoManager manager = CSCErrorInfo.Manager;
            ERRORKIND kind = manager.GetKind(id);
            int number = manager.GetErrorNumber(id);
            // Only warnings are filtered, and warnOverride skips both checks; a level 4 warning
            // with WarningLevel 3 returns false and leaves error null.
            if (kind == ERRORKIND.WARNING && !warnOverride &&
                (manager.GetWarningLevel(id) > OptionManager.WarningLevel || OptionManager.NoWarnList.Contains(number)))
                return false;
            string text;
            Exception excp;
            // When the resource string is missing, the id's enum name becomes the text.
            if (!CResources.GetString(manager.GetResourceNumber(id), out text, out excp))
                text = id.ToString();
            if (args != null && args.Length > 0)
            {
                object[] strs = Array.ConvertAll<ErrArg, object>(args, a => a.Str);
                // A format failure keeps the unformatted text rather than losing the diagnostic.
                try { text = String.Format(text, strs); } catch (FormatException) { }
            }
            error = new CError(id, kind, text);
            // Promotion happens after construction, so WasWarning stays true and SubmitError
            // counts the error as a warning reported as an error.
            if (kind == ERRORKIND.WARNING && (OptionManager.WarnAsError || OptionManager.WarnAsErrorList.Contains(number)))
                error.Kind = ERRORKIND.ERROR;
            return true;
        }

        internal bool CreateError(ERRORKIND kind, string text, out CError error)
        {
            // NONE is stored as ERROR, because a text-only error has no id to choose its kind.
            error = new CError(CSCERRID.Invalid, kind == ERRORKIND.NONE ? ERRORKIND.ERROR : kind, text);
            return true;
        }

        internal bool CreateError(ERRORKIND kind, Exception excp, out CError error)
        {
            return CreateError(kind, excp.Message, out error);
        }

        internal void SubmitError(CError error)
        {
            if (error == null) return;
            // Only non-warnings are counted, so warnings never change the exit code.
            if (error.Kind != ERRORKIND.WARNING)
            {
                CountOfReportedErrors++;
                if (error.WasWarning) CountOfWarnsReportedAsErrors++;
            }
            output.PrintError(error);
        }

        internal void ReportError(CSCERRID id, params ErrArg[] args)
        {
            CError error;
            if (CreateError(id, args, out error, false)) SubmitError(error);
        }

        internal void ReportError(ERRORKIND kind, Exception excp)
        {
            CError error;
            if (CreateError(kind, excp, out error)) SubmitError(error);
        }

        internal void ReportError(ERRORKIND kind, string text)
        {
            CError error;
            if (CreateError(kind, text, out error)) SubmitError(error);
        }

        // Errors of the lexer and parser pass through the compiler, which filters #pragma warning.
        internal void ReportErrors(CErrorContainer errors)
        {
            if (errors == null) return;
            foreach (CError error in errors.Errors)
            {
                // Once a compiler exists, its SubmitError handles each error; before that, errors
                // go straight to this controller.
                if (Compiler != null) Compiler.SubmitError(error); else SubmitError(error);
            }
        }

        internal void OnCatastrophicError(string text)
        {
            // The text is prefixed and reported as a plain error, so it counts toward the exit
            // code.
            ReportError(ERRORKIND.ERROR, "internal compiler error: " + text);
        }
    }
}
