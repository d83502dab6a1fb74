/*
 * CDictionary with string values; it adds no members of its own.
 */
namespace Elcs
{
    class CIdentDictionary : CDictionary<string>
    {
    }
}
