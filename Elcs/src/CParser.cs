using System;
using System.Collections.Generic;

namespace Elcs
{
    // Turns the tokens of a CSourceModule into the NODE.cs trees (grammar in CParser.Decl/Member/Stmt/Expr/Query.cs).
    // TokenIndex: the node's first token, but the name token of a declaration ('operator', 'this' of an indexer), so
    // that errors point at the name. Modifiers are in Flags (MOD_*). Shapes not obvious from NODE.cs:
    // - Lists: LIST(a, LIST(b, c)); statements, members, ATTRDECLs and ENUMMBRs chain through NextNode.
    // - A.B.C = DOT(DOT(A, B), C); alias::X = DOT(ALIASNAME, X); X<,> = OPENNAME; a made-up name has NAME_MISSING.
    //   int[][,] = ARRAYTYPE(ARRAYTYPE(int, 2), 1); a lone 'var' is IMPLICITTYPE.
    // - FIELD, CONST: a LIST of VARDECL, 'x = e' ArgumentsNode ASSIGN(NameNode, e). Event with accessors: PROPERTY
    //   with EVENT (GetNode add). Explicit implementation: NameNode DOT(I, name). ': base(a)': CTOR_BASE,
    //   ThisOrBaseCallNode CALL(OP BASE, args). ATTRDECL Target UNKNOWN if none.
    // - Statements: EXPRSTMTNODE also for BREAK, CONTINUE, RETURN, THROW, YIELD, GOTO (GOTO_CASE: the value, null
    //   for default). FOR_FOREACH: InitialNode a DECLSTMT, ExpressionNode the collection. try-catch-finally is a
    //   TRY_FINALLY whose BlockNode holds the TRY_CATCH.
    // - (T)e: BINOP CAST(T, e); a ? b : c: QUESTION(a, COLON(b, c)); a[i]: DEREF. NEW InitialNode: ARRAYINIT, or
    //   the LIST of an object/collection initializer (MOD_PRIVATE / MOD_PROTECTED); anonymous type MOD_INTERNAL,
    //   new[] MOD_PUBLIC. Lambda: LAMBDAEXPR (ArgumentsNode a LIST of PARAMETER). Query: QUERYEXPR(FromNode,
    //   QueryBodyNode: the clauses, then SELECT/GROUP, then QUERYCONTINUATION); each clause lambda takes the range
    //   variables in scope as PARAMETERs.
    internal partial class CParser
    {
        readonly CSourceModule module;
        readonly List<POSDATA> tokens;
        int cur;

        internal CParser(CSourceModule module) { this.module = module; tokens = module.LexDataBlock.Tokens; }

        internal static TOKINFO GetTokenInfo(TOKENID id) { return TokenTables.Tokens[(int)id]; }
        internal static OPINFO GetOperatorInfo(OPERATOR op) { return TokenTables.Operators[(int)op]; }

        CSTOKEN Tok(int i) { return (CSTOKEN)tokens[Math.Min(i, tokens.Count - 1)]; }
        TOKENID TokID(int i) { return Tok(i).TokenID; }
        CSTOKEN CurTok => Tok(cur);
        TOKENID CurID => Tok(cur).TokenID;
        TOKENID PeekID(int n) { return TokID(cur + n); }
        internal TOKENID CurrentTokenID() { return CurID; }
        internal int Rewind(int tokenIndex) { int old = cur; cur = tokenIndex; return old; }
        int Next() { int i = cur; if (CurID != TOKENID.ENDFILE) cur++; return i; }
        bool IsId(int i, string name) { return TokID(i) == TOKENID.IDENTIFIER && Tok(i).Name == name; }
        bool CurIs(string name) { return IsId(cur, name); }
        static bool IsKeyword(TOKENID id) { return id <= TOKENID.REFVALUE; }
        static bool IsPredefType(TOKENID id) { return GetTokenInfo(id).PredefType != PREDEFTYPE.UNDEFINED; }
        static string Text(TOKENID id) { return GetTokenInfo(id).Text; }

        string CurText
        {
            get
            {
                CSTOKEN t = CurTok;
                if (t.TokenID == TOKENID.ENDFILE || t.StopPos.LineIndex != t.LineIndex) return Text(t.TokenID);
                return module.SourceText.Text.Substring(module.LexDataBlock.LineOffsets[t.LineIndex] + t.CharIndex, t.StopPos.CharIndex - t.CharIndex);
            }
        }

        void ErrorAtTok(int i, CSCERRID id, params string[] args)
        {
            CSTOKEN t = Tok(i);
            module.ErrorAt(module.Category, id, t.LineIndex, t.CharIndex, t.StopPos.LineIndex, t.StopPos.CharIndex, args);
        }
        void Error(CSCERRID id, params string[] args) { ErrorAtTok(cur, id, args); }

