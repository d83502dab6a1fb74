using System;
using System.Collections.Generic;

namespace Elcs
{
    // Statements.
    internal partial class CParser
    {
        // '{' statements '}' at the current token (closeIndex: unused, the block ends at its own '}').
        internal BASENODE ParseBlock(BASENODE parent, int closeIndex)
        {
            BLOCKNODE b = Alloc<BLOCKNODE>(NODEKIND.BLOCK, parent);
            if (Eat(TOKENID.OPENCURLY) < 0) { b.CloseCurlyIndex = cur - 1; return b; }
            b.StatementsNode = ParseStatements(b, false);
            b.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY);
            if (b.CloseCurlyIndex < 0) b.CloseCurlyIndex = cur - 1;
            return b;
        }

        // Statements up to '}' (or a case label when inCase); a member keyword ends them too (a '}' is missing).
        STATEMENTNODE ParseStatements(BASENODE parent, bool inCase)
        {
            List<STATEMENTNODE> ss = new List<STATEMENTNODE>();
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE && !(inCase && IsCaseLabel()))
            {
                switch (CurID)
                {
                    case TOKENID.PUBLIC: case TOKENID.PRIVATE: case TOKENID.PROTECTED: case TOKENID.INTERNAL: case TOKENID.ABSTRACT:
                    case TOKENID.OVERRIDE: case TOKENID.VIRTUAL: case TOKENID.SEALED: case TOKENID.EXTERN: case TOKENID.NAMESPACE:
                    case TOKENID.CLASS: case TOKENID.INTERFACE: case TOKENID.ENUM: case TOKENID.EVENT:
                        return Chain(ss, parent);
                }
                int start = cur;
                STATEMENTNODE s = ParseStatement(parent);
                if (s != null) ss.Add(s);
                if (cur == start) Next();
            }
            return Chain(ss, parent);
        }

        bool IsCaseLabel() { return CurID == TOKENID.CASE || (CurID == TOKENID.DEFAULT && PeekID(1) == TOKENID.COLON); }

        STATEMENTNODE ParseEmbedded(BASENODE parent)
        {
            STATEMENTNODE s = ParseStatement(parent);
            if (s.Kind == NODEKIND.DECLSTMT || s.Kind == NODEKIND.LABEL) ErrorAtTok(s.TokenIndex, CSCERRID.ERR_BadEmbeddedStmt);
            return s;
        }

        BASENODE ParseParenExpr(BASENODE parent)
        {
            Eat(TOKENID.OPENPAREN);
            BASENODE e = ParseExpression(parent);
            Eat(TOKENID.CLOSEPAREN);
            return e;
        }

        STATEMENTNODE ParseStatement(BASENODE parent)
        {
            int start = cur;
            switch (CurID)
            {
                case TOKENID.OPENCURLY: return (STATEMENTNODE)ParseBlock(parent, -1);
                case TOKENID.SEMICOLON: Next(); return Alloc<STATEMENTNODE>(NODEKIND.EMPTYSTMT, parent, start);
                case TOKENID.IF:
                    {
                        IFSTMTNODE s = Alloc<IFSTMTNODE>(NODEKIND.IF, parent);
                        Next();
                        s.ConditionNode = ParseParenExpr(s);
                        s.StatementNode = ParseEmbedded(s);
                        if (CurID == TOKENID.ELSE) { Next(); s.ElseNode = ParseEmbedded(s); }
                        return s;
                    }
                case TOKENID.WHILE: case TOKENID.LOCK:
                    {
                        LOOPSTMTNODE s = Alloc<LOOPSTMTNODE>(CurID == TOKENID.WHILE ? NODEKIND.WHILE : NODEKIND.LOCK, parent);
                        Next();
                        s.ExpressionNode = ParseParenExpr(s);
                        s.StatementNode = ParseEmbedded(s);
                        return s;
                    }
                case TOKENID.DO:
                    {
                        LOOPSTMTNODE s = Alloc<LOOPSTMTNODE>(NODEKIND.DO, parent);
                        Next();
                        s.StatementNode = ParseEmbedded(s);
                        Eat(TOKENID.WHILE);
                        s.ExpressionNode = ParseParenExpr(s);
                        Eat(TOKENID.SEMICOLON);
                        return s;
                    }
                case TOKENID.FOR: return ParseFor(parent);
                case TOKENID.FOREACH:
                    {
                        FORSTMTNODE f = Alloc<FORSTMTNODE>(NODEKIND.FOR, parent);
                        f.Flags |= NODEFLAGS.FOR_FOREACH;
                        Next();
                        Eat(TOKENID.OPENPAREN);
                        DECLSTMTNODE d = Alloc<DECLSTMTNODE>(NODEKIND.DECLSTMT, f);
                        d.TypeNode = ParseLocalType(d);
                        VARDECLNODE v = Alloc<VARDECLNODE>(NODEKIND.VARDECL, d);
                        v.DeclarationsNode = d;
                        v.NameNode = ParseIdentifier(v);
                        d.VariablesNode = v;
                        f.InitialNode = d;
                        f.InKeyword = cur;
                        Eat(TOKENID.IN);
                        f.ExpressionNode = ParseExpression(f);
                        f.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
                        f.StatementNode = ParseEmbedded(f);
                        return f;
                    }
                case TOKENID.FIXED:
                    return ParseResourceStatement(parent, NODEFLAGS.FIXED_DECL);
                case TOKENID.USING:
                    if (PeekID(1) == TOKENID.OPENPAREN) return ParseResourceStatement(parent, NODEFLAGS.USING_DECL);
                    break;
                case TOKENID.SWITCH: return ParseSwitch(parent);
                case TOKENID.TRY: return ParseTry(parent);
                case TOKENID.BREAK: case TOKENID.CONTINUE:
                    {
                        EXPRSTMTNODE s = Alloc<EXPRSTMTNODE>(CurID == TOKENID.BREAK ? NODEKIND.BREAK : NODEKIND.CONTINUE, parent);
                        Next();
                        Eat(TOKENID.SEMICOLON);
                        return s;
                    }
                case TOKENID.RETURN: case TOKENID.THROW:
                    {
                        EXPRSTMTNODE s = Alloc<EXPRSTMTNODE>(CurID == TOKENID.RETURN ? NODEKIND.RETURN : NODEKIND.THROW, parent);
                        Next();
                        if (CurID != TOKENID.SEMICOLON && CurID != TOKENID.CLOSECURLY) s.ArgumentsNode = ParseExpression(s);
                        Eat(TOKENID.SEMICOLON);
                        return s;
                    }
                case TOKENID.GOTO:
                    {
                        EXPRSTMTNODE s = Alloc<EXPRSTMTNODE>(NODEKIND.GOTO, parent);
                        Next();
                        if (CurID == TOKENID.CASE) { Next(); s.Flags |= NODEFLAGS.GOTO_CASE; s.ArgumentsNode = ParseExpression(s); }
                        else if (CurID == TOKENID.DEFAULT) { Next(); s.Flags |= NODEFLAGS.GOTO_CASE; }
                        else s.ArgumentsNode = ParseIdentifier(s);
                        Eat(TOKENID.SEMICOLON);
                        return s;
                    }
                case TOKENID.CHECKED: case TOKENID.UNCHECKED: case TOKENID.UNSAFE:
                    if (PeekID(1) == TOKENID.OPENCURLY)
                    {
                        LABELSTMTNODE s = Alloc<LABELSTMTNODE>(CurID == TOKENID.UNSAFE ? NODEKIND.UNSAFE : NODEKIND.CHECKED, parent);
                        if (CurID == TOKENID.UNCHECKED) s.Flags |= NODEFLAGS.UNCHECKED;
                        Next();
                        s.StatementNode = (STATEMENTNODE)ParseBlock(s, -1);
                        return s;
                    }
                    break;
                case TOKENID.CONST:
                    {
                        Next();
                        DECLSTMTNODE d = ParseLocalDecl(parent, NODEFLAGS.CONST_DECL);
                        d.TokenIndex = start;
                        Eat(TOKENID.SEMICOLON);
                        return d;
                    }
                case TOKENID.IDENTIFIER:
                    if (PeekID(1) == TOKENID.COLON)
                    {
                        LABELSTMTNODE s = Alloc<LABELSTMTNODE>(NODEKIND.LABEL, parent);
                        s.LabelNode = ParseIdentifier(s);
                        Next();
                        s.StatementNode = ParseStatement(s);
                        return s;
                    }
                    if (CurIs("yield") && (PeekID(1) == TOKENID.RETURN || PeekID(1) == TOKENID.BREAK))
                    {
                        EXPRSTMTNODE s = Alloc<EXPRSTMTNODE>(NODEKIND.YIELD, parent);
                        Next();
                        if (Next() >= 0 && TokID(cur - 1) == TOKENID.RETURN) s.ArgumentsNode = ParseExpression(s);
                        Eat(TOKENID.SEMICOLON);
                        return s;
                    }
                    break;
            }
            if (IsLocalDecl()) { DECLSTMTNODE d = ParseLocalDecl(parent, NODEFLAGS.NONE); Eat(TOKENID.SEMICOLON); return d; }
            EXPRSTMTNODE e = Alloc<EXPRSTMTNODE>(NODEKIND.EXPRSTMT, parent);
            e.ArgumentsNode = ParseExpression(e);
            if (cur != start) Eat(TOKENID.SEMICOLON);
            return e;
        }

        bool IsLocalDecl()
        {
            int i = cur;
            if (!ScanType(ref i) || TokID(i) != TOKENID.IDENTIFIER) return false;
            TOKENID n = TokID(i + 1);
            return TokID(i - 1) != TOKENID.QUESTION || n == TOKENID.EQUAL || n == TOKENID.SEMICOLON || n == TOKENID.COMMA;
        }

        TYPEBASENODE ParseLocalType(BASENODE parent)
        {
            if (!CurIs("var") || PeekID(1) != TOKENID.IDENTIFIER) return ParseType(parent);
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
                VARDECLNODE v = ParseVarDecl(d, null, flags == NODEFLAGS.CONST_DECL, true);
                d.NewFlags |= v.NewFlags;
                vs.Add(v);
            } while (CurID == TOKENID.COMMA && Next() >= 0);
            d.VariablesNode = MakeList(vs, d);
            return d;
        }

        FORSTMTNODE ParseFor(BASENODE parent)
        {
            FORSTMTNODE f = Alloc<FORSTMTNODE>(NODEKIND.FOR, parent);
            Next();
            Eat(TOKENID.OPENPAREN);
            if (CurID != TOKENID.SEMICOLON) f.InitialNode = IsLocalDecl() ? ParseLocalDecl(f, NODEFLAGS.NONE) : ParseExpressionList(f);
            Eat(TOKENID.SEMICOLON);
            if (CurID != TOKENID.SEMICOLON) f.ExpressionNode = ParseExpression(f);
            Eat(TOKENID.SEMICOLON);
            if (CurID != TOKENID.CLOSEPAREN) f.IncrementNode = ParseExpressionList(f);
            f.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
            f.StatementNode = ParseEmbedded(f);
            return f;
        }

        // using (...) / fixed (...) statement: a FOR node with USING_DECL / FIXED_DECL.
        FORSTMTNODE ParseResourceStatement(BASENODE parent, NODEFLAGS flag)
        {
            FORSTMTNODE f = Alloc<FORSTMTNODE>(NODEKIND.FOR, parent);
            f.Flags |= flag;
            Next();
            Eat(TOKENID.OPENPAREN);
            f.InitialNode = flag == NODEFLAGS.FIXED_DECL || IsLocalDecl() ? (BASENODE)ParseLocalDecl(f, NODEFLAGS.NONE) : ParseExpression(f);
            f.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
            f.StatementNode = ParseEmbedded(f);
            return f;
        }

        BASENODE ParseExpressionList(BASENODE parent)
        {
            List<BASENODE> es = new List<BASENODE>();
            do es.Add(ParseExpression(parent)); while (CurID == TOKENID.COMMA && Next() >= 0);
            return MakeList(es, parent);
        }

        SWITCHSTMTNODE ParseSwitch(BASENODE parent)
        {
            SWITCHSTMTNODE s = Alloc<SWITCHSTMTNODE>(NODEKIND.SWITCH, parent);
            Next();
            s.ExpressionNode = ParseParenExpr(s);
            s.OpenCurlyIndex = Eat(TOKENID.OPENCURLY);
            List<CASENODE> cases = new List<CASENODE>();
            while (s.OpenCurlyIndex >= 0 && CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                if (!IsCaseLabel()) { ErrorAfterPrev(CSCERRID.ERR_SyntaxError, Text(TOKENID.CASE)); break; }
                CASENODE c = Alloc<CASENODE>(NODEKIND.CASE, s);
                List<UNOPNODE> labels = new List<UNOPNODE>();
                while (IsCaseLabel())
                {
                    UNOPNODE l = NewUnop(NODEKIND.CASELABEL, OPERATOR.NONE, c, Next());
                    if (TokID(cur - 1) == TOKENID.CASE) l.Operand = ParseExpression(l);
                    Eat(TOKENID.COLON);
                    labels.Add(l);
                }
                c.LabelsNode = MakeList(labels, c);
                c.StatementsNode = ParseStatements(c, true);
                cases.Add(c);
            }
            s.CasesNode = MakeList(cases, s);
            s.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY);
            return s;
        }

        TRYSTMTNODE ParseTry(BASENODE parent)
        {
            int tryTok = Next();
            BLOCKNODE block = (BLOCKNODE)ParseBlock(null, -1);
            List<CATCHNODE> catches = new List<CATCHNODE>();
            bool general = false;
            while (CurID == TOKENID.CATCH)
            {
                CATCHNODE c = Alloc<CATCHNODE>(NODEKIND.CATCH, null);
                if (general) Error(CSCERRID.ERR_TooManyCatches);
                Next();
                if (CurID == TOKENID.OPENPAREN)
                {
                    Next();
                    c.TypeNode = ParseType(c);
                    if (CurID == TOKENID.IDENTIFIER) c.NameNode = ParseIdentifier(c);
                    Eat(TOKENID.CLOSEPAREN);
                }
                else general = true;
                c.BlockNode = (BLOCKNODE)ParseBlock(c, -1);
                catches.Add(c);
            }
            BLOCKNODE fin = null;
            if (CurID == TOKENID.FINALLY) { Next(); fin = (BLOCKNODE)ParseBlock(null, -1); }
            if (catches.Count == 0 && fin == null) ErrorAfterPrev(CSCERRID.ERR_ExpectedEndTry);
            TRYSTMTNODE t = Alloc<TRYSTMTNODE>(NODEKIND.TRY, parent, tryTok);
            t.Flags = NODEFLAGS.TRY_CATCH;
            t.BlockNode = Adopt(block, t);
            t.CatchNode = MakeList(catches, t);
            if (fin == null) return t;
            if (catches.Count > 0)
            {
                TRYSTMTNODE outer = Alloc<TRYSTMTNODE>(NODEKIND.TRY, parent, tryTok);
                BLOCKNODE wrap = Alloc<BLOCKNODE>(NODEKIND.BLOCK, outer, tryTok);
                wrap.StatementsNode = Adopt(t, wrap);
                wrap.CloseCurlyIndex = catches[catches.Count - 1].BlockNode.CloseCurlyIndex;
                outer.BlockNode = wrap;
                t = outer;
            }
            t.Flags = NODEFLAGS.TRY_FINALLY;
            t.CatchNode = Adopt(fin, t);
            return t;
        }
    }
}
