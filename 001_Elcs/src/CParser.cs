using System;
using System.Collections.Generic;

namespace Elcs
{
    // Turns the tokens of a CSourceModule into the NODE.cs trees (grammar in CParser.Decl/Member/Stmt/Expr/Query.cs).
    //
    // Shapes not obvious from NODE.cs. TokenIndex: the node's first token, but the name token of a declared type,
    // delegate, method, ctor, dtor, property, event, enum member and variable ('operator' of an operator, 'this'
    // of an indexer), so that errors on them point at the name. Modifiers are in Flags (MOD_*).
    // - Lists: LIST BINOPNODEs nested to the right: a | LIST(a, b) | LIST(a, LIST(b, c)); an item's ParentNode is
    //   its LIST. Statements, members, namespace elements, ATTRDECLs and ENUMMBRs chain through NextNode.
    // - Names: NAME; GENERICNAME (ParametersNode: LIST of types; of a declared method: its type parameters);
    //   A.B.C = DOT(DOT(A, B), C); alias::X and global::X = DOT(ALIASNAME, X); X<> / X<,> = OPENNAME (typeof only,
    //   in an OPENTYPE). A name the parser made up has NAME_MISSING and Name "".
    // - Types: PREDEFINEDTYPE (void: PREDEFTYPE.VOID), NAMEDTYPE, int[][,] = ARRAYTYPE(ARRAYTYPE(int, 2), 1),
    //   IMPLICITTYPE for a lone 'var' of a local, foreach, using, for or fixed declaration. A type parameter is a
    //   NAME, or TYPEWITHATTR(NAMEDTYPE(NAME)) with attributes. Enum base: BasesNode.
    // - NAMESPACENODE (top one: NameNode null). UsingNode: LIST of USING: 'using A.B;' NameNode; 'using X = A;'
    //   NameNode + AliasNode; 'extern alias X;' AliasNode only. A nested type is a NESTEDTYPE member (TypeNode).
    // - FIELD, CONST: DeclarationsNode a LIST of VARDECL; 'x = e' has ArgumentsNode ASSIGN(NameNode, e or
    //   ARRAYINIT); a fixed size buffer (FIXED_BUFFER) 'b[n]' has VARDECL_ARRAY and ArgumentsNode n.
    //   VARDECL.DeclarationsNode: its FIELD/CONST/DECLSTMT. Event field: FIELD with EVENT; event with accessors:
    //   PROPERTY with EVENT, GetNode add, SetNode remove. METHOD NameNode: NAME, GENERICNAME or DOT(I, name)
    //   (explicit implementation); INDEXER NameNode: null or I. DTOR: METHODNODE, NameNode the class name.
    //   OPERATOR: conversions IMPLICIT/EXPLICIT; unary +, -, ++, -- are UPLUS, NEG, PREINC, PREDEC.
    //   ': base(a)' / ': this(a)': CTOR_BASE / CTOR_THIS, ThisOrBaseCallNode CALL(OP BASE/THIS, args).
    //   OpenIndex (ACCESSOR: OpenCurlyIndex): the body's '{' or the ';'; BodyNode is parsed with the member.
    //   ATTRDECL: Target (UNKNOWN if none); AttributesNode LIST of ATTR (ArgumentsNode: LIST of ATTRARG ATTRNODEs,
    //   NameNode the name of a named argument, ArgumentsNode the value).
    // - Statements: EXPRSTMTNODE also for BREAK, CONTINUE, RETURN, THROW, YIELD (no ArgumentsNode: yield break),
    //   GOTO (label NAME; GOTO_CASE: the case value, null for default). LOOPSTMTNODE: WHILE, DO, LOCK. FOR: for
    //   (InitialNode a DECLSTMT or LIST of expressions), FOR_FOREACH (InitialNode a DECLSTMT of one VARDECL,
    //   ExpressionNode the collection), USING_DECL, FIXED_DECL (InitialNode a DECLSTMT or, for using, an
    //   expression). LABELSTMTNODE: LABEL, CHECKED (UNCHECKED flag), UNSAFE. Local const: DECLSTMT CONST_DECL.
    //   SWITCH CasesNode: LIST of CASE (LabelsNode: LIST of CASELABEL UNOPs, Operand null for default). TRY:
    //   TRY_CATCH (CatchNode a LIST of CATCH) or TRY_FINALLY (CatchNode the BLOCK); try-catch-finally is a
    //   TRY_FINALLY whose BlockNode holds the TRY_CATCH.
    // - Expressions: BINOP/UNOP by Operator. 'this', 'base', '__arglist': OP nodes. Literals, true, false, null:
    //   CONSTVAL (null: Operator NULL, Value null). a.b: DOT(a, b); p->b: ARROW. f(x): CALL(f, args); a[i]: DEREF
    //   CALLNODE; ref/out arguments carry PARMMOD_REF/OUT. (T)e: BINOP CAST(T, e). a ? b : c: QUESTION(a, COLON(b,
    //   c)). is/as: BINOP(e, type). typeof/sizeof/default(T), checked/unchecked(e), __makeref/__reftype: UNOP;
    //   __refvalue(e, T): BINOP REFVALUE. x++: UNOP POSTINC. Parentheses leave no node.
    //   NEW: TypeNode, ArgumentsNode (ctor arguments, or an array's sizes: TypeNode the ARRAYTYPE), InitialNode:
    //   ARRAYINIT of an array; of an object/collection initializer (MOD_PRIVATE / MOD_PROTECTED) a LIST of
    //   ASSIGN(NAME, value) / elements, a nested '{..}' value being a NEWNODE without TypeNode and a '{a, b}'
    //   element an ARRAYINIT. Anonymous type: MOD_INTERNAL, InitialNode LIST of ASSIGN(NAME, e) or e. new[]:
    //   MOD_PUBLIC, ARRAYTYPE of IMPLICITTYPE. stackalloc T[n]: NEW_STACKALLOC, TypeNode T, ArgumentsNode n.
    //   ARRAYINIT: UNOPNODE, Operand a LIST of elements. Lambda: LAMBDAEXPR, ArgumentsNode a LIST of PARAMETER
    //   (TypeNode null when implicit), then ExpressionNode or BodyNode. 'delegate {}': ANONBLOCK, ANON_NOPARAMS.
    //   Query: QUERYEXPR(FromNode, QueryBodyNode: LIST of the clauses in order, then the SELECT/GROUP clause, then
    //   a QUERYCONTINUATION for 'into'). Each clause lambda takes the range variables in scope as PARAMETERs (after
    //   'into': that name only); output lambdas (FROMCLAUSE2, LET, JOIN) have no ExpressionNode and take those in
    //   scope after the clause. JOIN: InNode a FROMCLAUSE; its EqualRight lambda takes the joined variable only.
    internal partial class CParser
    {
        readonly CSourceModule module;
        readonly List<POSDATA> tokens;
        int cur;