        // A missing token is reported just after the token before it.
        void ErrorAfterPrev(CSCERRID id, params string[] args)
        {
            POSDATA p = Tok(Math.Max(cur - 1, 0)).StopPos;
            module.ErrorAt(module.Category, id, p.LineIndex, p.CharIndex, p.LineIndex, p.CharIndex + 1, args);
        }

        void ExpectedError(TOKENID id)
        {
            switch (id)
            {
                case TOKENID.SEMICOLON: ErrorAfterPrev(CSCERRID.ERR_SemicolonExpected); break;
                case TOKENID.CLOSEPAREN: ErrorAfterPrev(CSCERRID.ERR_CloseParenExpected); break;
                case TOKENID.CLOSECURLY: ErrorAfterPrev(CSCERRID.ERR_RbraceExpected); break;
                case TOKENID.OPENCURLY: ErrorAfterPrev(CSCERRID.ERR_LbraceExpected); break;
                case TOKENID.IDENTIFIER:
                    if (IsKeyword(CurID)) Error(CSCERRID.ERR_IdentifierExpectedKW, Text(CurID)); else Error(CSCERRID.ERR_IdentifierExpected);
                    break;
                default: ErrorAfterPrev(CSCERRID.ERR_SyntaxError, Text(id)); break;
            }
        }

        // Consumes the token if it is there, else reports it missing; gives its index or -1.
        int Eat(TOKENID id)
        {
            if (CurID == id) return Next();
            ExpectedError(id);
            return -1;
        }

        T Alloc<T>(NODEKIND kind, BASENODE parent, int tok = -1) where T : BASENODE, new()
        {
            return new T { Kind = kind, ParentNode = parent, TokenIndex = tok < 0 ? cur : tok };
        }

        static T Adopt<T>(T child, BASENODE parent) where T : BASENODE
        {
            if (child != null) child.ParentNode = parent;
            return child;
        }

        BINOPNODE NewBinop(NODEKIND kind, OPERATOR op, BASENODE parent, BASENODE p1, BASENODE p2, int tok = -1)
        {
            BINOPNODE b = Alloc<BINOPNODE>(kind, parent, tok >= 0 ? tok : p1 != null ? p1.TokenIndex : cur);
            b.Operator = op; b.Operand1 = Adopt(p1, b); b.Operand2 = Adopt(p2, b);
            return b;
        }

        UNOPNODE NewUnop(NODEKIND kind, OPERATOR op, BASENODE parent, int tok)
        {
            UNOPNODE u = Alloc<UNOPNODE>(kind, parent, tok);
            u.Operator = op;
            return u;
        }

        // The right-nested LIST of the items: a | LIST(a, b) | LIST(a, LIST(b, c)) ...
        BASENODE MakeList<T>(List<T> items, BASENODE parent) where T : BASENODE
        {
            if (items.Count == 0) return null;
            BASENODE node = items[items.Count - 1];
            for (int i = items.Count - 2; i >= 0; i--) node = NewBinop(NODEKIND.LIST, OPERATOR.NONE, null, items[i], node);
            return Adopt(node, parent);
        }

        static T Chain<T>(List<T> items, BASENODE parent) where T : BASENODE
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].ParentNode = parent;
                if (i > 0) { items[i - 1].NextNode = items[i]; items[i].PrevNode = items[i - 1]; }
            }
            return items.Count > 0 ? items[0] : null;
        }

        // extents: from the node's token to the last one found through its closing index or operands
        int LastToken(BASENODE n)
        {
            if (n is BLOCKNODE) return (n as BLOCKNODE).CloseCurlyIndex;
            if (n is AGGREGATENODE) return (n as AGGREGATENODE).CloseCurlyIndex;
            if (n is MEMBERNODE) return (n as MEMBERNODE).CloseIndex;
            if (n is CALLNODE) return (n as CALLNODE).CloseParenIndex;
            if (n is BINOPNODE) return Math.Max(LastToken((n as BINOPNODE).Operand2), LastToken((n as BINOPNODE).Operand1));
            if (n is UNOPNODE) return LastToken((n as UNOPNODE).Operand);
            if (n is EXPRSTMTNODE) return LastToken((n as EXPRSTMTNODE).ArgumentsNode);
            return n == null ? -1 : n.TokenIndex;
        }

        internal void GetTokenExtent(BASENODE node, out int first, out int last, ExtentFlags flags)
        {
            first = node.TokenIndex;
            last = Math.Max(first, LastToken(node));
        }

        internal bool GetExtent(LEXDATA lex, BASENODE node, ExtentFlags flags, POSDATA posStart, POSDATA posEnd)
        {
            int first, last;
            GetTokenExtent(node, out first, out last, flags);
            if (first < 0) return false;
            posStart.LineIndex = Tok(first).LineIndex; posStart.CharIndex = Tok(first).CharIndex;
            posEnd.LineIndex = Tok(last).StopPos.LineIndex; posEnd.CharIndex = Tok(last).StopPos.CharIndex;
            return true;
        }
    }
}
