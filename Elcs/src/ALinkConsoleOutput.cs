/*
 * Console output whose only difference from its base is errorPrefix "ALINK".
 */
namespace Elcs
{
    internal class ALinkConsoleOutput : ConsoleOutput
    {
        internal ALinkConsoleOutput(IConsole cons)
            : base(cons)
        {
            errorPrefix = "ALINK";
        }

    }
}
