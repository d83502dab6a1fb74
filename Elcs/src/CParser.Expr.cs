/*
 * Parses expressions by precedence climbing. ParseExpression tries lambdas and queries first,
 * otherwise ParseSubExpression reads one operand with ParseUnary and loops over binary operators
 * whose precedence is at least minPrec. ParseUnary handles prefix operators and casts, falling
 * back to ParsePrimary followed by ParsePostfix for member access, calls, indexing and postfix
 * ++/--. The lookahead helpers IsCast and IsTypeArgList decide C# ambiguities by scanning token
 * indexes without moving `cur`, while the parse methods advance that shared cursor.
 */
using System.Collections.Generic;

namespace Elcs
{
    // Expressions (operators, primaries); object creation, lambdas and queries in CParser.Query.cs.
    internal partial class CParser
    {
        internal BASENODE ParseExpression(BASENODE parent)
        {
            // Lambda and query forms are tested before general expressions.
            if (IsLambdaStart()) return ParseLambda(parent);
            if (IsQueryStart()) return ParseQuery(parent);
            return ParseSubExpression(parent, 1);
        }

        // The binary operator at token i (>> and >>= are two adjacent tokens); ntok: the tokens it takes.
        OPERATOR BinaryOperatorAt(int i, out int ntok)
        {
            // Most operators take one token; ntok becomes 2 for a shift made of two tokens and 0
            // when there is no operator.
            ntok = 1;
            CSTOKEN t = Tok(i), n = Tok(i + 1);
            // Two '>' tokens form >> only when the second starts exactly where the first stops, so
            // `a > > b` is not a shift.
            if (t.TokenID == TOKENID.GREATER && n.LineIndex == t.StopPos.LineIndex && n.CharIndex == t.StopPos.CharIndex)
            {
                ntok = 2;
                if (n.TokenID == TOKENID.GREATER) return OPERATOR.RSHIFT;
                if (n.TokenID == TOKENID.GREATEREQUAL) return OPERATOR.RSHIFTEQ;
                // An adjacent token that is neither '>' nor '>=' falls back to reading '>' alone.
                ntok = 1;
            }
            OPERATOR op = TokenTables.BinaryOperator(t.TokenID);
            if (op == OPERATOR.NONE) ntok = 0;
            return op;
        }

        // Operators of precedence minPrec and up (1 assignment, 2 ?:, 3 ??, ... 13 multiplicative).
        BASENODE ParseSubExpression(BASENODE parent, int minPrec)
        {
            BASENODE left = ParseUnary(parent);
            while (true)
            {
                int ntok;
                if (CurID == TOKENID.QUESTION)
                {
                    // The conditional has precedence 2, so inside an operand that needs a tighter
                    // operator the '?' ends the expression.
                    if (minPrec > 2) break;
                    Next();
                    // Both branches are full expressions, so the result is QUESTION(cond, COLON(b,
                    // c)) and `a ? b : c ? d : e` nests to the right.
                    BASENODE b = ParseExpression(null);
                    Eat(TOKENID.COLON);
                    BASENODE c = ParseExpression(null);
                    left = NewBinop(NODEKIND.BINOP, OPERATOR.QUESTION, parent, left, NewBinop(NODEKIND.BINOP, OPERATOR.COLON, null, b, c));
                    continue;
                }
                OPERATOR op = BinaryOperatorAt(cur, out ntok);
                if (op == OPERATOR.NONE) break;
                int prec = GetOperatorInfo(op).Precedence;
                if (prec < minPrec) break;
                // Consumes one token, or two for >> and >>=.
                cur += ntok;
                BASENODE right;
                // is and as take a type, not an expression, on their right.
                if (op == OPERATOR.IS || op == OPERATOR.AS) right = ParseType(null, false, false, true);
                else if (prec == 1) right = ParseExpression(null);
                else right = ParseSubExpression(null, op == OPERATOR.VALORDEF ? prec : prec + 1);
                left = NewBinop(NODEKIND.BINOP, op, parent, left, right);
            }
            return left;
        }

