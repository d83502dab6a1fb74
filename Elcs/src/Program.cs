/*
 * Runs a CController on the console; its result becomes the exit code.
 */
namespace Elcs
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            return new CController(new CscConsoleOutput(new SystemConsole())).Run(args);
        }
    }
}
