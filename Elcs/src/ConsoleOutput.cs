/*
 * Formats compiler output onto an abstract console. IConsole supplies the width and the writes,
 * and ConsoleOutput prints the version banner and each diagnostic as whole lines.
 */
using System;

namespace Elcs
{
    internal interface IConsole
    {
        int Width { get; }
        void Write(string str);
        void WriteLine();
        void WriteLine(string str);
    }

    // Writes the banner, messages and diagnostics. Lines are written whole, whatever ConsoleWidth says
    // (it is 0 under Mono without a terminal).
    internal abstract class ConsoleOutput
    {
        protected IConsole console;
        protected string errorPrefix = "";

        internal ConsoleOutput(IConsole cons)
        {
            console = cons;
        }

        internal virtual int ConsoleWidth
        {
            get { return console.Width; }
        }

        internal virtual void PrintBanner()
        {
            // The banner text is this assembly's own name followed by its version number.
            System.Reflection.AssemblyName name = typeof(ConsoleOutput).Assembly.GetName();
            PrintInternal(name.Name + " version " + name.Version, true);
            WriteLine();
        }

        protected void PrintInternal(string text, bool newLine)
        {
            if (newLine) console.WriteLine(text); else console.Write(text);
        }

        internal void WriteLine() { console.WriteLine(); }
        internal void WriteLine(string text) { console.WriteLine(text); }

        // file(line,col): error CS0006: text, then a line for each related location.
        internal void PrintError(CError error)
        {
            // The first location supplies the line's prefix, and it is empty when the error has
            // none.
            string where = error.LocationCount > 0 ? error.LocationText(0) : "";
            string kind = error.Kind == ERRORKIND.WARNING ? "warning" : error.Kind == ERRORKIND.FATAL ? "fatal error" : "error";
            // The number is zero-padded to four digits after errorPrefix: with prefix "CS" and
            // number 6 this gives " CS0006". Errors whose ID is Invalid get no code at all.
            string code = error.ErrorID == CSCERRID.Invalid ? "" : String.Format(" {0}{1:D4}", errorPrefix, CSCErrorInfo.Manager.GetErrorNumber(error.ErrorID));
            WriteLine(String.Format("{0}{1}{2}: {3}", where, kind, code, error.Text));
            // Each further location gets its own line, and empty location texts are skipped.
            for (int i = 1; i < error.LocationCount; i++)
            {
                string related = error.LocationText(i);
                // Only warnings say "warning)"; fatal errors and errors both end with "error)".
                if (related.Length > 0)
                    WriteLine(related + "(Location of symbol related to previous " + (error.Kind == ERRORKIND.WARNING ? "warning)" : "error)"));
            }
        }
    }
}
