using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elcs
{
    internal class CNameManager
    {
        static readonly string[] predefNames = {
            "AllowMultiple", ".ctor", "", "<ExternalAliasContainer>", "global", "$Item$", "op_Equals", "ValidOn", "WrapNonExceptionThrows",
        };
        static readonly HashSet<string> keywords = new HashSet<string>(("abstract as base bool break byte case catch char checked class const continue " +
            "decimal default delegate do double else enum event explicit extern false finally fixed float for foreach goto if implicit in int " +
            "interface internal is lock long namespace new null object operator out override params private protected public readonly ref " +
            "return sbyte sealed short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe " +
            "ushort using virtual void volatile while").Split(' '));

        internal string AddString(string name) { return string.Intern(name); }
        internal string GetPredefinedName(PREDEFNAME pn) { return predefNames[(int)pn]; }
        internal string KeywordName(TOKENID id) { return CParser.GetTokenInfo(id).Text; }

        // Simple checks the characters only; Full also rejects keywords.
        internal bool IsValidIdentifier(string name, LangVersionEnum langVersion, CheckIdentifierFlagsEnum flags)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < name.Length; i++)
            {
                UnicodeCategory c = char.GetUnicodeCategory(name[i]);
                bool letter = name[i] == '_' || c <= UnicodeCategory.OtherLetter || c == UnicodeCategory.LetterNumber;
                bool part = c == UnicodeCategory.DecimalDigitNumber || c == UnicodeCategory.NonSpacingMark || c == UnicodeCategory.SpacingCombiningMark
                    || c == UnicodeCategory.ConnectorPunctuation || c == UnicodeCategory.Format;
                if (!letter && (i == 0 || !part)) return false;
            }
            return (flags & CheckIdentifierFlagsEnum.Full) == 0 || !keywords.Contains(name);
        }
    }

    [Flags]
    internal enum CheckIdentifierFlagsEnum
    {
        Simple = 0,
        Full = 1,
    }

    internal enum PREDEFNAME
    {
        ALLOWMULTIPLE, CTOR, EMPTY, EXTERNALIASCONTAINER, GLOBAL, INDEXERINTERNAL, OPEQUALS, VALIDON, WRAPNONEXCEPTIONTHROWS,
    }
}
