/*
 * Size-of node recording the type whose size is taken.
 */
namespace Elcs
{
    internal class EXPRSIZEOF : EXPR
    {
        internal TYPESYM SourceTypeSym;

    }
}
