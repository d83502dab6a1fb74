/*
 * Parses the expression forms that begin with 'new', 'delegate', a lambda or a query keyword. The
 * NEW parser reads the creation forms and tags each NEWNODE through its MOD_ flags: MOD_INTERNAL
 * for an anonymous object, MOD_PUBLIC for an implicitly typed array, and MOD_PRIVATE or
 * MOD_PROTECTED for object and collection initializers. Queries are parsed clause by clause while
 * one list of range-variable names grows, and each clause expression is wrapped by ScopeLambda in
 * a lambda whose parameters are exactly the names in scope at that point. IsLambdaStart and
 * IsQueryStart only look ahead and must be called before the matching parse method.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal partial class CParser
    {
        BASENODE ParseNew(BASENODE parent)
        {
            NEWNODE n = Alloc<NEWNODE>(NODEKIND.NEW, parent);
            Next();
            // 'new { ... }' is an anonymous object: it has no type node and MOD_INTERNAL marks it.
            if (CurID == TOKENID.OPENCURLY) { n.Flags |= NODEFLAGS.MOD_INTERNAL; ParseInitializer(n, true); return n; }
            int tstart = cur;
            // 'new[] { ... }' is an implicitly typed array: MOD_PUBLIC marks it, and its type is
            // an array of an IMPLICITTYPE element built from the rank specifiers.
            if (CurID == TOKENID.OPENSQUARE)
            {
                n.Flags |= NODEFLAGS.MOD_PUBLIC;
                n.TypeNode = MakeArrayType(Alloc<IMPLICITTYPENODE>(NODEKIND.IMPLICITTYPE, n), ParseRanks(new List<int>()), n, tstart);
            }
            else n.TypeNode = ParseType(n);
            // Sizes after the type, as in 'new int[2, 3][]': the first rank is the number of size
            // expressions (2 here), and any '[]' specifiers after it are read by ParseRanks.
            if (CurID == TOKENID.OPENSQUARE)
            {
                Next();
                n.ArgumentsNode = ParseExpressionList(n);
                Eat(TOKENID.CLOSESQUARE);
                n.TypeNode = MakeArrayType(n.TypeNode, ParseRanks(new List<int> { NodeUtil.CountBinOpListNode(n.ArgumentsNode) }), n, tstart);
                if (CurID == TOKENID.OPENCURLY) n.InitialNode = ParseArrayInit(n);
                return n;
            }
            // When the parsed type is already an array type, as in 'new int[] { 1 }', an
            // initializer is required.
            if (n.TypeNode.Kind == NODEKIND.ARRAYTYPE)
            {
                if (CurID == TOKENID.OPENCURLY) n.InitialNode = ParseArrayInit(n); else ExpectedError(TOKENID.OPENCURLY);
                return n;
            }
            if (CurID == TOKENID.OPENPAREN) { n.OpenParenIndex = cur; n.ArgumentsNode = ParseArguments(n, out n.CloseParenIndex); }
            else if (CurID != TOKENID.OPENCURLY) Error(CSCERRID.ERR_BadNewExpr);
            if (CurID == TOKENID.OPENCURLY) ParseInitializer(n, false);
            return n;
        }

        // '{' ... '}' of an object or collection initializer (anonymous type: anon) into n.InitialNode.
        void ParseInitializer(NEWNODE n, bool anon)
        {
            // Looking past the '{', an empty body or 'X =' marks an object initializer
            // (MOD_PRIVATE); anything else is a collection initializer (MOD_PROTECTED). Anonymous
            // objects are left unmarked here.
            if (!anon) n.Flags |= PeekID(1) == TOKENID.CLOSECURLY || (PeekID(1) == TOKENID.IDENTIFIER && PeekID(2) == TOKENID.EQUAL) ? NODEFLAGS.MOD_PRIVATE : NODEFLAGS.MOD_PROTECTED;
            Next();
            List<BASENODE> es = new List<BASENODE>();
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.EQUAL)
                {
                    NAMENODE name = ParseIdentifier(null);
                    Next();
                    BASENODE v;
                    // 'X = { ... }' in an object or collection initializer is a nested
                    // initializer, parsed as a NEWNODE with no type.
                    if (CurID == TOKENID.OPENCURLY && !anon)
                    {
                        NEWNODE nested = Alloc<NEWNODE>(NODEKIND.NEW, null);
                        ParseInitializer(nested, false);
                        v = nested;
                    }
                    else v = ParseExpression(null);
                    es.Add(NewBinop(NODEKIND.BINOP, OPERATOR.ASSIGN, null, name, v));
                }
                else es.Add(CurID == TOKENID.OPENCURLY && !anon ? ParseArrayInit(null) : ParseExpression(null));
                if (CurID != TOKENID.COMMA) break;
                // The ',' is consumed before the loop test, so a trailing comma before '}' is
                // accepted.
                Next();
            }
            n.InitialNode = MakeList(es, n);
            Eat(TOKENID.CLOSECURLY);
        }

        UNOPNODE ParseArrayInit(BASENODE parent)
        {
            // Next consumes the '{' and returns its index, which becomes the node's token index.
            UNOPNODE u = NewUnop(NODEKIND.ARRAYINIT, OPERATOR.NONE, parent, Next());
            List<BASENODE> es = new List<BASENODE>();
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                // A '{' at element position starts a nested array initializer, as in '{ { 1, 2 },
                // { 3, 4 } }'.
                es.Add(CurID == TOKENID.OPENCURLY ? ParseArrayInit(u) : ParseExpression(u));
                if (CurID != TOKENID.COMMA) break;
                Next();
            }
            u.Operand = MakeList(es, u);
            Eat(TOKENID.CLOSECURLY);
            return u;
        }

        ANONBLOCKNODE ParseAnonMethod(BASENODE parent)
        {
            ANONBLOCKNODE a = Alloc<ANONBLOCKNODE>(NODEKIND.ANONBLOCK, parent);
            // Consumes 'delegate'; the open paren index is not stored.
            Next();
            int open;
            if (CurID == TOKENID.OPENPAREN) a.ArgumentsNode = ParseParameters(a, out open, out a.CloseParenIndex);
            else a.Flags |= NODEFLAGS.ANON_NOPARAMS;
            a.BodyNode = (BLOCKNODE)ParseBlock(a, -1);
            return a;
        }

        bool IsLambdaStart()
        {
            // Either 'x =>' or a parenthesised list whose matching ')' is directly followed by
            // '=>'; nothing is consumed.
            if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.LAMBDA) return true;
            int close = CurID == TOKENID.OPENPAREN ? MatchingParen(cur) : -1;
            return close > 0 && TokID(close + 1) == TOKENID.LAMBDA;
        }

        LAMBDAEXPRNODE ParseLambda(BASENODE parent)
        {
            LAMBDAEXPRNODE l = Alloc<LAMBDAEXPRNODE>(NODEKIND.LAMBDAEXPR, parent);
            if (CurID == TOKENID.IDENTIFIER)
            {
                PARAMETERNODE p = Alloc<PARAMETERNODE>(NODEKIND.PARAMETER, l);
                p.NameNode = ParseIdentifier(p);
                l.ArgumentsNode = p;
                // -1 marks a single parameter written without parentheses.
                l.CloseParenIndex = -1;
            }
            else
            {
                Next();
                List<PARAMETERNODE> ps = new List<PARAMETERNODE>();
                while (CurID != TOKENID.CLOSEPAREN && CurID != TOKENID.ENDFILE)
                {
                    PARAMETERNODE p = Alloc<PARAMETERNODE>(NODEKIND.PARAMETER, l);
                    // 'ref' or 'out' is consumed; Next() >= 0 only sequences the step, and the
                    // flag is chosen from the token just consumed.
                    if (CurID == TOKENID.REF || CurID == TOKENID.OUT) p.Flags |= Next() >= 0 && TokID(cur - 1) == TOKENID.REF ? NODEFLAGS.PARMMOD_REF : NODEFLAGS.PARMMOD_OUT;
                    // An identifier followed by ',' or ')' is an implicitly typed parameter;
                    // otherwise a type precedes the name, as in '(int x) =>'.
                    if (!(CurID == TOKENID.IDENTIFIER && (PeekID(1) == TOKENID.COMMA || PeekID(1) == TOKENID.CLOSEPAREN))) p.TypeNode = ParseType(p);
                    p.NameNode = ParseIdentifier(p);
                    ps.Add(p);
                    if (CurID != TOKENID.COMMA) break;
                    Next();
                }
                l.ArgumentsNode = MakeList(ps, l);
                l.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
            }
            Eat(TOKENID.LAMBDA);
            // A '{' after '=>' gives a block body; otherwise the body is a single expression.
            if (CurID == TOKENID.OPENCURLY) l.BodyNode = (BLOCKNODE)ParseBlock(l, -1);
            else l.ExpressionNode = ParseExpression(l);
            return l;
        }

        bool IsQueryStart()
        {
            if (!CurIs("from")) return false;
            int i = cur + 1;
            // 'from' is contextual, so this is a query only for 'from x in' or 'from T x in', with
            // T scanned as a type starting at the token after 'from'.
            return (PeekID(1) == TOKENID.IDENTIFIER && PeekID(2) == TOKENID.IN) || (ScanType(ref i) && TokID(i) == TOKENID.IDENTIFIER && TokID(i + 1) == TOKENID.IN);
        }

        QUERYEXPRNODE ParseQuery(BASENODE parent)
        {
            QUERYEXPRNODE q = Alloc<QUERYEXPRNODE>(NODEKIND.QUERYEXPR, parent);
            // The scope list is shared by all clauses of this query body and grows as range
            // variables are introduced.
            List<string> scope = new List<string>();
            q.FromNode = ParseFromClause(q, scope, true);
            q.QueryBodyNode = ParseQueryBody(q, scope);
            return q;
        }

        FROMCLAUSENODE ParseFromClause(BASENODE parent, List<string> scope, bool first)
        {
            // The first 'from' is a FROMCLAUSE; later ones are FROMCLAUSE2, which also carry an
            // output lambda.
            FROMCLAUSENODE f = first ? Alloc<FROMCLAUSENODE>(NODEKIND.FROMCLAUSE, parent) : Alloc<FROMCLAUSENODE2>(NODEKIND.FROMCLAUSE2, parent);
            Next();
            f.ParameterNode = ParseRangeVariable(f);
            Eat(TOKENID.IN);
            f.ExpressionNode = ParseExpression(f);
            // The new variable is added only after its source expression is parsed, so that
            // expression's lambda does not see it.
            scope.Add(f.ParameterNode.NameNode.Name);
            // The output lambda for a later 'from' lists every range variable now in scope,
            // including the new one.
            if (!first) (f as FROMCLAUSENODE2).OutputLambdaExpressionNode = ScopeLambda(f, scope, null, f.TokenIndex);
            return f;
        }

        PARAMETERNODE ParseRangeVariable(BASENODE parent)
        {
            PARAMETERNODE p = Alloc<PARAMETERNODE>(NODEKIND.PARAMETER, parent);
            // Without 'name in' directly ahead, a type precedes the variable, as in 'from int x in
            // xs'.
            if (!(CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.IN)) p.TypeNode = ParseType(p);
            p.NameNode = ParseIdentifier(p);
            return p;
        }

        // A lambda whose parameters are the range variables in scope, with body e (null: an output lambda).
        LAMBDAEXPRNODE ScopeLambda(BASENODE parent, List<string> scope, BASENODE e, int tok)
        {
            // An output lambda (e null) has no body expression and takes its token index from tok.
            LAMBDAEXPRNODE l = Alloc<LAMBDAEXPRNODE>(NODEKIND.LAMBDAEXPR, parent, e != null ? e.TokenIndex : tok);
            // One parameter per name in scope, in scope order: with scope [x, y] and body 'x + y'
            // the result is (x, y) => x + y.
            List<PARAMETERNODE> ps = scope.ConvertAll(name =>
            {
                PARAMETERNODE p = Alloc<PARAMETERNODE>(NODEKIND.PARAMETER, l, l.TokenIndex);
                p.NameNode = NewName(name, p, l.TokenIndex);
                return p;
            });
            l.ArgumentsNode = MakeList(ps, l);
            l.CloseParenIndex = -1;
            l.ExpressionNode = e;
            // The body was parsed without a parent, so it is reparented to the lambda.
            if (e != null) e.ParentNode = l;
            return l;
        }

        /// <summary>
        /// Parses the clause expression at the current token and wraps it in a lambda over the
        /// current scope.
        /// </summary>
        LAMBDAEXPRNODE ScopeLambda(BASENODE parent, List<string> scope) { return ScopeLambda(parent, scope, ParseExpression(null), cur); }

        void EatContextual(string word)
        {
            // A missing contextual keyword is reported just after the previous token and nothing
            // is consumed.
            if (CurIs(word)) Next(); else ErrorAfterPrev(CSCERRID.ERR_SyntaxError, word);
        }

        /// <summary>
        /// Clauses are read in any order and number until none follows, then a select or group
        /// clause is required, then an optional 'into' continuation; all of them are returned as
        /// one list.
        /// </summary>
        BASENODE ParseQueryBody(BASENODE parent, List<string> scope)
        {
            List<BASENODE> clauses = new List<BASENODE>();
            while (true)
            {
                int start = cur;
                if (CurIs("from")) clauses.Add(ParseFromClause(parent, scope, false));
                else if (CurIs("let"))
                {
                    LETCLAUSENODE l = Alloc<LETCLAUSENODE>(NODEKIND.LETCLAUSE, parent);
                    Next();
                    l.NameNode = ParseIdentifier(l);
                    Eat(TOKENID.EQUAL);
                    l.ExpressionNode = ParseExpression(l);
                    scope.Add(l.NameNode.Name);
                    // The let variable is added to scope before the output lambda is built, so
                    // that lambda includes it.
                    l.OutputLambdaExpressionNode = ScopeLambda(l, scope, null, start);
                    clauses.Add(l);
                }
                else if (CurIs("where"))
                {
                    WHERECLAUSENODE w = Alloc<WHERECLAUSENODE>(NODEKIND.WHERECLAUSE, parent);
                    Next();
                    w.LambdaExpressionNode = ScopeLambda(w, scope);
                    clauses.Add(w);
                }
                else if (CurIs("join"))
                {
                    JOINCLAUSENODE j = Alloc<JOINCLAUSENODE>(NODEKIND.JOINCLAUSE, parent);
                    Next();
                    FROMCLAUSENODE inn = Alloc<FROMCLAUSENODE>(NODEKIND.FROMCLAUSE, j);
                    inn.ParameterNode = ParseRangeVariable(inn);
                    Eat(TOKENID.IN);
                    inn.ExpressionNode = ParseExpression(inn);
                    j.InNode = inn;
                    EatContextual("on");
                    // The 'on' key sees only the outer range variables, since the joined variable
                    // has not been added yet.
                    j.EqualLeftLambdaExpressionNode = ScopeLambda(j, scope);
                    EatContextual("equals");
                    // The 'equals' key sees only the joined variable.
                    j.EqualRightLambdaExpressionNode = ScopeLambda(j, new List<string> { inn.ParameterNode.NameNode.Name });
                    if (CurIs("into")) { Next(); j.IntoNameNode = ParseIdentifier(j); }
                    // With 'into', the group name enters scope instead of the joined variable:
                    // 'join o in os on c.Id equals o.CId into g' adds g, not o.
                    scope.Add((j.IntoNameNode ?? inn.ParameterNode.NameNode).Name);
                    j.OutputLambdaExpressionNode = ScopeLambda(j, scope, null, start);
                    clauses.Add(j);
                }
                else if (CurIs("orderby"))
                {
                    ORDERBYCLAUSENODE o = Alloc<ORDERBYCLAUSENODE>(NODEKIND.ORDERBYCLAUSE, parent);
                    Next();
                    do
                    {
                        LAMBDAEXPRNODE key = ScopeLambda(o, scope);
                        bool desc = CurIs("descending");
                        // The direction keyword is optional; a key with 'ascending' or none is
                        // stored as not descending.
                        if (desc || CurIs("ascending")) Next();
                        o.Add(key, desc);
                    } while (CurID == TOKENID.COMMA && Next() >= 0);
                    clauses.Add(o);
                }
                else break;
            }
            if (CurIs("select"))
            {
                SELECTCLAUSENODE s = Alloc<SELECTCLAUSENODE>(NODEKIND.SELECTCLAUSE, parent);
                Next();
                s.LambdaExpressionNode = ScopeLambda(s, scope);
                clauses.Add(s);
            }
            else if (CurIs("group"))
            {
                GROUPCLAUSENODE g = Alloc<GROUPCLAUSENODE>(NODEKIND.GROUPCLAUSE, parent);
                Next();
                g.ElementExpressionNode = ScopeLambda(g, scope);
                EatContextual("by");
                g.ByExpressionNode = ScopeLambda(g, scope);
                clauses.Add(g);
            }
            else Error(CSCERRID.ERR_ExpectedSelectOrGroup);
            if (CurIs("into"))
            {
                QUERYCONTINUATIONNODE c = Alloc<QUERYCONTINUATIONNODE>(NODEKIND.QUERYCONTINUATION, parent);
                Next();
                c.NameNode = ParseIdentifier(c);
                // A continuation starts a fresh scope holding only the 'into' name, and its body
                // is parsed recursively with the same rules.
                c.QueryBodyNode = ParseQueryBody(c, new List<string> { c.NameNode.Name });
                clauses.Add(c);
            }
            return MakeList(clauses, parent);
        }
    }
}
