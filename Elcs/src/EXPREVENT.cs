/*
 * Event access node with a receiver expression and the event with its type.
 */
namespace Elcs
{
    internal class EXPREVENT : EXPR
    {
        internal EXPR ObjectExpr;
        internal EventWithType EventWithType = new EventWithType();

    }
}
