/*
 * Parses statements into nodes by recursive descent, and every method here moves the shared token
 * cursor cur. ParseBlock and ParseStatements collect statement lists. ParseStatement picks the
 * form from the current keyword: it handles if, loops and jumps itself and hands for, foreach,
 * using, fixed, switch and try to ParseFor, ParseSwitch and ParseTry. Anything else becomes a
 * local declaration or an expression statement. Bodies of if, loops and for go through
 * ParseEmbedded. IsLocalDecl decides between a declaration and an expression by scanning ahead
 * with a private index, before any token is consumed.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal partial class CParser
    {
        // '{' statements '}' at the current token (closeIndex: unused, the block ends at its own '}').
        internal BASENODE ParseBlock(BASENODE parent, int closeIndex)
        {
            BLOCKNODE b = Alloc<BLOCKNODE>(NODEKIND.BLOCK, parent);
            // Statements are parsed only when a '{' is eaten; without it the block has no
            // statements and this call consumes no statement tokens.
            if (Eat(TOKENID.OPENCURLY) >= 0) { b.StatementsNode = ParseStatements(b, false); b.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY); }
            // If Eat did not find the closing '}', the close index falls back to cur - 1, the last
            // token consumed, so the block still has an end position.
            if (b.CloseCurlyIndex < 0) b.CloseCurlyIndex = cur - 1;
            return b;
        }

        // Statements up to '}' (or a case label when inCase); a member keyword ends them too (a '}' is missing).
        STATEMENTNODE ParseStatements(BASENODE parent, bool inCase)
        {
            List<STATEMENTNODE> ss = new List<STATEMENTNODE>();
            // Inside a switch section (inCase) the list also stops at the next case or default
            // label, which ParseSwitch then reads as the start of a new section.
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE && !(inCase && IsCaseLabel()))
            {
                switch (CurID)
                {
                    // Returning here leaves the modifier or type keyword as the current token, so
                    // the enclosing member-level parse can pick it up.
                    case TOKENID.PUBLIC: case TOKENID.PRIVATE: case TOKENID.PROTECTED: case TOKENID.INTERNAL: case TOKENID.ABSTRACT:
                    case TOKENID.OVERRIDE: case TOKENID.VIRTUAL: case TOKENID.SEALED: case TOKENID.EXTERN: case TOKENID.NAMESPACE:
                    case TOKENID.CLASS: case TOKENID.INTERFACE: case TOKENID.ENUM: case TOKENID.EVENT:
                        return Chain(ss, parent);
                }
                int start = cur;
                ss.Add(ParseStatement(parent));
                // A statement that consumed nothing would leave cur unchanged and loop forever;
                // skipping one token guarantees progress on a token no statement can start with.
                if (cur == start) Next();
            }
            return Chain(ss, parent);
        }

        /// <summary>
        /// 'default' is a label only when a ':' follows, so "default:" is a label while
        /// "default(int)" stays an expression.
        /// </summary>
        bool IsCaseLabel() { return CurID == TOKENID.CASE || (CurID == TOKENID.DEFAULT && PeekID(1) == TOKENID.COLON); }

        STATEMENTNODE ParseEmbedded(BASENODE parent)
        {
            // The statement is fully parsed and returned even when it is a declaration or a label,
            // so parsing goes on after the error, which is reported at the statement's first
            // token.
            STATEMENTNODE s = ParseStatement(parent);
            if (s.Kind == NODEKIND.DECLSTMT || s.Kind == NODEKIND.LABEL) ErrorAtTok(s.TokenIndex, CSCERRID.ERR_BadEmbeddedStmt);
            return s;
        }

        BASENODE ParseParenExpr(BASENODE parent)
        {
            // The parentheses are eaten around the expression, and the expression is parsed
            // whether or not they are present.
            Eat(TOKENID.OPENPAREN);
            BASENODE e = ParseExpression(parent);
            Eat(TOKENID.CLOSEPAREN);
            return e;
        }

        /// <summary>
        /// The node is allocated while the keyword is still the current token, and only then is the
        /// keyword skipped, so callers continue right after it.
        /// </summary>
        T Keyword<T>(NODEKIND kind, BASENODE parent, NODEFLAGS flags = NODEFLAGS.NONE) where T : BASENODE, new()
        {
            T n = Alloc<T>(kind, parent);
            n.Flags = flags;
            Next();
            return n;
        }

        /// <summary>
        /// The ';' is eaten regardless of its result, so a missing semicolon does not stop the
        /// statement from being returned.
        /// </summary>
        T EndStatement<T>(T s) where T : STATEMENTNODE { Eat(TOKENID.SEMICOLON); return s; }

        STATEMENTNODE ParseStatement(BASENODE parent)
        {
            int start = cur;
            TOKENID id = CurID;
            switch (id)
            {
                case TOKENID.OPENCURLY: return (STATEMENTNODE)ParseBlock(parent, -1);
                case TOKENID.SEMICOLON: return Keyword<STATEMENTNODE>(NODEKIND.EMPTYSTMT, parent);
                case TOKENID.IF:
                    IFSTMTNODE i = Keyword<IFSTMTNODE>(NODEKIND.IF, parent);
                    i.ConditionNode = ParseParenExpr(i);
                    i.StatementNode = ParseEmbedded(i);
                    // The inner statement is parsed before this check, so an 'else' binds to the
                    // nearest unmatched 'if'. In "if (a) if (b) x; else y;" the else belongs to
                    // the inner if.
                    if (CurID == TOKENID.ELSE) { Next(); i.ElseNode = ParseEmbedded(i); }
                    return i;
                case TOKENID.WHILE: case TOKENID.LOCK: case TOKENID.DO:
                    // while, do and lock share one node type, and the kind is chosen from the
                    // keyword. lock has the same shape as while: "lock (expr) statement".
                    LOOPSTMTNODE l = Keyword<LOOPSTMTNODE>(id == TOKENID.WHILE ? NODEKIND.WHILE : id == TOKENID.DO ? NODEKIND.DO : NODEKIND.LOCK, parent);
                    if (id == TOKENID.DO) { l.StatementNode = ParseEmbedded(l); Eat(TOKENID.WHILE); }
                    l.ExpressionNode = ParseParenExpr(l);
                    if (id == TOKENID.DO) return EndStatement(l);
                    l.StatementNode = ParseEmbedded(l);
                    return l;
                case TOKENID.FOR: case TOKENID.FOREACH: case TOKENID.FIXED:
                    // The flag tells ParseFor which form to read: NONE for for, FIXED_DECL for
                    // fixed, FOR_FOREACH for foreach.
                    return ParseFor(parent, id == TOKENID.FOR ? NODEFLAGS.NONE : id == TOKENID.FIXED ? NODEFLAGS.FIXED_DECL : NODEFLAGS.FOR_FOREACH);
                case TOKENID.USING:
                    // 'using' is a statement only when '(' follows. Otherwise the break sends it
                    // to the declaration or expression path at the end.
                    if (PeekID(1) == TOKENID.OPENPAREN) return ParseFor(parent, NODEFLAGS.USING_DECL);
                    break;
                case TOKENID.SWITCH: return ParseSwitch(parent);
                case TOKENID.TRY: return ParseTry(parent);
                case TOKENID.BREAK: return EndStatement(Keyword<EXPRSTMTNODE>(NODEKIND.BREAK, parent));
                case TOKENID.CONTINUE: return EndStatement(Keyword<EXPRSTMTNODE>(NODEKIND.CONTINUE, parent));
                case TOKENID.RETURN: case TOKENID.THROW:
                    EXPRSTMTNODE r = Keyword<EXPRSTMTNODE>(id == TOKENID.RETURN ? NODEKIND.RETURN : NODEKIND.THROW, parent);
                    // The operand is optional: "return;" or a return directly before '}' leaves
                    // ArgumentsNode unset.
                    if (CurID != TOKENID.SEMICOLON && CurID != TOKENID.CLOSECURLY) r.ArgumentsNode = ParseExpression(r);
                    return EndStatement(r);
                case TOKENID.GOTO:
                    EXPRSTMTNODE g = Keyword<EXPRSTMTNODE>(NODEKIND.GOTO, parent);
                    if (CurID == TOKENID.CASE || CurID == TOKENID.DEFAULT) g.Flags |= NODEFLAGS.GOTO_CASE;
                    // There are three forms. "goto default;" sets GOTO_CASE and has no argument.
                    // "goto case X;" sets GOTO_CASE, skips 'case' inside the condition and parses
                    // X as an expression. "goto L;" takes an identifier.
                    if (CurID == TOKENID.DEFAULT) Next();
                    else g.ArgumentsNode = CurID == TOKENID.CASE && Next() >= 0 ? ParseExpression(g) : ParseIdentifier(g);
                    return EndStatement(g);
                case TOKENID.CHECKED: case TOKENID.UNCHECKED: case TOKENID.UNSAFE:
                    // These keywords start a statement only before a '{'. "checked(x)" is an
                    // expression and goes through the generic path below.
                    if (PeekID(1) != TOKENID.OPENCURLY) break;
                    // checked and unchecked share the CHECKED kind and are told apart only by the
                    // UNCHECKED flag.
                    LABELSTMTNODE c = Keyword<LABELSTMTNODE>(id == TOKENID.UNSAFE ? NODEKIND.UNSAFE : NODEKIND.CHECKED, parent,
                        id == TOKENID.UNCHECKED ? NODEFLAGS.UNCHECKED : NODEFLAGS.NONE);
                    c.StatementNode = (STATEMENTNODE)ParseBlock(c, -1);
                    return c;
                case TOKENID.CONST:
                    Next();
                    DECLSTMTNODE d = ParseLocalDecl(parent, NODEFLAGS.CONST_DECL);
                    // The 'const' token was skipped before ParseLocalDecl ran, so TokenIndex is
                    // moved back so that the declaration starts at 'const'.
                    d.TokenIndex = start;
                    return EndStatement(d);
                case TOKENID.IDENTIFIER:
                    // "name:" is a label. The statement after it is parsed with ParseStatement,
                    // which may itself be another label.
                    if (PeekID(1) == TOKENID.COLON)
                    {
                        LABELSTMTNODE s = Alloc<LABELSTMTNODE>(NODEKIND.LABEL, parent);
                        s.LabelNode = ParseIdentifier(s);
                        Next();
                        s.StatementNode = ParseStatement(s);
                        return s;
                    }
                    // 'yield' is treated as a keyword only in "yield return" and "yield break";
                    // otherwise it is an ordinary identifier.
                    if (CurIs("yield") && (PeekID(1) == TOKENID.RETURN || PeekID(1) == TOKENID.BREAK))
                    {
                        EXPRSTMTNODE y = Keyword<EXPRSTMTNODE>(NODEKIND.YIELD, parent);
                        // Keyword has already skipped 'yield'. This Next skips return or break and
                        // returns that token's index, so only "yield return" gets an expression.
                        if (TokID(Next()) == TOKENID.RETURN) y.ArgumentsNode = ParseExpression(y);
                        return EndStatement(y);
                    }
                    break;
            }
            // Fallback path: a declaration when the lookahead finds "Type name", otherwise an
            // expression statement.
            if (IsLocalDecl()) return EndStatement(ParseLocalDecl(parent, NODEFLAGS.NONE));
            EXPRSTMTNODE e = Alloc<EXPRSTMTNODE>(NODEKIND.EXPRSTMT, parent);
            e.ArgumentsNode = ParseExpression(e);
            return cur != start ? EndStatement(e) : e;
        }

        bool IsLocalDecl()
        {
            int i = cur;
            if (!ScanType(ref i) || TokID(i) != TOKENID.IDENTIFIER) return false;
            TOKENID n = TokID(i + 1);
            // After the type an identifier must follow. If the scanned type ended in '?', the
            // input may be a conditional instead, so a declaration also needs '=', ';' or ','
            // after the name. "int? y = 0;" is a declaration; in "x ? y : z;" the ':' after y
            // makes it an expression.
            return TokID(i - 1) != TOKENID.QUESTION || n == TOKENID.EQUAL || n == TOKENID.SEMICOLON || n == TOKENID.COMMA;
        }

        TYPEBASENODE ParseLocalType(BASENODE parent)
        {
            // 'var' is implicit only before an identifier ("var x"); anything else, including a
            // type actually named var used differently, goes to ParseType.
            if (!CurIs("var") || PeekID(1) != TOKENID.IDENTIFIER) return ParseType(parent);
            // Next skips 'var' and returns its index, which becomes the implicit type node's
            // position.
            return Alloc<IMPLICITTYPENODE>(NODEKIND.IMPLICITTYPE, parent, Next());
        }

        DECLSTMTNODE ParseLocalDecl(BASENODE parent, NODEFLAGS flags)
        {
            DECLSTMTNODE d = Alloc<DECLSTMTNODE>(NODEKIND.DECLSTMT, parent);
            d.Flags = flags;
            d.TypeNode = ParseLocalType(d);
            List<VARDECLNODE> vs = new List<VARDECLNODE>();
            do
            {
                // Each declarator is parsed with the const flag when this is a const declaration.
                // Its NewFlags are merged into the statement, and the comma is consumed in the
                // loop condition.
                vs.Add(ParseVarDecl(d, null, flags == NODEFLAGS.CONST_DECL, true));
                d.NewFlags |= vs[vs.Count - 1].NewFlags;
            } while (CurID == TOKENID.COMMA && Next() >= 0);
            d.VariablesNode = MakeList(vs, d);
            return d;
        }

        // for, foreach (FOR_FOREACH), using (USING_DECL) and fixed (FIXED_DECL) statements: FOR nodes.
        FORSTMTNODE ParseFor(BASENODE parent, NODEFLAGS flag)
        {
            FORSTMTNODE f = Keyword<FORSTMTNODE>(NODEKIND.FOR, parent, flag);
            // The parts then depend on the flag. foreach reads "Type name in expr". fixed always
            // reads a declaration. using reads a declaration if IsLocalDecl says so, otherwise an
            // expression as in "using (x)". for reads three ';'-separated parts.
            Eat(TOKENID.OPENPAREN);
            if (flag == NODEFLAGS.FOR_FOREACH)
            {
                DECLSTMTNODE d = Alloc<DECLSTMTNODE>(NODEKIND.DECLSTMT, f);
                d.TypeNode = ParseLocalType(d);
                VARDECLNODE v = Alloc<VARDECLNODE>(NODEKIND.VARDECL, d);
                // The single foreach variable points back to its declaration statement, as
                // declarators built by ParseLocalDecl do.
                v.DeclarationsNode = d;
                v.NameNode = ParseIdentifier(v);
                d.VariablesNode = v;
                f.InitialNode = d;
                // InKeyword records where 'in' is expected, before Eat runs.
                f.InKeyword = cur;
                Eat(TOKENID.IN);
                f.ExpressionNode = ParseExpression(f);
            }
            else if (flag != NODEFLAGS.NONE)
                f.InitialNode = flag == NODEFLAGS.FIXED_DECL || IsLocalDecl() ? (BASENODE)ParseLocalDecl(f, NODEFLAGS.NONE) : ParseExpression(f);
            else
            {
                // Each of the three parts is optional: "for (;;)" leaves InitialNode,
                // ExpressionNode and IncrementNode unset. The initializer and the increment may be
                // comma-separated expression lists.
                if (CurID != TOKENID.SEMICOLON) f.InitialNode = IsLocalDecl() ? ParseLocalDecl(f, NODEFLAGS.NONE) : ParseExpressionList(f);
                Eat(TOKENID.SEMICOLON);
                if (CurID != TOKENID.SEMICOLON) f.ExpressionNode = ParseExpression(f);
                Eat(TOKENID.SEMICOLON);
                if (CurID != TOKENID.CLOSEPAREN) f.IncrementNode = ParseExpressionList(f);
            }
            // All four forms end the same way: ')' and then an embedded body, which must not be a
            // bare declaration or label.
            f.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
            f.StatementNode = ParseEmbedded(f);
            return f;
        }

        BASENODE ParseExpressionList(BASENODE parent)
        {
            List<BASENODE> es = new List<BASENODE>();
            // At least one expression is always parsed, and each following comma is consumed
            // inside the loop condition.
            do es.Add(ParseExpression(parent)); while (CurID == TOKENID.COMMA && Next() >= 0);
            return MakeList(es, parent);
        }

        SWITCHSTMTNODE ParseSwitch(BASENODE parent)
        {
            SWITCHSTMTNODE s = Keyword<SWITCHSTMTNODE>(NODEKIND.SWITCH, parent);
            s.ExpressionNode = ParseParenExpr(s);
            s.OpenCurlyIndex = Eat(TOKENID.OPENCURLY);
            List<CASENODE> cases = new List<CASENODE>();
            // Sections are read only when the '{' was eaten, and the loop stops at '}' or end of
            // file.
            while (s.OpenCurlyIndex >= 0 && CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                // A section must begin with a label. Any other token reports an error after the
                // previous token and abandons the remaining sections; the closing '}' is still
                // eaten below.
                if (!IsCaseLabel()) { ErrorAfterPrev(CSCERRID.ERR_SyntaxError, Text(TOKENID.CASE)); break; }
                CASENODE c = Alloc<CASENODE>(NODEKIND.CASE, s);
                List<UNOPNODE> labels = new List<UNOPNODE>();
                // Consecutive labels such as "case 1: case 2:" all go into one CASENODE that
                // shares a single statement list.
                while (IsCaseLabel())
                {
                    UNOPNODE l = NewUnop(NODEKIND.CASELABEL, OPERATOR.NONE, c, Next());
                    if (TokID(cur - 1) == TOKENID.CASE) l.Operand = ParseExpression(l);
                    Eat(TOKENID.COLON);
                    labels.Add(l);
                }
                c.LabelsNode = MakeList(labels, c);
                // Passing inCase makes the statement list end at the next label as well as at '}'.
                c.StatementsNode = ParseStatements(c, true);
                cases.Add(c);
            }
            s.CasesNode = MakeList(cases, s);
            s.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY);
            return s;
        }

        TRYSTMTNODE ParseTry(BASENODE parent)
        {
            // The node starts as a try-catch. It is changed to TRY_FINALLY only when a finally
            // clause follows.
            TRYSTMTNODE t = Keyword<TRYSTMTNODE>(NODEKIND.TRY, parent, NODEFLAGS.TRY_CATCH);
            t.BlockNode = (BLOCKNODE)ParseBlock(t, -1);
            List<CATCHNODE> catches = new List<CATCHNODE>();
            bool general = false;
            while (CurID == TOKENID.CATCH)
            {
                // After a general catch with no parenthesized type, each further catch is reported
                // and is still parsed.
                if (general) Error(CSCERRID.ERR_TooManyCatches);
                CATCHNODE c = Keyword<CATCHNODE>(NODEKIND.CATCH, null);
                general = CurID != TOKENID.OPENPAREN;
                if (!general)
                {
                    Next();
                    c.TypeNode = ParseType(c);
                    // The variable name is optional, so "catch (Exception)" leaves NameNode unset.
                    if (CurID == TOKENID.IDENTIFIER) c.NameNode = ParseIdentifier(c);
                    Eat(TOKENID.CLOSEPAREN);
                }
                c.BlockNode = (BLOCKNODE)ParseBlock(c, -1);
                catches.Add(c);
            }
            t.CatchNode = MakeList(catches, t);
            // Without a finally the result is a plain try-catch. If there was no catch either, the
            // missing clause is reported.
            if (CurID != TOKENID.FINALLY)
            {
                if (catches.Count == 0) ErrorAfterPrev(CSCERRID.ERR_ExpectedEndTry);
                return t;
            }
            // try/catch/finally is restructured into two nodes. An outer finally-try gets a block
            // holding the catch-try: "try A catch B finally C" becomes TRY_FINALLY{ BLOCK{
            // TRY_CATCH(A, B) } } C. The wrapper block ends where the last catch block ends.
            if (catches.Count > 0)
            {
                TRYSTMTNODE outer = Alloc<TRYSTMTNODE>(NODEKIND.TRY, parent, t.TokenIndex);
                BLOCKNODE wrap = Alloc<BLOCKNODE>(NODEKIND.BLOCK, outer, t.TokenIndex);
                wrap.StatementsNode = Adopt(t, wrap);
                wrap.CloseCurlyIndex = catches[catches.Count - 1].BlockNode.CloseCurlyIndex;
                outer.BlockNode = wrap;
                t = outer;
            }
            // This skips the 'finally' keyword.
            Next();
            t.Flags = NODEFLAGS.TRY_FINALLY;
            // For a TRY_FINALLY node, CatchNode holds the finally block.
            t.CatchNode = ParseBlock(t, -1);
            return t;
        }
    }
}
