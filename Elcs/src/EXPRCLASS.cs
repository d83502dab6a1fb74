/*
 * Expression node kind with no fields beyond the base node.
 */
namespace Elcs
{
    internal class EXPRCLASS : EXPR
    {
    }
}
