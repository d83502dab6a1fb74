using System;
using System.Collections.Generic;

namespace Elcs
{
    // Turns the tokens of a CSourceModule into the NODE.cs trees (CParser.Decl/Stmt/Expr.cs hold the grammar).
    //
    // Shapes not obvious from NODE.cs (TokenIndex: the first token of the node, but the name token of a
    // declared type, delegate, method/ctor/dtor, operator (its 'operator' keyword), property/indexer/event
    // ('this' for an indexer), enum member and variable, so that errors on them point at the name):
    // - Lists: LIST BINOPNODEs nested to the right: a | LIST(a, b) | LIST(a, LIST(b, c)); items' ParentNode is
    //   their LIST. Statements, members, namespace elements, ATTRDECLs and ENUMMBRs chain through NextNode.
    // - Names: NAME; GENERICNAME (ParametersNode: LIST of types; of a declared method: its type parameters);
    //   A.B.C = DOT(DOT(A, B), C); alias::X = DOT(ALIASNAME alias, X) ('global' too); X<> / X<,> = OPENNAME
    //   (in typeof only, inside an OPENTYPE). A name the parser had to invent has NAME_MISSING and Name "".
    // - Types: PREDEFINEDTYPE (void: PREDEFTYPE.VOID), NAMEDTYPE(NameNode), ARRAYTYPE (int[][,] =
    //   ARRAY(ARRAY(int, 2), 1)), POINTERTYPE, NULLABLETYPE, IMPLICITTYPE for a lone 'var' of a local/foreach/
    //   using/for/fixed declaration. Type parameters: NAMENODE, or TYPEWITHATTR(NAMEDTYPE(NAME)) with attributes.
    // - Namespace: NAMESPACENODE (top: NameNode null); UsingNode a LIST of USINGNODE: 'using A.B;' NameNode,
    //   'using X = A.B<int>;' NameNode + AliasNode, 'extern alias X;' NameNode null + AliasNode. Nested
    //   types are NESTEDTYPENODE members with TypeNode the AGGREGATENODE/DELEGATENODE. Enum base: BasesNode.
    // - Modifiers in Flags (MOD_*). FIELD / CONST (const field) FIELDNODE: DeclarationsNode a LIST of VARDECL;
    //   VARDECL 'x = e': ArgumentsNode = BINOP ASSIGN(NameNode, e or ARRAYINIT); fixed buffer 'b[n]':
    //   VARDECL_ARRAY, ArgumentsNode n. VARDECL.DeclarationsNode is the FIELD/CONST/DECLSTMT node.
    //   Event field: FIELD with EVENT; event with accessors: PROPERTY with EVENT (GetNode add, SetNode remove).
    //   METHOD NameNode: NAME, GENERICNAME, or DOT(interface, name) for an explicit implementation; INDEXER:
    //   NameNode null or the interface name. DTOR: METHODNODE, NameNode the class name. Conversion operators:
    //   OPERATOR with Operator IMPLICIT/EXPLICIT; unary +,- are UPLUS/NEG, ++/-- PREINC/PREDEC.
    //   Ctor ': base(a)' / ': this(a)': CTOR_BASE/CTOR_THIS and ThisOrBaseCallNode = CALL(OP BASE/THIS, args).
    //   Bodies: OpenIndex (ACCESSOR: OpenCurlyIndex) is the '{' or ';'; BodyNode is parsed with the member.
    //   ATTRDECL: Target (UNKNOWN if none), AttributesNode a LIST of ATTR (NameNode, ArgumentsNode: LIST of
    //   ATTRARG ATTRNODEs: NameNode the name of a named argument or null, ArgumentsNode the expression).
    // - Statements: EXPRSTMTNODE also for BREAK, CONTINUE, RETURN, THROW, YIELD (ArgumentsNode null: yield
    //   break), GOTO (label NAME; GOTO_CASE: the case expression or null for default). LOOPSTMTNODE: WHILE,
    //   DO, LOCK. FORSTMTNODE: FOR (InitialNode a DECLSTMT or LIST of expressions), FOR_FOREACH (InitialNode a
    //   DECLSTMT of one VARDECL, ExpressionNode the collection), USING_DECL and FIXED_DECL (InitialNode a
    //   DECLSTMT or, for using, an expression). LABELSTMTNODE: LABEL, CHECKED (UNCHECKED flag), UNSAFE.
    //   DECLSTMT (CONST_DECL for const). SWITCH CasesNode: LIST of CASE (LabelsNode: LIST of CASELABEL
    //   UNOPNODEs, Operand null for default). TRY: TRY_CATCH (CatchNode a LIST of CATCH) or TRY_FINALLY
    //   (CatchNode the finally BLOCK); try-catch-finally is a TRY_FINALLY whose BlockNode holds the TRY_CATCH.
    // - Expressions: BINOP/UNOP with Operator; 'this', 'base', '__arglist': OP nodes (BASENODE, Operator).
    //   Literals, true/false/null: CONSTVAL (null: Operator NULL, Value null). a.b: DOT(a, NAME b); p->b: ARROW.
    //   f(x): CALL(f, args); a[i]: DEREF CALLNODE (CloseParenIndex the ']'); ref/out arguments carry
    //   PARMMOD_REF/OUT. Cast (T)e: BINOP CAST(T, e). a ? b : c: BINOP QUESTION(a, BINOP COLON(b, c)).
    //   is/as: BINOP IS/AS(e, type). typeof/sizeof/default(T), checked/unchecked(e), __makeref/__reftype:
    //   UNOP; __refvalue(e, T): BINOP REFVALUE. x++: UNOP POSTINC. Parentheses leave no node.
    //   NEW: TypeNode + ArgumentsNode (ctor args, or the sizes of an array: TypeNode the ARRAYTYPE) + InitialNode
    //   (ARRAYINIT of an array; for object/collection initializers (MOD_PRIVATE/MOD_PROTECTED) a LIST of
    //   ASSIGN(NAME, value) / elements, a nested '{..}' value being a NEWNODE without TypeNode, a '{a, b}'
    //   collection element an ARRAYINIT). Anonymous type: MOD_INTERNAL, InitialNode LIST of ASSIGN(NAME, e) or
    //   e. new[] {..}: MOD_PUBLIC, ARRAYTYPE of IMPLICITTYPE. stackalloc T[n]: NEW_STACKALLOC, TypeNode T,
    //   ArgumentsNode n. ARRAYINIT: UNOPNODE, Operand a LIST of elements (null if empty).
    //   Lambda: LAMBDAEXPR, ArgumentsNode a LIST of PARAMETER (TypeNode null when implicitly typed), then
    //   ExpressionNode or BodyNode. Anonymous method: ANONBLOCK (ANON_NOPARAMS for 'delegate { }').
    //   Query: QUERYEXPR(FromNode, QueryBodyNode: LIST of clauses in order, last SELECT/GROUP clause, then a
    //   QUERYCONTINUATION for 'into'). Each clause lambda takes as PARAMETERs the range variables in scope in
    //   order (after 'into': that name only); output lambdas (FROMCLAUSE2, LET, JOIN) have no ExpressionNode
    //   and take the variables in scope after the clause. JOIN: InNode a FROMCLAUSE, EqualRight lambda takes
    //   the joined variable only.
    internal partial class CParser
    {
        readonly CSourceModule module;
        readonly List<POSDATA> tokens;
        int cur;