        BASENODE ParseUnary(BASENODE parent)
        {
            int start = cur;
            OPERATOR op;
            switch (CurID)
            {
                case TOKENID.PLUS: op = OPERATOR.UPLUS; break;
                case TOKENID.MINUS: op = OPERATOR.NEG; break;
                case TOKENID.BANG: op = OPERATOR.LOGNOT; break;
                case TOKENID.TILDE: op = OPERATOR.BITNOT; break;
                case TOKENID.PLUSPLUS: op = OPERATOR.PREINC; break;
                case TOKENID.MINUSMINUS: op = OPERATOR.PREDEC; break;
                case TOKENID.STAR: op = OPERATOR.INDIR; break;
                case TOKENID.AMPERSAND: op = OPERATOR.ADDR; break;
                default:
                    // A '(' is read as a cast only when IsCast says so; otherwise it is a
                    // parenthesised expression in ParsePrimary.
                    if (CurID == TOKENID.OPENPAREN && IsCast())
                    {
                        Next();
                        TYPEBASENODE t = ParseType(null);
                        Eat(TOKENID.CLOSEPAREN);
                        // The cast operand is a unary expression, so `(int)a + b` casts only a.
                        return NewBinop(NODEKIND.BINOP, OPERATOR.CAST, parent, t, ParseUnary(null), start);
                    }
                    return ParsePostfix(ParsePrimary(parent), parent);
            }
            // Consumes the prefix operator token.
            Next();
            UNOPNODE u = NewUnop(NODEKIND.UNOP, op, parent, start);
            u.Operand = ParseUnary(u);
            // Looks for a minus applied directly to a literal.
            CONSTVALNODE c = u.Operand as CONSTVALNODE;
            // -2147483648 and -9223372036854775808 are int.MinValue and long.MinValue.
            if (op == OPERATOR.NEG && c != null && (c.Value.Value is uint && (uint)c.Value.Value == 0x80000000u || c.Value.Value is ulong && (ulong)c.Value.Value == 0x8000000000000000UL))
            {
                // `-2147483648` reaches here as NEG over the uint 0x80000000; the unary node is
                // dropped and the constant becomes int.MinValue.
                c.Value = new CONSTVAL(c.Value.Value is uint ? (object)int.MinValue : long.MinValue);
                // The constant takes the minus sign's place, so its TokenIndex now points at the
                // '-'.
                c.ParentNode = parent; c.TokenIndex = start;
                return c;
            }
            return u;
        }

        // '(' type ')' followed by what may start a cast operand.
        bool IsCast()
        {
            // Scanning uses a local index only, so `cur` stays at the '('.
            int i = cur + 1;
            if (!ScanType(ref i) || TokID(i) != TOKENID.CLOSEPAREN) return false;
            // A predefined type right after '(' always makes a cast, as in `(int)-x`.
            if (IsPredefType(PeekID(1))) return true;
            // Array, nullable or pointer syntax inside the parens can only be a type.
            for (int j = cur + 1; j < i; j++)
                if (TokID(j) == TOKENID.OPENSQUARE || TokID(j) == TOKENID.QUESTION || TokID(j) == TOKENID.STAR) return true;
            // Otherwise `(A)b` is a cast but `(A)-b` is a subtraction, because only a token that
            // can start an operand follows a cast; as and is are excluded so `(x) is T` stays a
            // test.
            TOKENID n = TokID(i + 1);
            return n == TOKENID.TILDE || n == TOKENID.BANG || n == TOKENID.OPENPAREN || n == TOKENID.IDENTIFIER || n == TOKENID.NUMBER ||
                n == TOKENID.STRINGLIT || n == TOKENID.VSLITERAL || n == TOKENID.CHARLIT || (IsKeyword(n) && n != TOKENID.AS && n != TOKENID.IS);
        }

        // identifier<...> is a generic name when the '>' is followed by one of these tokens.
        bool IsTypeArgList(int i)
        {
            // `F<A, B>(x)` is a generic call because '(' follows the '>', while `a < b > c` fails
            // the test and stays two comparisons.
            if (!ScanTypeArgs(ref i)) return false;
            switch (TokID(i))
            {
                case TOKENID.OPENPAREN: case TOKENID.CLOSEPAREN: case TOKENID.CLOSESQUARE: case TOKENID.CLOSECURLY: case TOKENID.COLON:
                case TOKENID.SEMICOLON: case TOKENID.COMMA: case TOKENID.DOT: case TOKENID.QUESTION: case TOKENID.EQUALEQUAL:
                case TOKENID.NOTEQUAL: case TOKENID.BAR: case TOKENID.HAT: case TOKENID.LOG_AND: case TOKENID.LOG_OR: case TOKENID.ENDFILE:
                    return true;
            }
            return false;
        }

        NAMENODE ParseExprName(BASENODE parent)
        {
            // Type arguments are read only when the '<' passes IsTypeArgList.
            return ParseSimpleName(parent, CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.LESS && IsTypeArgList(cur + 1), false);
        }