        internal CParser(CSourceModule module) { this.module = module; tokens = module.LexDataBlock.Tokens; }

        internal static TOKINFO GetTokenInfo(TOKENID id) { return TokenTables.Tokens[(int)id]; }
        internal static OPINFO GetOperatorInfo(OPERATOR op) { return TokenTables.Operators[(int)op]; }

        // ===== token stream =====
        CSTOKEN Tok(int i) { return (CSTOKEN)tokens[Math.Min(i, tokens.Count - 1)]; }
        TOKENID TokID(int i) { return Tok(i).TokenID; }
        CSTOKEN CurTok => Tok(cur);
        TOKENID CurID => Tok(cur).TokenID;
        TOKENID PeekID(int n) { return TokID(cur + n); }
        internal TOKENID CurrentTokenID() { return CurID; }
        internal int Rewind(int tokenIndex) { int old = cur; cur = tokenIndex; return old; }
        int Next() { int i = cur; if (CurID != TOKENID.ENDFILE) cur++; return i; }
        // A contextual keyword (an identifier with this name) at token i.
        bool IsId(int i, string name) { return TokID(i) == TOKENID.IDENTIFIER && Tok(i).Name == name; }
        bool CurIs(string name) { return IsId(cur, name); }
        static bool IsKeyword(TOKENID id) { return id <= TOKENID.REFVALUE; }
        static bool IsPredefType(TOKENID id) { return GetTokenInfo(id).PredefType != PREDEFTYPE.UNDEFINED; }
        static string Text(TOKENID id) { return GetTokenInfo(id).Text; }

        // The source text of the current token.
        string CurText
        {
            get
            {
                CSTOKEN t = CurTok;
                if (t.TokenID == TOKENID.ENDFILE || t.StopPos.LineIndex != t.LineIndex) return Text(t.TokenID);
                return module.SourceText.Text.Substring(module.LexDataBlock.LineOffsets[t.LineIndex] + t.CharIndex, t.StopPos.CharIndex - t.CharIndex);
            }
        }

        // ===== errors =====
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

        // ===== nodes =====
        T Alloc<T>(NODEKIND kind, BASENODE parent, int tok = -1) where T : BASENODE, new()
        {
            return new T { Kind = kind, ParentNode = parent, TokenIndex = tok < 0 ? cur : tok };
        }

        // child, made a child of parent.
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

        // Links the items through NextNode; gives the first.
        static T Chain<T>(List<T> items, BASENODE parent) where T : BASENODE
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].ParentNode = parent;
                if (i > 0) { items[i - 1].NextNode = items[i]; items[i].PrevNode = items[i - 1]; }
            }
            return items.Count > 0 ? items[0] : null;
        }

        // ===== extents: from the node's token to the last one found through its closing index or operands =====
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