        internal CParser(CSourceModule module) { this.module = module; tokens = module.LexDataBlock.Tokens; }

        internal static TOKINFO GetTokenInfo(TOKENID id) { return TokenTables.Tokens[(int)id]; }
        internal static OPINFO GetOperatorInfo(OPERATOR op) { return TokenTables.Operators[(int)op]; }

        // ===== token stream =====
        CSTOKEN Tok(int i) { return (CSTOKEN)tokens[i < tokens.Count ? i : tokens.Count - 1]; }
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

        // Errors for a missing token go just after the token before it.
        void ErrorAfterPrev(CSCERRID id, params string[] args)
        {
            if (cur == 0) { Error(id, args); return; }
            POSDATA p = Tok(cur - 1).StopPos;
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
            T n = new T();
            n.Kind = kind; n.ParentNode = parent; n.TokenIndex = tok < 0 ? cur : tok;
            return n;
        }

        BINOPNODE NewBinop(NODEKIND kind, OPERATOR op, BASENODE parent, BASENODE p1, BASENODE p2, int tok = -1)
        {
            BINOPNODE b = Alloc<BINOPNODE>(kind, parent, tok >= 0 ? tok : p1 != null ? p1.TokenIndex : cur);
            b.Operator = op; b.Operand1 = p1; b.Operand2 = p2;
            if (p1 != null) p1.ParentNode = b;
            if (p2 != null) p2.ParentNode = b;
            return b;
        }

        UNOPNODE NewUnop(NODEKIND kind, OPERATOR op, BASENODE parent, int tok)
        {
            UNOPNODE u = Alloc<UNOPNODE>(kind, parent, tok);
            u.Operator = op;
            return u;
        }

        // The right-nested LIST of items: a | LIST(a, b) | LIST(a, LIST(b, c)) ...
        BASENODE MakeList<T>(List<T> items, BASENODE parent) where T : BASENODE
        {
            if (items.Count == 0) return null;
            BASENODE node = items[items.Count - 1];
            for (int i = items.Count - 2; i >= 0; i--)
                node = NewBinop(NODEKIND.LIST, OPERATOR.NONE, null, items[i], node);
            node.ParentNode = parent;
            return node;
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

        // ===== extents =====
        int LastToken(BASENODE n)
        {
            if (n == null) return -1;
            if (n is BLOCKNODE) return (n as BLOCKNODE).CloseCurlyIndex;
            if (n is AGGREGATENODE) return (n as AGGREGATENODE).CloseCurlyIndex;
            if (n is NAMESPACENODE) return (n as NAMESPACENODE).CloseCurlyIndex;
            if (n is MEMBERNODE) return (n as MEMBERNODE).CloseIndex;
            if (n is DELEGATENODE) return (n as DELEGATENODE).SemiColonIndex;
            if (n is CALLNODE) return (n as CALLNODE).CloseParenIndex;
            if (n is BINOPNODE) return Math.Max(LastToken((n as BINOPNODE).Operand2), LastToken((n as BINOPNODE).Operand1));
            if (n is UNOPNODE) return LastToken((n as UNOPNODE).Operand);
            if (n is EXPRSTMTNODE) return LastToken((n as EXPRSTMTNODE).ArgumentsNode);
            if (n is DECLSTMTNODE) return LastToken((n as DECLSTMTNODE).VariablesNode);
            if (n is VARDECLNODE) return Math.Max(LastToken((n as VARDECLNODE).NameNode), LastToken((n as VARDECLNODE).ArgumentsNode));
            if (n is IFSTMTNODE) return LastToken((n as IFSTMTNODE).ConditionNode);
            if (n is LOOPSTMTNODE) return LastToken((n as LOOPSTMTNODE).ExpressionNode);
            return n.TokenIndex;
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
