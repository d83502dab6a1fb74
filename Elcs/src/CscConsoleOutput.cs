/*
 * Console output for the C# compiler: error prefix "CS", a fixed banner text, and a width read
 * from the system console.
 */
using System;
using System. Reflection;

namespace Elcs
{
    internal class CscConsoleOutput : ConsoleOutput
    {
        internal override int ConsoleWidth
        {
            // Reads System.Console directly instead of going through the IConsole passed to the
            // constructor.
            get { return Console.WindowWidth; }
        }

        internal CscConsoleOutput(IConsole cons)
            : base(cons)
        {
            errorPrefix = "CS";
        }

        internal override void PrintBanner()
        {
            string langVersion = "2.0.0001";
            Version version = Environment.Version;
            PrintInternal("Microsoft (R) Shared Source CLI C# Compiler version ", false);
            PrintInternal(langVersion, true);
            // Shows only the major and minor parts of the running runtime's version, e.g.
            // 4.0.30319.42000 prints "4.0".
            PrintInternal(string.Format("for Microsoft (R) .NET Framework version {0}.{1}", version.Major, version.Minor), true);
            PrintInternal("Copyright (C) Microsoft Corporation. All rights reserved.", true);
            WriteLine();
        }

    }
}