        BASENODE ParsePrimary(BASENODE parent)
        {
            int start = cur;
            switch (CurID)
            {
                case TOKENID.NUMBER: case TOKENID.STRINGLIT: case TOKENID.VSLITERAL: case TOKENID.CHARLIT: case TOKENID.TRUE: case TOKENID.FALSE:
                case TOKENID.NULL:
                    {
                        CONSTVALNODE c = Alloc<CONSTVALNODE>(NODEKIND.CONSTVAL, parent);
                        // null is marked by its Operator and carries no Value; other literals copy
                        // the token's value.
                        if (CurID == TOKENID.NULL) c.Operator = OPERATOR.NULL; else c.Value = CurTok.Value;
                        Next();
                        return c;
                    }
                case TOKENID.IDENTIFIER:
                    // `alias::Name` becomes a DOT whose left side is the identifier retagged as
                    // ALIASNAME.
                    if (PeekID(1) != TOKENID.COLONCOLON) return ParseExprName(parent);
                    NAMENODE alias = ParseIdentifier(parent);
                    alias.Kind = NODEKIND.ALIASNAME;
                    // Skips the '::'.
                    Next();
                    return NewBinop(NODEKIND.DOT, OPERATOR.NONE, parent, alias, ParseExprName(null));
                case TOKENID.THIS: case TOKENID.BASE:
                    {
                        BASENODE o = Alloc<BASENODE>(NODEKIND.OP, parent);
                        o.Operator = CurID == TOKENID.THIS ? OPERATOR.THIS : OPERATOR.BASE;
                        Next();
                        return o;
                    }
                case TOKENID.ARGS:
                    {
                        Next();
                        // A bare __arglist is an OP node; followed by '(' it becomes a unary node
                        // over the argument list.
                        if (CurID != TOKENID.OPENPAREN)
                        {
                            BASENODE o = Alloc<BASENODE>(NODEKIND.OP, parent, start);
                            o.Operator = OPERATOR.ARGS;
                            return o;
                        }
                        UNOPNODE u = NewUnop(NODEKIND.UNOP, OPERATOR.ARGS, parent, start);
                        int close;
                        u.Operand = ParseArguments(u, out close);
                        return u;
                    }
                case TOKENID.OPENPAREN:
                    {
                        Next();
                        // Parentheses leave no node of their own; the inner expression is returned
                        // with the caller's parent.
                        BASENODE e = ParseExpression(parent);
                        Eat(TOKENID.CLOSEPAREN);
                        return e;
                    }
                case TOKENID.NEW: return ParseNew(parent);
                case TOKENID.STACKALLOC:
                    {
                        NEWNODE n = Alloc<NEWNODE>(NODEKIND.NEW, parent);
                        n.Flags |= NODEFLAGS.NEW_STACKALLOC;
                        Next();
                        n.TypeNode = ParseType(n);
                        Eat(TOKENID.OPENSQUARE);
                        // The size between the square brackets is one expression.
                        n.ArgumentsNode = ParseExpression(n);
                        Eat(TOKENID.CLOSESQUARE);
                        return n;
                    }
                case TOKENID.DELEGATE: return ParseAnonMethod(parent);
                case TOKENID.TYPEOF: case TOKENID.SIZEOF: case TOKENID.DEFAULT: case TOKENID.CHECKED: case TOKENID.UNCHECKED:
                case TOKENID.MAKEREFANY: case TOKENID.REFTYPE:
                    {
                        TOKENID id = CurID;
                        UNOPNODE u = NewUnop(NODEKIND.UNOP, OPERATOR.NONE, parent, start);
                        u.Operator = id == TOKENID.TYPEOF ? OPERATOR.TYPEOF : id == TOKENID.SIZEOF ? OPERATOR.SIZEOF : id == TOKENID.DEFAULT ? OPERATOR.DEFAULT
                            : id == TOKENID.CHECKED ? OPERATOR.CHECKED : id == TOKENID.UNCHECKED ? OPERATOR.UNCHECKED : id == TOKENID.MAKEREFANY ? OPERATOR.MAKEREFANY : OPERATOR.REFTYPE;
                        Next();
                        Eat(TOKENID.OPENPAREN);
                        // typeof, sizeof and default take a type; checked, unchecked, __makeref
                        // and __reftype take an expression.
                        u.Operand = id == TOKENID.TYPEOF || id == TOKENID.SIZEOF || id == TOKENID.DEFAULT ? (BASENODE)ParseType(u, id == TOKENID.TYPEOF, id == TOKENID.TYPEOF) : ParseExpression(u);
                        Eat(TOKENID.CLOSEPAREN);
                        return u;
                    }
                case TOKENID.REFVALUE:
                    {
                        Next();
                        Eat(TOKENID.OPENPAREN);
                        BASENODE e = ParseExpression(null);
                        Eat(TOKENID.COMMA);
                        BASENODE t = ParseType(null);
                        Eat(TOKENID.CLOSEPAREN);
                        // __refvalue(expr, type) becomes a binary node holding the expression and
                        // the type.
                        return NewBinop(NODEKIND.BINOP, OPERATOR.REFVALUE, parent, e, t, start);
                    }
            }
            // A predefined type can start an expression, as in `int.MaxValue`, where ParsePostfix
            // then reads the '.MaxValue'.
            if (IsPredefType(CurID)) return ParseNonArrayType(parent, false);
            Error(CSCERRID.ERR_InvalidExprTerm, CurText);
            // On error an empty name flagged NAME_MISSING is returned without consuming the token,
            // so callers must make progress themselves.
            NAMENODE missing = NewName("", parent, cur);
            missing.Flags |= NODEFLAGS.NAME_MISSING;
            return missing;
        }

