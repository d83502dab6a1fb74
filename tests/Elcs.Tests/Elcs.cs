using System;
using System.Diagnostics;
using System.IO;

namespace Elcs.Tests
{
    // Runs the built elcs.exe, and what it builds, under mono in a temp folder of the test's own.
    public sealed class Elcs : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "elcs-" + Guid.NewGuid().ToString("N"));

        public Elcs() { Directory.CreateDirectory(Dir); }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }

        static string ExePath()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string bin = Path.Combine(d.FullName, "Elcs", "bin");
                if (Directory.Exists(bin))
                    foreach (string exe in Directory.GetFiles(bin, "elcs.exe", SearchOption.AllDirectories)) return exe;
            }
            throw new FileNotFoundException("elcs.exe: build Elcs/Elcs.csproj first");
        }

        public string Write(string name, string text) { File.WriteAllText(Path.Combine(Dir, name), text); return name; }

        // Runs "mono program args" in Dir; returns the exit code and what it printed.
        public int Run(string program, string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + program + "\" " + args)
            { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEndAsync().Result;
                output = p.StandardOutput.ReadToEnd() + err;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public int Compile(string args, out string output) { return Run(ExePath(), args, out output); }

        // Compiles with /nologo, expecting the exit code; returns what elcs printed.
        public string Build(string args, int exit = 0) { string o; Xunit.Assert.Equal(exit, Compile("/nologo " + args, out o)); return o; }

        // Runs a program that elcs wrote in Dir; it must end with 0.
        public string RunExe(string exe) { string o; Xunit.Assert.Equal(0, Run(Path.Combine(Dir, exe), "", out o)); return o.Replace("\r", ""); }

        // Compiles source as a.cs (/nologo and options) in a folder of its own; returns what elcs printed.
        public static string Compile(string source, out int exit, string options = "")
        {
            using (Elcs e = new Elcs()) { string o; exit = e.Compile("/nologo " + options + " " + e.Write("a.cs", source), out o); return o; }
        }

        // A class P with M(int) and a Main that holds body.
        public static string InMain(string body) { return "class P {\n    static void M(int a) { }\n    static void Main() { " + body + " }\n}\n"; }

        // Compiles source as a.cs, which must succeed, and returns what a.exe prints.
        public static string Program(string source, string options = "")
        {
            using (Elcs e = new Elcs()) { Xunit.Assert.True(e.Compile("/nologo " + options + " " + e.Write("a.cs", source), out string o) == 0, o); return e.RunExe("a.exe"); }
        }
    }
}
