/*
 * Answers questions about identifiers and fixed names: which characters may start or continue an
 * identifier, whether a string is a keyword or a valid name, and what text belongs to a predefined
 * name or a keyword token.
 */
using System;
using System.Globalization;

namespace Elcs
{
    internal class CNameManager
    {
        /// <summary>
        /// Indexed by PREDEFNAME, so the order of these strings must match that enum.
        /// </summary>
        static readonly string[] predefNames = {
            "AllowMultiple", ".ctor", "", "<ExternalAliasContainer>", "global", "$Item$", "op_Equals", "ValidOn", "WrapNonExceptionThrows",
        };
        internal string AddString(string name) { return string.Intern(name); }
        internal string GetPredefinedName(PREDEFNAME pn) { return predefNames[(int)pn]; }
        internal string KeywordName(TOKENID id) { return CParser.GetTokenInfo(id).Text; }

        internal static bool IsIdentifierStart(char c)
        {
            UnicodeCategory u = char.GetUnicodeCategory(c);
            // UnicodeCategory numbers the letter categories first (UppercaseLetter 0 to
            // OtherLetter 4), so u <= OtherLetter accepts every letter; letter numbers and '_' are
            // also accepted.
            return c == '_' || u <= UnicodeCategory.OtherLetter || u == UnicodeCategory.LetterNumber;
        }

        internal static bool IsIdentifierPart(char c)
        {
            UnicodeCategory u = char.GetUnicodeCategory(c);
            return IsIdentifierStart(c) || u == UnicodeCategory.DecimalDigitNumber || u == UnicodeCategory.NonSpacingMark ||
                u == UnicodeCategory.SpacingCombiningMark || u == UnicodeCategory.ConnectorPunctuation || u == UnicodeCategory.Format;
        }

        internal static bool IsKeyword(string name) { return TokenTables.Keywords.ContainsKey(name); }

        // Simple checks the characters only; Full also rejects keywords.
        internal bool IsValidIdentifier(string name, LangVersionEnum langVersion, CheckIdentifierFlagsEnum flags)
        {
            if (string.IsNullOrEmpty(name) || !IsIdentifierStart(name[0])) return false;
            for (int i = 1; i < name.Length; i++)
                if (!IsIdentifierPart(name[i])) return false;
            // With Simple only the characters are checked; with Full a keyword such as "class" is
            // rejected.
            return (flags & CheckIdentifierFlagsEnum.Full) == 0 || !IsKeyword(name);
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
