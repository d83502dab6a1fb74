/*
 * Parses names and types into nodes, and scans ahead for types without building anything.
 * ParseIdentifier, ParseSimpleName and ParseDottedName build NAME, GENERICNAME, OPENNAME,
 * ALIASNAME and DOT nodes. ParseNonArrayType wraps them in a NAMEDTYPE or OPENTYPE node, or builds
 * a PREDEFINEDTYPE. ParseType then adds nullable, pointer and array suffixes. ScanType, ScanName
 * and ScanTypeArgs move only a caller's local index and report whether a type fits there, so a
 * decision can be made before the shared cursor moves.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal partial class CParser
    {
        NAMENODE ParseIdentifier(BASENODE parent)
        {
            NAMENODE n = Alloc<NAMENODE>(NODEKIND.NAME, parent);
            // A missing identifier is reported and yields an empty name flagged NAME_MISSING
            // without consuming a token, so callers always get a node.
            if (CurID == TOKENID.IDENTIFIER) { n.Name = CurTok.Name; Next(); }
            else { ExpectedError(TOKENID.IDENTIFIER); n.Name = ""; n.Flags |= NODEFLAGS.NAME_MISSING; }
            return n;
        }

        NAMENODE NewName(string name, BASENODE parent, int tok)
        {
            NAMENODE n = Alloc<NAMENODE>(NODEKIND.NAME, parent, tok);
            n.Name = name;
            return n;
        }

        // identifier, or identifier<type args> when typeArgs (OPENNAME for X<> / X<,> when open).
        NAMENODE ParseSimpleName(BASENODE parent, bool typeArgs, bool open)
        {
            int start = cur;
            // The identifier is parsed first. When type arguments follow, only its Name is copied
            // into the generic or open node that is returned instead.
            NAMENODE n = ParseIdentifier(parent);
            if (!typeArgs || CurID != TOKENID.LESS) return n;
            // The open form applies only when '<' is directly followed by '>' or ','. The count
            // starts at 1 and grows by one per comma: "X<>" gives 1 and "X<,,>" gives 3.
            if (open && (PeekID(1) == TOKENID.GREATER || PeekID(1) == TOKENID.COMMA))
            {
                OPENNAMENODE o = Alloc<OPENNAMENODE>(NODEKIND.OPENNAME, parent, start);
                o.Name = n.Name; o.OpenAngleIndex = Next(); o.CountOfBlankParameters = 1;
                while (CurID == TOKENID.COMMA) { Next(); o.CountOfBlankParameters++; }
                o.CloseAngleIndex = Eat(TOKENID.GREATER);
                return o;
            }
            GENERICNAMENODE g = Alloc<GENERICNAMENODE>(NODEKIND.GENERICNAME, parent, start);
            g.Name = n.Name;
            g.OpenAngleIndex = Next();
            List<BASENODE> args = new List<BASENODE>();
            // Each type argument is a full ParseType, so arguments may carry their own suffixes.
            // Commas are consumed in the loop condition.
            do args.Add(ParseType(g)); while (CurID == TOKENID.COMMA && Next() >= 0);
            g.ParametersNode = MakeList(args, g);
            g.CloseAngleIndex = Eat(TOKENID.GREATER);
            return g;
        }

        // A (qualified, alias-qualified, generic) name; stops before '.this'.
        BASENODE ParseDottedName(BASENODE parent, bool typeArgs, bool open = false)
        {
            BASENODE left;
            if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.COLONCOLON)
            {
                NAMENODE alias = ParseIdentifier(parent);
                alias.Kind = NODEKIND.ALIASNAME;
                Next();
                left = NewBinop(NODEKIND.DOT, OPERATOR.NONE, parent, alias, ParseSimpleName(null, typeArgs, open));
            }
            else left = ParseSimpleName(parent, typeArgs, open);
            // Each ".name" wraps the name so far, so "a.b.c" becomes DOT(DOT(a, b), c). A '.'
            // followed by 'this' is left for the caller.
            while (CurID == TOKENID.DOT && PeekID(1) != TOKENID.THIS)
            {
                Next();
                left = NewBinop(NODEKIND.DOT, OPERATOR.NONE, parent, left, ParseSimpleName(null, typeArgs, open));
            }
            return left;
        }

        static bool HasOpenName(BASENODE n)
        {
            // The whole dotted tree is searched, so "A<>.B" and "N.A<,>" both count as open.
            return n != null && (n.Kind == NODEKIND.OPENNAME || (n.Kind == NODEKIND.DOT && (HasOpenName(n.AsDOT.Operand1) || HasOpenName(n.AsDOT.Operand2))));
        }

        TYPEBASENODE ParseNonArrayType(BASENODE parent, bool open)
        {
            if (IsPredefType(CurID))
            {
                PREDEFINEDTYPENODE p = Alloc<PREDEFINEDTYPENODE>(NODEKIND.PREDEFINEDTYPE, parent);
                // The predefined type comes from the token's info entry, and only that one keyword
                // token is consumed.
                p.Type = GetTokenInfo(CurID).PredefType;
                Next();
                return p;
            }
            if (CurID != TOKENID.IDENTIFIER)
            {
                // When no type can start here, the error is reported and a NAMEDTYPE with an
                // empty, NAME_MISSING name is returned at the current token without consuming it.
                Error(CSCERRID.ERR_TypeExpected);
                NAMEDTYPENODE m = Alloc<NAMEDTYPENODE>(NODEKIND.NAMEDTYPE, parent);
                m.NameNode = NewName("", m, cur);
                m.NameNode.Flags |= NODEFLAGS.NAME_MISSING;
                return m;
            }
            int start = cur;
            // The name is built without a parent and then handed to the type node through Adopt.
            BASENODE name = ParseDottedName(null, true, open);
            if (HasOpenName(name))
            {
                OPENTYPENODE o = Alloc<OPENTYPENODE>(NODEKIND.OPENTYPE, parent, start);
                o.NameNode = Adopt(name, o);
                return o;
            }
            NAMEDTYPENODE t = Alloc<NAMEDTYPENODE>(NODEKIND.NAMEDTYPE, parent, start);
            t.NameNode = Adopt(name, t);
            return t;
        }

        // A type with its ?, * and [] suffixes. noNullable: a '?' followed by an expression is the ?: operator.
        TYPEBASENODE ParseType(BASENODE parent, bool allowVoid = false, bool open = false, bool noNullable = false)
        {
            int start = cur;
            TYPEBASENODE t = ParseNonArrayType(parent, open);
            // void is rejected unless the caller allows it or a '*' follows, so "void*" is
            // accepted as a pointer element type.
            if (t.Kind == NODEKIND.PREDEFINEDTYPE && (t as PREDEFINEDTYPENODE).Type == PREDEFTYPE.VOID && !allowVoid && CurID != TOKENID.STAR)
                ErrorAtTok(start, CSCERRID.ERR_NoVoidHere);
            while (true)
                if (CurID == TOKENID.QUESTION && t.Kind != NODEKIND.NULLABLETYPE && !(noNullable && StartsExpression(PeekID(1))))
                {
                    NULLABLETYPENODE n = Keyword<NULLABLETYPENODE>(NODEKIND.NULLABLETYPE, parent);
                    // The suffix node is allocated at the '?' and then given TokenIndex start, so
                    // the type's span begins at its first token.
                    n.ElementTypeNode = Adopt(t, n); n.TokenIndex = start; t = n;
                }
                else if (CurID == TOKENID.STAR)
                {
                    POINTERTYPENODE p = Keyword<POINTERTYPENODE>(NODEKIND.POINTERTYPE, parent);
                    p.ElementTypeNode = Adopt(t, p); p.TokenIndex = start; t = p;
                }
                else return MakeArrayType(t, ParseRanks(new List<int>()), parent, start);
        }

        List<int> ParseRanks(List<int> ranks)
        {
            // Only an empty or comma-only bracket is a rank specifier. "[5]" fails the check and
            // is left to the caller as an index or size.
            while (CurID == TOKENID.OPENSQUARE && (PeekID(1) == TOKENID.COMMA || PeekID(1) == TOKENID.CLOSESQUARE))
            {
                int rank = 1;
                // The rank is one plus the number of commas: "[]" gives 1 and "[,,]" gives 3.
                for (Next(); CurID == TOKENID.COMMA; Next()) rank++;
                Eat(TOKENID.CLOSESQUARE);
                ranks.Add(rank);
            }
            return ranks;
        }

        // T with the rank specifiers in source order: T[r0][r1] is an array (rank r0) of T[r1].
        TYPEBASENODE MakeArrayType(TYPEBASENODE t, List<int> ranks, BASENODE parent, int start)
        {
            // Ranks are applied from last to first, so the first one ends outermost. For T[][,]
            // (ranks [1, 2]) the rank-2 array of T is built first and then wrapped in a rank-1
            // array; each element's ParentNode is set to its new array.
            for (int i = ranks.Count - 1; i >= 0; i--)
            {
                ARRAYTYPENODE a = Alloc<ARRAYTYPENODE>(NODEKIND.ARRAYTYPE, parent, start);
                a.ElementTypeNode = t; a.Dimensions = ranks[i]; t.ParentNode = a; t = a;
            }
            return t;
        }

        static bool StartsExpression(TOKENID id)
        {
            // These are the tokens that can begin an expression. Predefined type keywords count as
            // well, as in "int.MaxValue".
            switch (id)
            {
                case TOKENID.IDENTIFIER: case TOKENID.NUMBER: case TOKENID.STRINGLIT: case TOKENID.VSLITERAL: case TOKENID.CHARLIT:
                case TOKENID.OPENPAREN: case TOKENID.BANG: case TOKENID.TILDE: case TOKENID.MINUS: case TOKENID.PLUS:
                case TOKENID.PLUSPLUS: case TOKENID.MINUSMINUS: case TOKENID.THIS: case TOKENID.BASE: case TOKENID.NEW:
                case TOKENID.TRUE: case TOKENID.FALSE: case TOKENID.NULL: case TOKENID.TYPEOF: case TOKENID.SIZEOF:
                case TOKENID.DEFAULT: case TOKENID.CHECKED: case TOKENID.UNCHECKED: case TOKENID.DELEGATE:
                    return true;
                default: return IsPredefType(id);
            }
        }

        bool ScanType(ref int i)
        {
            // This mirrors ParseType but only moves i, so it can be tried and abandoned freely.
            if (IsPredefType(TokID(i))) i++;
            else if (!ScanName(ref i)) return false;
            while (true)
            {
                TOKENID t = TokID(i);
                if (t == TOKENID.QUESTION || t == TOKENID.STAR) i++;
                else if (t == TOKENID.OPENSQUARE)
                {
                    // A '[' counts as a rank only if it holds nothing but commas up to ']'.
                    // Otherwise scanning stops with i on the '[' and still succeeds: "a[0]" scans
                    // "a" as a type, and IsLocalDecl then rejects it because no identifier
                    // follows.
                    int j = i + 1;
                    while (TokID(j) == TOKENID.COMMA) j++;
                    if (TokID(j) != TOKENID.CLOSESQUARE) return true;
                    i = j + 1;
                }
                else return true;
            }
        }

        bool ScanName(ref int i)
        {
            if (TokID(i) != TOKENID.IDENTIFIER) return false;
            i++;
            // After "alias::" an identifier must follow, or the name does not scan.
            if (TokID(i) == TOKENID.COLONCOLON) { if (TokID(i + 1) != TOKENID.IDENTIFIER) return false; i += 2; }
            while (true)
            {
                // A '<' that does not close as a type-argument list means there is no type here.
                // In "a < b;" the ';' after b makes ScanTypeArgs fail, so the whole scan fails.
                if (TokID(i) == TOKENID.LESS && !ScanTypeArgs(ref i)) return false;
                if (TokID(i) != TOKENID.DOT || TokID(i + 1) != TOKENID.IDENTIFIER) return true;
                i += 2;
            }
        }

        bool ScanTypeArgs(ref int i)
        {
            i++;
            while (TokID(i) == TOKENID.COMMA) i++;
            // An immediate '>' after optional commas is the open form. Checking the token two back
            // accepts "<>" (a '<' there) and "<,>" (a ',' there).
            if (TokID(i) == TOKENID.GREATER) { i++; return TokID(i - 2) == TOKENID.LESS || TokID(i - 2) == TOKENID.COMMA; }
            // Otherwise the list must be types separated by commas and ended by '>'. Any other
            // token ends the scan with false.
            while (ScanType(ref i))
            {
                if (TokID(i) == TOKENID.GREATER) { i++; return true; }
                if (TokID(i) != TOKENID.COMMA) return false;
                i++;
            }
            return false;
        }

        int MatchingParen(int i)
        {
            // Starting at an '(', depth counts nesting and the index where it returns to zero is
            // returned: for "(a(b))" depth goes 1, 2, 1, 0 at the last ')'. It gives up with -1 at
            // end of file, ';', '{' or '}'.
            for (int depth = 0; ; i++)
            {
                TOKENID t = TokID(i);
                if (t == TOKENID.OPENPAREN) depth++;
                else if (t == TOKENID.CLOSEPAREN && --depth == 0) return i;
                else if (t == TOKENID.ENDFILE || t == TOKENID.SEMICOLON || t == TOKENID.OPENCURLY || t == TOKENID.CLOSECURLY) return -1;
            }
        }
    }
}
