/*
 * Type-of node with the source type and an associated method symbol.
 */
namespace Elcs
{
    internal class EXPRTYPEOF : EXPR
    {
        internal TYPESYM SourceTypeSym;
        internal METHSYM MethodSym;

    }
}
