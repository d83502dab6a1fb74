using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Elcs
{
    /// <summary>
    /// A scanned token: its start comes from POSDATA, StopPos is the line and column just past its
    /// last character, and Value holds the constant for literals and for true/false.
    /// </summary>
    internal class CSTOKEN : POSDATA
    {
        internal TOKENID TokenID;
        internal string Name;       // IDENTIFIER (without @)
        internal CONSTVAL Value;    // literals
        internal POSDATA StopPos = new POSDATA();
    }

    // Turns the source text into tokens (LEXDATA), running the preprocessor on the way.
    internal class CLexer
    {
        /// <summary>
        /// One open #if: AnyTaken is set once some branch has been chosen, so later #elif/#else
        /// branches are skipped; ElseSeen makes a second #else or a following #elif an error.
        /// </summary>
        class IfState { internal bool AnyTaken, ElseSeen; }

        readonly CSourceModule module;
        readonly string text;
        /// <summary>
        /// pos is an absolute offset into text, line is zero-based, lineStart is the offset where
        /// the current line begins, and regionDepth counts #region blocks not yet closed.
        /// </summary>
        int pos, line, lineStart, regionDepth;
        /// <summary>
        /// True until the first non-blank on the current line is read; only while it holds is '#'
        /// taken as a directive.
        /// </summary>
        bool atLineStart = true;
        /// <summary>
        /// The innermost open #if is the last entry.
        /// </summary>
        readonly List<IfState> ifStack = new List<IfState>();
        string dirText; int dirPos; // the rest of the directive line being read, and its column

        internal CLexer(CSourceModule module, string text) { this.module = module; this.text = text; }

        /// <summary>
        /// Reading past the end yields '\0', so lookahead such as Ch(pos + 2) never throws.
        /// </summary>
        char Ch(int i) { return i < text.Length ? text[i] : '\0'; }
        char Cur => Ch(pos);
        bool AtEnd => pos >= text.Length;
        bool AtEol => AtEnd || IsNewLine(Cur);
        /// <summary>
        /// Zero-based column: with lineStart 10 and pos 14, Col is 4.
        /// </summary>
        int Col => pos - lineStart;
        static bool IsNewLine(char c) { return c == '\n' || c == '\r' || c == '\u2028' || c == '\u2029' || c == '\u0085'; }
        static bool Dig(char c) { return c >= '0' && c <= '9'; }
        void SkipToEol() { while (!AtEol) pos++; }
        void SkipSpace() { while (!AtEol && char.IsWhiteSpace(Cur)) pos++; }

        void NewLine()
        {
            // A \r\n pair counts as one line break, so pos skips the \r first.
            if (text[pos] == '\r' && Ch(pos + 1) == '\n') pos++;
            pos++; line++; lineStart = pos; atLineStart = true;
            // Every line break adds the offset where the next line starts, so LineOffsets[n] is
            // the start of line n; comments and verbatim strings also go through here so the list
            // stays aligned.
            module.LexDataBlock.LineOffsets.Add(pos);
        }

        /// <summary>
        /// Marks a one-character span, columns c to c + 1, on line l.
        /// </summary>
        void Error(CSCERRID id, int l, int c, params string[] args) { module.ErrorAt(ERRORCATEGORY.TOKENIZATION, id, l, c, l, c + 1, args); }
        void Error(CSCERRID id, params string[] args) { Error(id, line, Col, args); }

        internal void Lex()
        {
            List<POSDATA> tokens = module.LexDataBlock.Tokens;
            module.LexDataBlock.LineOffsets.Add(0);
            while (!AtEnd)
            {
                char c = Cur;
                if (IsNewLine(c)) NewLine();
                else if (char.IsWhiteSpace(c)) pos++;
                else if (c == '/' && Ch(pos + 1) == '/') SkipToEol();
                else if (c == '/' && Ch(pos + 1) == '*')
                {
                    // The comment's start is kept so an unclosed comment is reported where it
                    // opened, not at end of text.
                    int l = line, col = Col;
                    for (pos += 2; !AtEnd && !(Cur == '*' && Ch(pos + 1) == '/');) if (IsNewLine(Cur)) NewLine(); else pos++;
                    if (AtEnd) Error(CSCERRID.ERR_OpenEndedComment, l, col); else pos += 2;
                    // Code after a block comment is no longer at line start, so a '#' following it
                    // on the same line is misplaced.
                    atLineStart = false;
                }
                else if (c == '#' && atLineStart) Directive();
                else if (c == '#') { Error(CSCERRID.ERR_BadDirectivePlacement); SkipToEol(); }
                else
                {
                    atLineStart = false;
                    CSTOKEN t = ScanToken();
                    // The scanner already reported the error and moved pos past the bad text, so
                    // the loop just continues.
                    if (t == null) continue;
                    // The end position is taken right after scanning, before any blank or comment
                    // after the token moves pos.
                    t.StopPos.LineIndex = line; t.StopPos.CharIndex = Col;
                    tokens.Add(t);
                }
            }
            // The ENDFILE token starts and stops at the final position, so the parser always has a
            // last token to stop on.
            tokens.Add(new CSTOKEN { TokenID = TOKENID.ENDFILE, LineIndex = line, CharIndex = Col, StopPos = new POSDATA { LineIndex = line, CharIndex = Col } });
            // Only the #if error is reported when both an #if and a #region are left open.
            if (ifStack.Count > 0) Error(CSCERRID.ERR_EndifDirectiveExpected);
            else if (regionDepth > 0) Error(CSCERRID.ERR_EndRegionDirectiveExpected);
        }

        /// <summary>
        /// Multi-character operators are tried in this order and the first match wins, so
        /// "&lt;&lt;=" must stay ahead of "&lt;&lt;"; anything else is looked up as a single
        /// character.
        /// </summary>
        static readonly string[] punct2 = { "<<=", "+=", "-=", "*=", "/=", "%=", "&=", "^=", "|=", "<<", "??", "::", "||", "&&", "==",
            "!=", "<=", ">=", "++", "--", "->", "=>" };

        // The token at pos, or null after an error that drops it. '>>' is left as two '>' for the parser.
        CSTOKEN ScanToken()
        {
            // The token starts as an identifier; later branches either keep that or overwrite
            // TokenID.
            CSTOKEN tok = new CSTOKEN { TokenID = TOKENID.IDENTIFIER, LineIndex = line, CharIndex = Col };
            char c = Cur;
            // For @" the two prefix characters are skipped and the string is read verbatim; a lone
            // '@' falls through to the identifier path below.
            if (c == '"' || c == '@' && Ch(pos + 1) == '"') { pos += c == '@' ? 2 : 1; return StringLit(tok, c == '@'); }
            if (c == '\'') { pos++; return CharLit(tok); }
            // A number may start with a dot only when a digit follows, so ".5" is a number but "."
            // stays punctuation.
            if (Dig(c) || (c == '.' && Dig(Ch(pos + 1)))) return Number(tok);
            bool verbatim = c == '@';
            if (verbatim) pos++;
            tok.Name = Identifier();
            TOKENID kw;
            // A verbatim name such as @class is never looked up as a keyword and stays an
            // identifier.
            if (tok.Name != null && !verbatim && TokenTables.Keywords.TryGetValue(tok.Name, out kw))
            {
                tok.TokenID = kw;
                // true and false carry their bool value, so later code can read the constant from
                // the token.
                if (kw == TOKENID.TRUE || kw == TOKENID.FALSE) tok.Value = new CONSTVAL(kw == TOKENID.TRUE);
            }
            else if (tok.Name != null) return tok;
            else if (verbatim) { Error(CSCERRID.ERR_ExpectedVerbatimLiteral, tok.LineIndex, tok.CharIndex); return null; }
            else
            {
                // CompareOrdinal compares s against text at pos; when pos is near the end the
                // comparison simply fails to match.
                string p = Array.Find(punct2, s => string.CompareOrdinal(text, pos, s, 0, s.Length) == 0) ?? c.ToString();
                int i = Array.IndexOf(TokenTables.Punctuation, p);
                pos += p.Length;
                if (i < 0) { Error(CSCERRID.ERR_UnexpectedCharacter, tok.LineIndex, tok.CharIndex, p); return null; }
                // The position of p in TokenTables.Punctuation is added to SEMICOLON, so that
                // table must list punctuation in the same order as the TOKENID values that start
                // at SEMICOLON.
                tok.TokenID = TOKENID.SEMICOLON + i;
            }
            return tok;
        }

        // An identifier at pos (with \u escapes), or null.
        string Identifier()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = Cur; int len = 1;
                if (c == '\\' && (Ch(pos + 1) | 0x20) == 'u')
                {
                    int v = Hex(pos + 2, Ch(pos + 1) == 'u' ? 4 : 8, true);
                    // A bad escape or one above 0xFFFF ends the identifier at that point, and
                    // whatever was gathered so far is returned.
                    if (v < 0 || v > 0xFFFF) break;
                    c = (char)v; len = Ch(pos + 1) == 'u' ? 6 : 10;
                }
                // The first character is tested with the start rule and the rest with the part
                // rule, so a leading digit yields null.
                if (sb.Length == 0 ? !CNameManager.IsIdentifierStart(c) : !CNameManager.IsIdentifierPart(c)) break;
                sb.Append(c); pos += len;
            }
            return sb.Length == 0 ? null : sb.ToString();
        }

        // The value of count (exactly, or 1..count when !exact) hex digits at i, or -1.
        int Hex(int i, int count, bool exact)
        {
            int v = 0, n = 0;
            // Reads at most count digits; reading stops at the first non-hex character.
            for (; n < count && Uri.IsHexDigit(Ch(i + n)); n++) v = v * 16 + Convert.ToInt32(Ch(i + n).ToString(), 16);
            // Example: at "41z" with count 4, n stops at 2 and v is 0x41 = 65; with exact set the
            // result is -1 because fewer than 4 digits were found.
            return n == 0 || (exact && n < count) ? -1 : v;
        }

        // An escape sequence at pos (after the '\'); appends its chars.
        void Escape(StringBuilder sb)
        {
            // Col - 1 points back at the backslash, so errors mark the start of the escape.
            int col = Col - 1;
            char c = Cur; pos++;
            // The two strings are parallel: the escape letter at index i in the first maps to the
            // character at index i in the second, for example n to a line feed.
            int i = "'\"\\0abfnrtv".IndexOf(c);
            if (i >= 0) { sb.Append("'\"\\\0\a\b\f\n\r\t\v"[i]); return; }
            int count = c == 'U' ? 8 : 4, v = c == 'x' || (c | 0x20) == 'u' ? Hex(pos, count, c != 'x') : -1;
            if (v < 0 || v > 0x10FFFF) { Error(CSCERRID.ERR_IllegalEscape, line, col); return; }
            while (Uri.IsHexDigit(Cur) && count-- > 0) pos++;
            // Values above 0xFFFF become a surrogate pair through ConvertFromUtf32.
            if (v <= 0xFFFF) sb.Append((char)v); else sb.Append(char.ConvertFromUtf32(v));
        }

        CSTOKEN StringLit(CSTOKEN tok, bool verbatim)
        {
            StringBuilder sb = new StringBuilder();
            tok.TokenID = verbatim ? TOKENID.VSLITERAL : TOKENID.STRINGLIT;
            while (true)
            {
                // A regular string may not span lines; a verbatim one may, and only end of text
                // stops it.
                if (AtEnd || (!verbatim && IsNewLine(Cur)))
                {
                    // The error names the string's opening position; an unclosed regular string is
                    // reported as a newline in constant even at end of text.
                    Error(AtEnd && verbatim ? CSCERRID.ERR_UnterminatedStringLit : CSCERRID.ERR_NewlineInConst, tok.LineIndex, tok.CharIndex);
                    break;
                }
                char c = Cur;
                // In a verbatim string ++pos always steps past the quote: if another quote
                // follows, the pair is a literal quote (the else branch below appends one and
                // skips the second), so @"a""b" gives a"b; otherwise pos is already past the
                // closing quote. A regular string steps past its closing quote here.
                if (c == '"' && (!verbatim || Ch(++pos) != '"')) { if (!verbatim) pos++; break; }
                if (c == '\\' && !verbatim) { pos++; Escape(sb); }
                else if (IsNewLine(c)) { int p0 = pos; NewLine(); sb.Append(text, p0, pos - p0); }
                else { sb.Append(c); pos++; }
            }
            tok.Value = new CONSTVAL(sb.ToString());
            return tok;
        }

        CSTOKEN CharLit(CSTOKEN tok)
        {
            StringBuilder sb = new StringBuilder();
            tok.TokenID = TOKENID.CHARLIT;
            while (!AtEol && Cur != '\'')
                if (Cur == '\\') { pos++; Escape(sb); } else sb.Append(text[pos++]);
            // A missing closing quote wins over the other checks; 0 means no error. For example
            // 'ab' reports too many characters, '' reports an empty constant.
            CSCERRID err = Cur != '\'' ? CSCERRID.ERR_NewlineInConst : sb.Length == 0 ? CSCERRID.ERR_EmptyCharConst : sb.Length > 1 ? CSCERRID.ERR_TooManyCharsInConst : 0;
            if (Cur == '\'') pos++;
            if (err != 0) Error(err, tok.LineIndex, tok.CharIndex);
            // Even after an error the token holds a char: the first one read, or '\0' if none.
            tok.Value = new CONSTVAL(sb.Length > 0 ? sb[0] : '\0');
            return tok;
        }

        CSTOKEN Number(CSTOKEN tok)
        {
            tok.TokenID = TOKENID.NUMBER;
            int start = pos;
            // Hex needs 0x or 0X; the digits then run to the first non-hex character, so a
            // trailing F is read as a digit, not a suffix.
            bool hex = Cur == '0' && (Ch(pos + 1) | 0x20) == 'x', real = false;
            if (hex) for (pos += 2; Uri.IsHexDigit(Cur);) pos++;
            else
            {
                while (Dig(Cur)) pos++;
                // A dot counts only when a digit follows, so in 1.ToString() the number stays the
                // integer 1.
                if (Cur == '.' && Dig(Ch(pos + 1))) { real = true; pos++; while (Dig(Cur)) pos++; }
                // An exponent needs a digit right after the e, or a sign followed by a digit;
                // otherwise "1e" leaves the e for the next token.
                if ((Cur | 0x20) == 'e' && (Dig(Ch(pos + 1)) || ("+-".IndexOf(Ch(pos + 1)) >= 0 && Dig(Ch(pos + 2)))))
                {
                    // Skips the e and its first digit or sign; the loop then takes the remaining
                    // digits.
                    real = true; pos += 2;
                    while (Dig(Cur)) pos++;
                }
            }
            string digits = text.Substring(start, pos - start);
            // digits keeps only the numeric text; the suffix is read after it and never becomes
            // part of it.
            char s = hex ? '\0' : char.ToUpperInvariant(Cur);
            if (s == 'F' || s == 'D' || s == 'M') pos++;
            else s = real ? 'D' : '\0';
            if (s != '\0') { tok.Value = RealValue(tok, digits, s); return tok; }
            bool u = false, l = false;
            // Two passes accept U and L once each in either order, so 10UL and 10LU both parse.
            for (int k = 0; k < 2; k++)
                if (!u && (Cur | 0x20) == 'u') { u = true; pos++; }
                else if (!l && (Cur | 0x20) == 'l')
                {
                    if (Cur == 'l') Error(CSCERRID.WRN_LowercaseEllSuffix, tok.LineIndex, tok.CharIndex);
                    l = true; pos++;
                }
            ulong v = 0;
            bool overflow = false;
            foreach (char d in hex ? digits.Substring(2) : digits)
            {
                // Decimal digits are also read in base 16 by Convert, which gives the same value
                // for 0 to 9.
                ulong dv = (ulong)Convert.ToInt32(d.ToString(), 16), b = hex ? 16UL : 10UL;
                // Checks before multiplying that v * b + dv stays within ulong; the value still
                // wraps, but the overflow is reported below.
                overflow |= v > (ulong.MaxValue - dv) / b;
                v = unchecked(v * b + dv);
            }
            // "0x" with no digits after it is reported as an invalid number instead.
            if (hex && digits.Length == 2) Error(CSCERRID.ERR_InvalidNumber, tok.LineIndex, tok.CharIndex);
            else if (overflow) Error(CSCERRID.ERR_IntOverflow, tok.LineIndex, tok.CharIndex);
            // Picks the first type that fits and the suffix allows: 5 is int, 3000000000 is uint,
            // 5L is long, 10UL is ulong.
            tok.Value = new CONSTVAL(!u && !l && v <= int.MaxValue ? (object)(int)v : !l && v <= uint.MaxValue ? (object)(uint)v
                : !u && v <= long.MaxValue ? (object)(long)v : v);
            return tok;
        }

        CONSTVAL RealValue(CSTOKEN tok, string digits, char suffix)
        {
            decimal m;
            // With an M suffix the text is parsed as decimal first; only if that fails does the
            // double path below run.
            if (suffix == 'M' && decimal.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out m)) return new CONSTVAL(m);
            double d;
            // Reaching this point with M means decimal parsing failed, so the error is reported
            // and the value becomes 0m; with F the value is also checked against float range.
            if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || suffix == 'M' || double.IsInfinity(d) ||
                (suffix == 'F' && float.IsInfinity((float)d)))
                Error(CSCERRID.ERR_FloatOverflow, tok.LineIndex, tok.CharIndex, suffix == 'F' ? "float" : suffix == 'M' ? "decimal" : "double");
            return suffix == 'F' ? new CONSTVAL((float)d) : suffix == 'M' ? new CONSTVAL(0m) : new CONSTVAL(d);
        }

        // Reads '#name rest' at pos: gives name.
        string ReadDirective(out int hashCol)
        {
            // hashCol is the column of '#', used for errors about the directive as a whole.
            hashCol = Col;
            pos++; SkipSpace();
            int s = pos;
            while (char.IsLetter(Cur)) pos++;
            string name = text.Substring(s, pos - s);
            SkipSpace();
            // dirPos is the column where the arguments start; errors inside them are offset from
            // it.
            dirPos = Col; s = pos;
            // Leaves pos at the end of the directive line; the newline is left for the caller.
            SkipToEol();
            dirText = text.Substring(s, pos - s);
            return name;
        }

        // The directive's arguments: its text without a trailing // comment.
        string Args()
        {
            // A "//" inside a quoted #line file name would also be cut here.
            int i = dirText.IndexOf("//", StringComparison.Ordinal);
            return (i >= 0 ? dirText.Substring(0, i) : dirText).TrimEnd();
        }

        void Directive()
        {
            int hashCol, l = line;
            string name = ReadDirective(out hashCol), args = Args();
            IfState top = ifStack.Count > 0 ? ifStack[ifStack.Count - 1] : null;
            switch (name)
            {
                case "define": case "undef":
                    // Symbols may only be changed before the first real token of the module.
                    if (module.LexDataBlock.TokenCount > 0) { Error(CSCERRID.ERR_PPDefFollowsToken, l, hashCol); break; }
                    string sym = FirstWord(args);
                    if (sym != null && name == "define") module.PreprocessorSymTable.Add(sym);
                    else if (sym != null) module.PreprocessorSymTable.Remove(sym);
                    break;
                case "if":
                    ifStack.Add(new IfState { AnyTaken = Evaluate(args) });
                    // A false condition skips straight to the next branch, which SkipRegion may
                    // take.
                    if (!ifStack[ifStack.Count - 1].AnyTaken) SkipRegion();
                    break;
                case "elif": case "else":
                    if (top == null || top.ElseSeen) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    // Reaching #elif or #else outside SkipRegion means the previous branch was
                    // active, so its AnyTaken is already set and SkipRegion runs on to #endif
                    // without taking another branch; #elif's condition is not evaluated here.
                    if (name == "else") { top.ElseSeen = true; EndOfLine(args, 0); }
                    SkipRegion();
                    break;
                case "endif":
                    if (top == null) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    ifStack.Remove(top);
                    EndOfLine(args, 0);
                    break;
                case "region":
                    regionDepth++;
                    // The line of each #region and #endregion is stored; their text after the
                    // keyword is not checked.
                    module.LexDataBlock.RegionStarts.Add(l);
                    break;
                case "endregion":
                    if (regionDepth == 0) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    regionDepth--;
                    module.LexDataBlock.RegionEnds.Add(l);
                    break;
                case "error": case "warning":
                    // The full text after the directive is reported, including any // comment in
                    // it.
                    Error(name == "error" ? CSCERRID.ERR_ErrorDirective : CSCERRID.WRN_WarningDirective, l, dirPos, dirText.TrimEnd());
                    break;
                case "line": LineDirective(l, args); break;
                case "pragma": Pragma(l, args); break;
                default: Error(CSCERRID.ERR_PPDirectiveExpected, l, hashCol); break;
            }
        }

        // The identifier that starts s (CS1001 if none); CS1025 if more follows it.
        string FirstWord(string s)
        {
            int i = 0;
            while (i < s.Length && CNameManager.IsIdentifierPart(s[i])) i++;
            if (i == 0 || !CNameManager.IsIdentifierStart(s[0])) { Error(CSCERRID.ERR_IdentifierExpected, line, dirPos); return null; }
            EndOfLine(s, i);
            return s.Substring(0, i);
        }

        void EndOfLine(string s, int i)
        {
            // Reports anything but blanks after position i, at its column in the directive line.
            if (s.Substring(i).Trim().Length > 0) Error(CSCERRID.ERR_EndOfPPLineExpected, line, dirPos + i);
        }

        // #line n ["file"] | default | hidden: maps the lines after it.
        void LineDirective(int l, string args)
        {
            // The entry applies from the line after the directive (l + 1); default and hidden must
            // be the whole argument text.
            CLineMap.Entry e = new CLineMap.Entry { Line = l + 1, Default = args == "default", Hidden = args == "hidden" };
            if (!e.Default && !e.Hidden)
            {
                int i = 0, n;
                while (i < args.Length && Dig(args[i])) i++;
                // A missing number or one below 1 adds no entry and reports nothing.
                if (!int.TryParse(args.Substring(0, i), out n) || n < 1) return;
                e.MappedLine = n - 1;
                string rest = args.Substring(i).Trim();
                // The rest must be exactly one quoted name: "a.cs" gives a.cs; an unquoted name is
                // an error.
                if (rest.Length > 1 && rest[0] == '"' && rest.IndexOf('"', 1) == rest.Length - 1) e.File = rest.Substring(1, rest.Length - 2);
                else if (rest.Length > 0) { Error(CSCERRID.ERR_EndOfPPLineExpected, l, dirPos + i); return; }
                else e.File = IOUtil.SelectFileName(module.SourceFileInfo, module.OptionManager.FullPaths);
            }
            module.LineMap.Entries.Add(e);
        }

        // #pragma warning disable|restore [n, ...] fills the warning map; #pragma checksum is ignored.
        void Pragma(int l, string args)
        {
            // Splits into at most three parts, so the third keeps the whole number list with its
            // commas and blanks.
            string[] w = args.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > 0 && w[0] == "checksum") return;
            if (w.Length == 0 || w[0] != "warning") { Error(CSCERRID.WRN_IllegalPragma, l, dirPos); return; }
            if (w.Length < 2 || (w[1] != "disable" && w[1] != "restore")) { Error(CSCERRID.WRN_IllegalPPWarning, l, dirPos); return; }
            List<CWarningMap.Entry> map = module.LexDataBlock.WarningMap.Entries;
            bool disable = w[1] == "disable";
            // Without a number list the entry has no Number and covers every warning from this
            // line on.
            if (w.Length < 3) map.Add(new CWarningMap.Entry { Line = l, Disable = disable });
            else
                foreach (string n in w[2].Split(','))
                {
                    int num;
                    string t = n.Trim();
                    if (t.StartsWith("CS", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
                    if (int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out num) && num > 0)
                        map.Add(new CWarningMap.Entry { Line = l, Number = num, Disable = disable });
                }
        }

        // Skips lines up to the #elif/#else whose branch is taken, or the #endif that closes the innermost #if.
        void SkipRegion()
        {
            // The innermost #if is the one whose branch is being skipped; nested #if blocks in the
            // skipped text are counted by depth, not pushed.
            IfState st = ifStack[ifStack.Count - 1];
            for (int depth = 0; ;)
            {
                SkipToEol();
                // At end of text the #if stays on ifStack, so Lex reports the missing #endif.
                if (AtEnd) return;
                NewLine();
                SkipSpace();
                // Only lines whose first non-blank is '#' are examined; everything else is skipped
                // whole.
                if (Cur != '#') continue;
                int hashCol, l = line;
                string name = ReadDirective(out hashCol);
                // Nested blocks are tracked by depth: in "#if A / #if B / #endif / #else" with A
                // false, depth goes to 1 then back to 0, and the #else is then taken.
                if (name == "if") depth++;
                else if (name == "endif" && depth > 0) depth--;
                else if (depth > 0) continue;
                else if (name == "endif") { ifStack.Remove(st); EndOfLine(Args(), 0); return; }
                else if (name == "elif" || name == "else")
                {
                    if (st.ElseSeen) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); continue; }
                    st.ElseSeen = name == "else";
                    // A branch is taken only if none was taken before; once one has been, the skip
                    // goes on to #endif.
                    if (!st.AnyTaken && (name == "else" || Evaluate(Args()))) { st.AnyTaken = true; return; }
                }
            }
        }

        // #if expressions: || && == != ! ( ) true false symbols
        string expr; int ep; bool exprBad;

        bool Evaluate(string s)
        {
            expr = s; ep = 0; exprBad = false;
            bool v = PPOr();
            SkipExprSpace();
            // An invalid expression is reported at the column where parsing stopped and counts as
            // false.
            if (exprBad || ep < expr.Length) { Error(CSCERRID.ERR_InvalidPreprocExpr, line, dirPos + Math.Min(ep, expr.Length)); return false; }
            return v;
        }

        void SkipExprSpace() { while (ep < expr.Length && char.IsWhiteSpace(expr[ep])) ep++; }

        bool PPEat(string op)
        {
            SkipExprSpace();
            if (string.CompareOrdinal(expr, ep, op, 0, op.Length) != 0) return false;
            ep += op.Length;
            return true;
        }

        /// <summary>
        /// Both sides are always parsed, with no short-circuit, so a bad right operand is still
        /// detected; precedence runs from || (lowest) through &amp;&amp; and ==/!= to ! and
        /// parentheses.
        /// </summary>
        bool PPOr() { bool v = PPAnd(); while (PPEat("||")) v |= PPAnd(); return v; }
        bool PPAnd() { bool v = PPEq(); while (PPEat("&&")) v &= PPEq(); return v; }

        bool PPEq()
        {
            bool v = PPUnary();
            while (true)
                if (PPEat("==")) v = v == PPUnary();
                else if (PPEat("!=")) v = v != PPUnary();
                else return v;
        }

        bool PPUnary()
        {
            if (PPEat("!")) return !PPUnary();
            // A missing ')' only sets exprBad; the value is still returned and Evaluate reports
            // the error.
            if (PPEat("(")) { bool v = PPOr(); exprBad |= !PPEat(")"); return v; }
            SkipExprSpace();
            int s = ep;
            while (ep < expr.Length && CNameManager.IsIdentifierPart(expr[ep])) ep++;
            string w = expr.Substring(s, ep - s);
            if (w.Length == 0 || !CNameManager.IsIdentifierStart(w[0])) { exprBad = true; return false; }
            // true and false are literals; any other identifier is true only if the module defines
            // it, so "DEBUG && !TRACE" is true when only DEBUG is defined.
            return w == "true" || (w != "false" && module.IsSymbolDefined(w));
        }
    }
}
