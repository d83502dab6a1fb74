/*
 * CDictionary variant whose backing dictionary, and every copy made from it, compares keys with
 * StringEqualityComparerIgnoreCase.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal class CDictionaryNoCase<CDATA> : CDictionary<CDATA> where CDATA : class
    {
        internal CDictionaryNoCase()
        {
            // Builds cdataDictionary with the ignore-case comparer before any entries can be
            // added.
            SetDictionary();
        }
            
        internal override void SetDictionary()
        {
            cdataDictionary = new Dictionary<string, CDATA>(new StringEqualityComparerIgnoreCase());
        }

        internal override void DuplicateDictionary(out Dictionary<string, CDATA> destDic) // Overridden
        {
            // Copying through the constructor that takes a comparer keeps lookups on the copy
            // using the same comparer as the source.
            destDic = new Dictionary<string, CDATA>(cdataDictionary, new StringEqualityComparerIgnoreCase());
        }
    }
}
