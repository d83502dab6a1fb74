using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Elcs
{
    // A token: its position (start), end, id, and the name or value it carries.
    internal class CSTOKEN : POSDATA
    {
        internal TOKENID TokenID;
        internal string Name;       // IDENTIFIER (without @)
        internal CONSTVAL Value;    // literals
        internal bool LowerEll;     // a number with the 'l' suffix
        internal POSDATA StopPos = new POSDATA();
    }

    // Turns the source text into tokens (LEXDATA), running the preprocessor on the way.
    internal class CLexer
    {
        class IfState { internal bool AnyTaken, ElseSeen; }

        readonly CSourceModule module;
        readonly string text;
        int pos, line, lineStart;
        bool atLineStart = true;
        readonly List<IfState> ifStack = new List<IfState>();
        int regionDepth;
        string dirText; int dirPos; // the directive being read

        internal CLexer(CSourceModule module, string text) { this.module = module; this.text = text; }

        char Ch(int i) { return i < text.Length ? text[i] : '\0'; }
        char Cur => Ch(pos);
        bool AtEnd => pos >= text.Length;
        static bool IsNewLine(char c) { return c == '\n' || c == '\r' || c == '\u2028' || c == '\u2029' || c == '\u0085'; }
        int Col => pos - lineStart;

        void NewLine()
        {
            if (text[pos] == '\r' && Ch(pos + 1) == '\n') pos++;
            pos++; line++; lineStart = pos; atLineStart = true;
            module.LexDataBlock.LineOffsets.Add(pos);
        }

        void Error(CSCERRID id, int l, int c, params string[] args) { module.ErrorAt(ERRORCATEGORY.TOKENIZATION, id, l, c, l, c + 1, args); }
        void Error(CSCERRID id, params string[] args) { Error(id, line, Col, args); }

        internal void Lex()
        {
            List<POSDATA> tokens = module.LexDataBlock.Tokens;
            module.LexDataBlock.LineOffsets.Add(0);
            while (true)
            {
                char c = Cur;
                if (AtEnd)
                {
                    CSTOKEN eof = NewToken(TOKENID.ENDFILE, line, Col);
                    eof.StopPos.LineIndex = line; eof.StopPos.CharIndex = Col;
                    tokens.Add(eof);
                    if (ifStack.Count > 0) Error(CSCERRID.ERR_EndifDirectiveExpected);
                    else if (regionDepth > 0) Error(CSCERRID.ERR_EndRegionDirectiveExpected);
                    return;
                }
                if (IsNewLine(c)) { NewLine(); continue; }
                if (char.IsWhiteSpace(c)) { pos++; continue; }
                if (c == '/' && Ch(pos + 1) == '/') { SkipToEol(); continue; }
                if (c == '/' && Ch(pos + 1) == '*')
                {
                    int l = line, col = Col;
                    pos += 2;
                    while (!AtEnd && !(Cur == '*' && Ch(pos + 1) == '/')) { if (IsNewLine(Cur)) { NewLine(); atLineStart = false; } else pos++; }
                    if (AtEnd) Error(CSCERRID.ERR_OpenEndedComment, l, col); else pos += 2;
                    atLineStart = false;
                    continue;
                }
                if (c == '#')
                {
                    if (atLineStart) { Directive(); continue; }
                    Error(CSCERRID.ERR_BadDirectivePlacement);
                    SkipToEol();
                    continue;
                }
                atLineStart = false;
                CSTOKEN tok = ScanToken();
                tok.StopPos.LineIndex = line; tok.StopPos.CharIndex = Col;
                tokens.Add(tok);
            }
        }

        static bool Dig(char c) { return c >= '0' && c <= '9'; }

        void SkipToEol() { while (!AtEnd && !IsNewLine(Cur)) pos++; }

        CSTOKEN NewToken(TOKENID id, int l, int c) { return new CSTOKEN { TokenID = id, LineIndex = l, CharIndex = c }; }

        static readonly string[] punct3 = { "<<=" }, punct2 = { "+=", "-=", "*=", "/=", "%=", "&=", "^=", "|=", "<<", "??", "::", "||", "&&", "==",
            "!=", "<=", ">=", "++", "--", "->", "=>" };

        CSTOKEN ScanToken()
        {
            int l = line, col = Col;
            char c = Cur;
            CSTOKEN tok = NewToken(TOKENID.UNKNOWN, l, col);
            if (c == '@' && Ch(pos + 1) == '"') { pos += 2; return StringLit(tok, true); }
            if (c == '"') { pos++; return StringLit(tok, false); }
            if (c == '\'') { pos++; return CharLit(tok); }
            if (Dig(c) || (c == '.' && Dig(Ch(pos + 1)))) return Number(tok);
            bool verbatim = c == '@';
            if (verbatim) pos++;
            string name = Identifier();
            if (name != null)
            {
                TOKENID kw;
                if (!verbatim && TokenTables.Keywords.TryGetValue(name, out kw))
                {
                    tok.TokenID = kw;
                    if (kw == TOKENID.TRUE || kw == TOKENID.FALSE) tok.Value = new CONSTVAL(kw == TOKENID.TRUE);
                }
                else { tok.TokenID = TOKENID.IDENTIFIER; tok.Name = name; }
                return tok;
            }
            if (verbatim)
            {
                Error(CSCERRID.ERR_ExpectedVerbatimLiteral, l, col);
                return ScanToken();
            }
            foreach (string[] set in new[] { punct3, punct2 })
                foreach (string p in set)
                    if (string.CompareOrdinal(text, pos, p, 0, p.Length) == 0)
                    {
                        pos += p.Length;
                        tok.TokenID = TOKENID.SEMICOLON + Array.IndexOf(TokenTables.Punctuation, p);
                        return tok;
                    }
            int i = Array.IndexOf(TokenTables.Punctuation, c.ToString());
            pos++;
            if (i >= 0 && i < TOKENID.ENDFILE - TOKENID.SEMICOLON) { tok.TokenID = TOKENID.SEMICOLON + i; return tok; }
            Error(CSCERRID.ERR_UnexpectedCharacter, l, col, c.ToString());
            return tok;
        }

        // An identifier at pos (with \u escapes), or null.
        string Identifier()
        {
            StringBuilder sb = null;
            while (true)
            {
                char c = Cur; int len = 1;
                if (c == '\\' && (Ch(pos + 1) == 'u' || Ch(pos + 1) == 'U'))
                {
                    int v = Hex(pos + 2, Ch(pos + 1) == 'u' ? 4 : 8, true);
                    if (v < 0 || v > 0xFFFF) break;
                    c = (char)v; len = Ch(pos + 1) == 'u' ? 6 : 10;
                }
                if (sb == null ? !CNameManager.IsIdentifierStart(c) : !CNameManager.IsIdentifierPart(c)) break;
                (sb ?? (sb = new StringBuilder())).Append(c);
                pos += len;
            }
            return sb == null ? null : sb.ToString();
        }

        // The value of count (exactly, or 1..count when !exact) hex digits at i, or -1.
        int Hex(int i, int count, bool exact)
        {
            int v = 0, n = 0;
            for (; n < count && Uri.IsHexDigit(Ch(i + n)); n++) v = v * 16 + Convert.ToInt32(Ch(i + n).ToString(), 16);
            return n == 0 || (exact && n < count) ? -1 : v;
        }

        // An escape sequence at pos (after the '\'); appends its chars.
        void Escape(StringBuilder sb)
        {
            int l = line, col = Col - 1;
            char c = Cur; pos++;
            int i = "'\"\\0abfnrtv".IndexOf(c);
            if (i >= 0) { sb.Append("'\"\\\0\a\b\f\n\r\t\v"[i]); return; }
            if (c == 'x' || c == 'u' || c == 'U')
            {
                int count = c == 'U' ? 8 : 4, v = Hex(pos, count, c != 'x');
                if (v >= 0 && v <= 0x10FFFF)
                {
                    while (Uri.IsHexDigit(Cur) && count-- > 0) pos++;
                    if (v <= 0xFFFF) sb.Append((char)v); else sb.Append(char.ConvertFromUtf32(v));
                    return;
                }
            }
            Error(CSCERRID.ERR_IllegalEscape, l, col);
        }

        CSTOKEN StringLit(CSTOKEN tok, bool verbatim)
        {
            StringBuilder sb = new StringBuilder();
            tok.TokenID = verbatim ? TOKENID.VSLITERAL : TOKENID.STRINGLIT;
            while (true)
            {
                if (AtEnd || (!verbatim && IsNewLine(Cur)))
                {
                    Error(AtEnd && verbatim ? CSCERRID.ERR_UnterminatedStringLit : CSCERRID.ERR_NewlineInConst, tok.LineIndex, tok.CharIndex);
                    break;
                }
                char c = Cur;
                if (c == '"')
                {
                    pos++;
                    if (!verbatim || Cur != '"') break;
                    pos++; sb.Append('"');
                }
                else if (c == '\\' && !verbatim) { pos++; Escape(sb); }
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
            while (!AtEnd && Cur != '\'' && !IsNewLine(Cur))
            {
                if (Cur == '\\') { pos++; Escape(sb); } else sb.Append(text[pos++]);
            }
            if (Cur != '\'') Error(CSCERRID.ERR_NewlineInConst, tok.LineIndex, tok.CharIndex);
            else
            {
                pos++;
                if (sb.Length == 0) Error(CSCERRID.ERR_EmptyCharConst, tok.LineIndex, tok.CharIndex);
                else if (sb.Length > 1) Error(CSCERRID.ERR_TooManyCharsInConst, tok.LineIndex, tok.CharIndex);
            }
            tok.Value = new CONSTVAL(sb.Length > 0 ? sb[0] : '\0');
            return tok;
        }

        CSTOKEN Number(CSTOKEN tok)
        {
            tok.TokenID = TOKENID.NUMBER;
            int start = pos;
            bool hex = Cur == '0' && (Ch(pos + 1) == 'x' || Ch(pos + 1) == 'X'), real = false;
            if (hex) { pos += 2; while (Uri.IsHexDigit(Cur)) pos++; }
            else
            {
                while (Dig(Cur)) pos++;
                if (Cur == '.' && Dig(Ch(pos + 1))) { real = true; pos++; while (Dig(Cur)) pos++; }
                if ((Cur == 'e' || Cur == 'E') && (Dig(Ch(pos + 1)) || ("+-".IndexOf(Ch(pos + 1)) >= 0 && Dig(Ch(pos + 2)))))
                {
                    real = true; pos += 2; while (Dig(Cur)) pos++;
                }
            }
            string digits = text.Substring(start, pos - start);
            char s = char.ToUpperInvariant(Cur);
            if (!hex && (s == 'F' || s == 'D' || s == 'M'))
            {
                pos++;
                tok.Value = RealValue(tok, digits, s);
                return tok;
            }
            if (real) { tok.Value = RealValue(tok, digits, 'D'); return tok; }
            bool u = false, l = false;
            for (int k = 0; k < 2; k++)
            {
                if (!u && (Cur == 'u' || Cur == 'U')) { u = true; pos++; }
                else if (!l && (Cur == 'l' || Cur == 'L')) { l = true; tok.LowerEll = Cur == 'l'; pos++; }
            }
            ulong v = 0;
            bool overflow = hex && digits.Length == 2;
            foreach (char d in hex ? digits.Substring(2) : digits)
            {
                ulong dv = (ulong)Convert.ToInt32(d.ToString(), 16), b = hex ? 16UL : 10UL;
                if (v > (ulong.MaxValue - dv) / b) overflow = true;
                v = unchecked(v * b + dv);
            }
            if (overflow) { Error(hex && digits.Length == 2 ? CSCERRID.ERR_InvalidNumber : CSCERRID.ERR_IntOverflow, tok.LineIndex, tok.CharIndex); v = 0; }
            if (tok.LowerEll) Error(CSCERRID.WRN_LowercaseEllSuffix, tok.LineIndex, tok.CharIndex);
            object val;
            if (!u && !l && v <= int.MaxValue) val = (int)v;
            else if (!l && v <= uint.MaxValue) val = (uint)v;
            else if (!u && v <= long.MaxValue) val = (long)v;
            else val = v;
            tok.Value = new CONSTVAL(val);
            return tok;
        }

        CONSTVAL RealValue(CSTOKEN tok, string digits, char suffix)
        {
            if (suffix == 'M')
            {
                decimal m;
                if (decimal.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out m)) return new CONSTVAL(m);
                Error(CSCERRID.ERR_FloatOverflow, tok.LineIndex, tok.CharIndex, "decimal");
                return new CONSTVAL(0m);
            }
            double d = double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsInfinity(d) || (suffix == 'F' && float.IsInfinity((float)d)))
                Error(CSCERRID.ERR_FloatOverflow, tok.LineIndex, tok.CharIndex, suffix == 'F' ? "float" : "double");
            return suffix == 'F' ? new CONSTVAL((float)d) : new CONSTVAL(d);
        }

        // ===== preprocessor =====

        // Reads "#name rest" at pos; returns name, leaves the rest in dirText (dirPos: its column).
        string ReadDirective(out int hashCol)
        {
            hashCol = Col;
            pos++;
            while (!AtEnd && !IsNewLine(Cur) && char.IsWhiteSpace(Cur)) pos++;
            int s = pos;
            while (char.IsLetter(Cur)) pos++;
            string name = text.Substring(s, pos - s);
            while (!AtEnd && !IsNewLine(Cur) && char.IsWhiteSpace(Cur)) pos++;
            dirPos = Col;
            s = pos;
            SkipToEol();
            dirText = text.Substring(s, pos - s);
            return name;
        }

        // The directive text without a trailing // comment; CS1025 for other trailing text past what was read.
        string Args()
        {
            int i = dirText.IndexOf("//", StringComparison.Ordinal);
            return (i >= 0 ? dirText.Substring(0, i) : dirText).TrimEnd();
        }

        void Directive()
        {
            int hashCol;
            int l = line;
            string name = ReadDirective(out hashCol);
            string args = Args();
            switch (name)
            {
                case "define":
                case "undef":
                    if (module.LexDataBlock.TokenCount > 0) { Error(CSCERRID.ERR_PPDefFollowsToken, l, hashCol); break; }
                    string sym = FirstWord(args);
                    if (sym == null) break;
                    if (name == "define") module.PreprocessorSymTable.Add(sym); else module.PreprocessorSymTable.Remove(sym);
                    break;
                case "if":
                    {
                        bool cond = Evaluate(args);
                        ifStack.Add(new IfState { AnyTaken = cond });
                        if (!cond) SkipRegion();
                        break;
                    }
                case "elif":
                case "else":
                    if (ifStack.Count == 0 || ifStack[ifStack.Count - 1].ElseSeen) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    if (name == "else") { ifStack[ifStack.Count - 1].ElseSeen = true; EndOfLine(args, 0); }
                    SkipRegion();
                    break;
                case "endif":
                    if (ifStack.Count == 0) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    ifStack.RemoveAt(ifStack.Count - 1);
                    EndOfLine(args, 0);
                    break;
                case "region":
                    regionDepth++;
                    module.LexDataBlock.RegionStarts.Add(l);
                    break;
                case "endregion":
                    if (regionDepth == 0) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); break; }
                    regionDepth--;
                    module.LexDataBlock.RegionEnds.Add(l);
                    break;
                case "error":
                case "warning":
                    Error(name == "error" ? CSCERRID.ERR_ErrorDirective : CSCERRID.WRN_WarningDirective, l, dirPos, dirText.TrimEnd());
                    break;
                case "line": LineDirective(l, args); break;
                case "pragma": Pragma(l, args); break;
                default:
                    Error(CSCERRID.ERR_PPDirectiveExpected, l, hashCol);
                    break;
            }
        }

        // The identifier that starts s (CS1001 if none); CS1025 if more follows it.
        string FirstWord(string s)
        {
            int i = 0;
            while (i < s.Length && CNameManager.IsIdentifierPart(s[i])) i++;
            string w = s.Substring(0, i);
            if (w.Length == 0 || !CNameManager.IsIdentifierStart(w[0])) { Error(CSCERRID.ERR_IdentifierExpected, line, dirPos); return null; }
            EndOfLine(s, i);
            return w;
        }

        void EndOfLine(string s, int i)
        {
            if (s.Substring(i).Trim().Length > 0) Error(CSCERRID.ERR_EndOfPPLineExpected, line, dirPos + i);
        }

        void LineDirective(int l, string args)
        {
            CLineMap.Entry e = new CLineMap.Entry { Line = l + 1 };
            if (args == "default") e.Default = true;
            else if (args == "hidden") e.Hidden = true;
            else
            {
                int i = 0;
                while (i < args.Length && Dig(args[i])) i++;
                int n;
                if (!int.TryParse(args.Substring(0, i), out n) || n < 1) return;
                e.MappedLine = n - 1;
                string rest = args.Substring(i).Trim();
                if (rest.Length > 1 && rest[0] == '"' && rest.IndexOf('"', 1) == rest.Length - 1) e.File = rest.Substring(1, rest.Length - 2);
                else if (rest.Length > 0) { Error(CSCERRID.ERR_EndOfPPLineExpected, l, dirPos + i); return; }
                else e.File = IOUtil.SelectFileName(module.SourceFileInfo, module.OptionManager.FullPaths);
            }
            module.LineMap.Entries.Add(e);
        }

        void Pragma(int l, string args)
        {
            string[] w = args.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > 0 && w[0] == "checksum") return;
            if (w.Length == 0 || w[0] != "warning") { module.ErrorAt(ERRORCATEGORY.TOKENIZATION, CSCERRID.WRN_IllegalPragma, l, dirPos, l, dirPos + 1); return; }
            if (w.Length < 2 || (w[1] != "disable" && w[1] != "restore"))
            {
                module.ErrorAt(ERRORCATEGORY.TOKENIZATION, CSCERRID.WRN_IllegalPPWarning, l, dirPos, l, dirPos + 1);
                return;
            }
            List<CWarningMap.Entry> map = module.LexDataBlock.WarningMap.Entries;
            bool disable = w[1] == "disable";
            if (w.Length < 3) { map.Add(new CWarningMap.Entry { Line = l, Disable = disable }); return; }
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
            IfState st = ifStack[ifStack.Count - 1];
            int depth = 0;
            while (true)
            {
                SkipToEol();
                if (AtEnd) return;
                NewLine();
                while (!AtEnd && !IsNewLine(Cur) && char.IsWhiteSpace(Cur)) pos++;
                if (Cur != '#') continue;
                int hashCol, l = line;
                string name = ReadDirective(out hashCol);
                if (name == "if") depth++;
                else if (name == "endif" && depth > 0) depth--;
                else if (depth > 0) continue;
                else if (name == "endif") { ifStack.RemoveAt(ifStack.Count - 1); EndOfLine(Args(), 0); return; }
                else if (name == "elif" || name == "else")
                {
                    if (st.ElseSeen) { Error(CSCERRID.ERR_UnexpectedDirective, l, hashCol); continue; }
                    st.ElseSeen = name == "else";
                    bool take = !st.AnyTaken && (name == "else" || Evaluate(Args()));
                    if (take) { st.AnyTaken = true; return; }
                }
            }
        }

        // ===== #if expressions: || && == != ! ( ) true false symbols =====
        string expr; int ep; bool exprBad;

        bool Evaluate(string s)
        {
            expr = s; ep = 0; exprBad = false;
            bool v = PPOr();
            SkipExprSpace();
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

        bool PPOr() { bool v = PPAnd(); while (PPEat("||")) v |= PPAnd(); return v; }
        bool PPAnd() { bool v = PPEq(); while (PPEat("&&")) v &= PPEq(); return v; }

        bool PPEq()
        {
            bool v = PPUnary();
            while (true)
            {
                if (PPEat("==")) v = v == PPUnary();
                else if (PPEat("!=")) v = v != PPUnary();
                else return v;
            }
        }

        bool PPUnary()
        {
            if (PPEat("!")) return !PPUnary();
            if (PPEat("("))
            {
                bool v = PPOr();
                if (!PPEat(")")) exprBad = true;
                return v;
            }
            SkipExprSpace();
            int s = ep;
            while (ep < expr.Length && CNameManager.IsIdentifierPart(expr[ep])) ep++;
            string w = expr.Substring(s, ep - s);
            if (w.Length == 0 || !CNameManager.IsIdentifierStart(w[0])) { exprBad = true; return false; }
            return w == "true" || (w != "false" && module.IsSymbolDefined(w));
        }
    }
}