        BASENODE ParsePostfix(BASENODE e, BASENODE parent)
        {
            // Loops so that chains like `a.b(c)[d]++` wrap e one postfix at a time.
            while (true)
            {
                switch (CurID)
                {
                    case TOKENID.DOT: case TOKENID.ARROW:
                        {
                            NODEKIND k = CurID == TOKENID.DOT ? NODEKIND.DOT : NODEKIND.ARROW;
                            Next();
                            // The right side of '.' or '->' is always a name, never a full
                            // expression.
                            e = NewBinop(k, OPERATOR.NONE, parent, e, ParseExprName(null));
                            break;
                        }
                    case TOKENID.OPENPAREN: case TOKENID.OPENSQUARE:
                        {
                            bool call = CurID == TOKENID.OPENPAREN;
                            // The call or index node takes e's TokenIndex, so its span starts at
                            // the callee.
                            CALLNODE c = Alloc<CALLNODE>(call ? NODEKIND.CALL : NODEKIND.DEREF, parent, e.TokenIndex);
                            c.Operator = call ? OPERATOR.CALL : OPERATOR.DEREF;
                            // e, built under the outer parent, becomes Operand1 of the new node.
                            c.Operand1 = Adopt(e, c);
                            c.Operand2 = ParseArguments(c, out c.CloseParenIndex);
                            e = c;
                            break;
                        }
                    case TOKENID.PLUSPLUS: case TOKENID.MINUSMINUS:
                        {
                            // Postfix ++ and -- also take e's TokenIndex as their start.
                            UNOPNODE u = NewUnop(NODEKIND.UNOP, CurID == TOKENID.PLUSPLUS ? OPERATOR.POSTINC : OPERATOR.POSTDEC, parent, e.TokenIndex);
                            u.Operand = Adopt(e, u);
                            Next();
                            e = u;
                            break;
                        }
                    default:
                        return e;
                }
            }
        }

        // '(' or '[' arguments ')' or ']' at the current token; ref/out arguments get PARMMOD_REF/OUT.
        BASENODE ParseArguments(BASENODE parent, out int close)
        {
            TOKENID closeID = CurID == TOKENID.OPENSQUARE ? TOKENID.CLOSESQUARE : TOKENID.CLOSEPAREN;
            // Skips the opening token without checking it; callers enter only at '(' or '['.
            Next();
            List<BASENODE> args = new List<BASENODE>();
            while (CurID != closeID && CurID != TOKENID.ENDFILE)
            {
                // ref or out is stored as a flag on the argument expression itself.
                NODEFLAGS mod = CurID == TOKENID.REF ? NODEFLAGS.PARMMOD_REF : CurID == TOKENID.OUT ? NODEFLAGS.PARMMOD_OUT : NODEFLAGS.NONE;
                if (mod != NODEFLAGS.NONE) Next();
                BASENODE a = ParseExpression(parent);
                a.Flags |= mod;
                args.Add(a);
                if (CurID != TOKENID.COMMA) break;
                Next();
            }
            close = Eat(closeID);
            // When the closing token is missing, the last consumed token stands in as the close
            // index.
            if (close < 0) close = cur - 1;
            return MakeList(args, parent);
        }
    }
}
