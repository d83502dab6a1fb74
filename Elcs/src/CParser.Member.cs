/*
 * Parses the members of a class, struct or interface body into MEMBERNODE trees by recursive
 * descent over the token stream, with cur as the shared position and Next/Eat advancing it.
 * ParseMembers drives ParseMember, which reads attributes and modifiers and then dispatches on the
 * current token to constructor, destructor, operator, event, field, property, indexer, method or
 * nested-type parsers. Members that begin with a type go through ParseTypedMember, which reads the
 * type and name first and picks the member kind from the token that follows. Method-like members
 * end in ParseMethodBody, and properties, indexers and events end in ParseAccessors. Modifiers,
 * start index and attributes are attached last, in ParseMember.
 */
using System.Collections.Generic;

namespace Elcs
{
    internal partial class CParser
    {
        MEMBERNODE ParseMembers(AGGREGATENODE a)
        {
            List<MEMBERNODE> ms = new List<MEMBERNODE>();
            // Stops at a namespace or using keyword as well as at '}' or end of file, so a type
            // body with no closing brace does not swallow the declarations that follow it.
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE && CurID != TOKENID.NAMESPACE && CurID != TOKENID.USING)
            {
                int start = cur;
                MEMBERNODE m = ParseMember(a);
                if (m != null) ms.Add(m);
                // Guard against an endless loop: if ParseMember consumed no token, report the
                // token and skip it so the loop always moves forward.
                if (cur == start) { Error(CSCERRID.ERR_InvalidMemberDecl, CurText); Next(); }
            }
            // Links the collected members into one chain under the aggregate; an empty body gives
            // whatever Chain returns for an empty list.
            return Chain(ms, a);
        }

        /// <summary>
        /// Returns null, without a node, when no member could be built; every other path returns a
        /// node whose Flags, StartTokenIndex and AttributesNode are set here, after the
        /// kind-specific parser has run.
        /// </summary>
        MEMBERNODE ParseMember(AGGREGATENODE a)
        {
            int start = cur;
            List<ATTRDECLNODE> attrs = ParseAttributeList(false);
            NODEFLAGS mods = ParseModifiers();
            MEMBERNODE m;
            switch (CurID)
            {
                case TOKENID.CLASS: case TOKENID.STRUCT: case TOKENID.INTERFACE: case TOKENID.ENUM: case TOKENID.DELEGATE:
                    NESTEDTYPENODE n = Alloc<NESTEDTYPENODE>(NODEKIND.NESTEDTYPE, a);
                    // Nested types return directly, so their attributes and modifiers are passed
                    // to the delegate or aggregate parser rather than attached at the end of this
                    // method.
                    n.TypeNode = CurID == TOKENID.DELEGATE ? (BASENODE)ParseDelegate(n, attrs, mods, start) : ParseAggregate(n, attrs, mods, start);
                    n.StartTokenIndex = start;
                    // cur - 1 is the last token consumed by the nested type, which is its closing
                    // token.
                    n.CloseIndex = cur - 1;
                    return n;
                case TOKENID.TILDE:
                    METHODNODE d = Alloc<METHODNODE>(NODEKIND.DTOR, a);
                    Next();
                    // After '~', the identifier is the destructor name, and the destructor node
                    // takes that identifier's token index.
                    d.NameNode = ParseIdentifier(d);
                    d.TokenIndex = d.NameNode.TokenIndex;
                    d.ParametersNode = ParseParameters(d, out d.OpenParenIndex, out d.CloseParenIndex);
                    m = ParseMethodBody(d);
                    break;
                case TOKENID.CONST:
                    Next();
                    // The const keyword is consumed before its type; passing true for isConst
                    // makes each declarator report a missing '= value'.
                    m = ParseField(a, NODEKIND.CONST, ParseType(a), null, NODEFLAGS.NONE);
                    break;
                case TOKENID.EVENT:
                    m = ParseEvent(a, mods);
                    break;
                case TOKENID.IMPLICIT: case TOKENID.EXPLICIT:
                    m = ParseOperator(a, null);
                    break;
                case TOKENID.FIXED:
                    Next();
                    // 'fixed' marks the field as a fixed size buffer, which lets ParseVarDecl
                    // accept a '[size]' after each declarator name.
                    m = ParseField(a, NODEKIND.FIELD, ParseType(a), null, NODEFLAGS.FIXED_BUFFER);
                    break;
                default:
                    // An identifier directly followed by '(' is read as a constructor; when the
                    // name differs from the enclosing type (for example 'Foo(' inside class Bar) a
                    // missing return type is reported, but the member is still parsed as a
                    // constructor.
                    if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.OPENPAREN)
                    {
                        if (CurTok.Name != a.NameNode.Name) Error(CSCERRID.ERR_MemberNeedsType);
                        m = ParseCtor(a);
                    }
                    else if (CurID == TOKENID.IDENTIFIER || IsPredefType(CurID))
                        m = ParseTypedMember(a, mods);
                    else if (cur == start) return null;
                    else { Error(CSCERRID.ERR_InvalidMemberDecl, CurText); return null; }
                    break;
            }
            // OR rather than assign, so flags set by the member parser (such as EVENT or
            // FIXED_BUFFER) survive alongside the parsed modifiers.
            m.Flags |= mods;
            m.StartTokenIndex = start;
            m.AttributesNode = Chain(attrs, m);
            return m;
        }

        // A member that starts with its type: method, property, indexer, operator or field.
        MEMBERNODE ParseTypedMember(AGGREGATENODE a, NODEFLAGS mods)
        {
            TYPEBASENODE type = ParseType(a, true);
            if (CurID == TOKENID.OPERATOR) return ParseOperator(a, type);
            if (CurID == TOKENID.THIS) return ParseIndexer(a, type, null, mods);
            // When a type is not followed by a name, a field with an empty name at the current
            // token is still returned, so the tree keeps a node for the broken member; a following
            // '(' or '{' is skipped first so its contents are not parsed as declarators.
            if (CurID != TOKENID.IDENTIFIER)
            {
                ExpectedError(TOKENID.IDENTIFIER);
                if (CurID == TOKENID.OPENPAREN || CurID == TOKENID.OPENCURLY) SkipMember();
                return ParseField(a, NODEKIND.FIELD, type, NewName("", a, cur), NODEFLAGS.NONE);
            }
            BASENODE name = ParseMemberName(a);
            // Explicit interface indexer such as 'I.this[...]': the name holds 'I', this Next
            // consumes the '.', and ParseIndexer consumes 'this'.
            if (CurID == TOKENID.DOT && PeekID(1) == TOKENID.THIS) { Next(); return ParseIndexer(a, type, name, mods); }
            // A generic name makes the member a method even without '(', for example 'void M<T>'
            // or 'I.M<T>'; ParseParameters then reports the missing list.
            if (CurID == TOKENID.OPENPAREN || name.Kind == NODEKIND.GENERICNAME || (name.Kind == NODEKIND.DOT && name.AsDOT.Operand2.Kind == NODEKIND.GENERICNAME))
            {
                METHODNODE m = Alloc<METHODNODE>(NODEKIND.METHOD, a, name.TokenIndex);
                m.ReturnTypeNode = Adopt(type, m);
                m.NameNode = Adopt(name, m);
                m.ParametersNode = ParseParameters(m, out m.OpenParenIndex, out m.CloseParenIndex);
                // A single parameter is the node itself; several form a LIST whose Operand1 is the
                // first, which is the only one checked for the 'this' modifier.
                PARAMETERNODE first = m.ParametersNode == null ? null : (m.ParametersNode.Kind == NODEKIND.LIST ? m.ParametersNode.AsANYBINOP.Operand1 : m.ParametersNode) as PARAMETERNODE;
                m.IsExtensionMethod = first != null && (first.Flags & NODEFLAGS.PARMMOD_THIS) != 0;
                // Constraint clauses come after the parameter list and before the body, matching
                // 'M<T>(T x) where T : class { }'.
                m.ConstraintsNode = ParseConstraints(m);
                return ParseMethodBody(m);
            }
            // A name followed by '{' is a property; anything else falls through to a field
            // declaration.
            if (CurID == TOKENID.OPENCURLY)
            {
                PROPERTYNODE p = Alloc<PROPERTYNODE>(NODEKIND.PROPERTY, a, name.TokenIndex);
                p.TypeNode = Adopt(type, p);
                p.NameNode = Adopt(name, p);
                ParseAccessors(p, false, mods);
                return p;
            }
            return ParseField(a, NODEKIND.FIELD, type, name, NODEFLAGS.NONE);
        }

        // N, N<T> (type parameters), I.N, I<X>.N<T>: the name of a method, property or event; stops before '.this'.
        BASENODE ParseMemberName(BASENODE parent)
        {
            BASENODE left = null;
            while (true)
            {
                NAMENODE n;
                int i = cur + 1;
                // i starts at the token after the identifier, the '<'. If the bracketed list can
                // be scanned and a '.' follows it, the list belongs to an interface qualifier such
                // as 'I<X>.N' and is left to ParseSimpleName; otherwise it is the member's own
                // type parameter list.
                if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.LESS && !(ScanTypeArgs(ref i) && TokID(i) == TOKENID.DOT))
                {
                    GENERICNAMENODE g = Alloc<GENERICNAMENODE>(NODEKIND.GENERICNAME, parent);
                    g.Name = CurTok.Name;
                    Next();
                    g.OpenAngleIndex = cur;
                    g.ParametersNode = ParseTypeParams(g);
                    g.CloseAngleIndex = cur - 1;
                    n = g;
                }
                else n = ParseSimpleName(parent, true, false);
                // Qualified names nest to the left: 'A.B.C' becomes DOT(DOT(A, B), C).
                left = left == null ? (BASENODE)n : NewBinop(NODEKIND.DOT, OPERATOR.NONE, parent, left, n);
                // Continues only on '.' followed by an identifier, so 'I.this' stops with the '.'
                // still current for the indexer case.
                if (CurID != TOKENID.DOT || PeekID(1) != TOKENID.IDENTIFIER) break;
                Next();
            }
            return left;
        }

        // The body at the current token: a block, or none with ';'. Gives the index of its last token.
        int ParseBody(BASENODE owner, out BLOCKNODE body)
        {
            body = null;
            // For a block body, the index returned is that of its '}'.
            if (CurID == TOKENID.OPENCURLY) { body = (BLOCKNODE)ParseBlock(owner, -1); return body.CloseCurlyIndex; }
            // A ';' body leaves body null and returns the index of the ';' that Next steps past.
            if (CurID == TOKENID.SEMICOLON) return Next();
            // With neither '{' nor ';', body stays null and the last consumed token's index is
            // returned, so the caller still gets a valid close index.
            ErrorAfterPrev(CSCERRID.ERR_SemiOrLBraceExpected);
            return cur - 1;
        }

        MEMBERNODE ParseMethodBody(METHODBASENODE m)
        {
            // The interior node is created before the body is parsed and is attached to the method
            // node.
            m.InteriorNode = CPrimaryInteriorNode.CreateInstance(module, m);
            m.OpenIndex = cur;
            m.CloseIndex = ParseBody(m, out m.BodyNode);
            // A ';' after a block body, as in 'void M() { };', is reported and consumed so that it
            // is not taken as the start of the next member.
            if (m.BodyNode != null && CurID == TOKENID.SEMICOLON) { Error(CSCERRID.ERR_UnexpectedSemicolon); Next(); }
            return m;
        }

        CTORMETHODNODE ParseCtor(AGGREGATENODE a)
        {
            CTORMETHODNODE c = Alloc<CTORMETHODNODE>(NODEKIND.CTOR, a);
            // Steps past the constructor name; the name was checked against the type in
            // ParseMember and is not kept in the node.
            Next();
            c.ParametersNode = ParseParameters(c, out c.OpenParenIndex, out c.CloseParenIndex);
            if (CurID == TOKENID.COLON)
            {
                Next();
                // After ':' only 'base' or 'this' is accepted; otherwise the error is reported and
                // no initializer call node is built.
                if (CurID != TOKENID.BASE && CurID != TOKENID.THIS) Error(CSCERRID.ERR_ThisOrBaseExpected);
                else
                {
                    c.Flags |= CurID == TOKENID.BASE ? NODEFLAGS.CTOR_BASE : NODEFLAGS.CTOR_THIS;
                    CALLNODE call = c.ThisOrBaseCallNode = Alloc<CALLNODE>(NODEKIND.CALL, c);
                    call.Operator = OPERATOR.CALL;
                    call.Operand1 = Keyword<BASENODE>(NODEKIND.OP, call);
                    // Keyword has consumed the keyword, so cur - 1 is the 'base' or 'this' token.
                    call.Operand1.Operator = TokID(cur - 1) == TOKENID.BASE ? OPERATOR.BASE : OPERATOR.THIS;
                    if (CurID == TOKENID.OPENPAREN) call.Operand2 = ParseArguments(call, out call.CloseParenIndex);
                    else { ExpectedError(TOKENID.OPENPAREN); call.CloseParenIndex = cur - 1; }
                }
            }
            ParseMethodBody(c);
            return c;
        }

        OPERATORMETHODNODE ParseOperator(AGGREGATENODE a, TYPEBASENODE type)
        {
            OPERATORMETHODNODE o = Alloc<OPERATORMETHODNODE>(NODEKIND.OPERATOR, a);
            // A null type means a conversion operator, 'implicit operator T(...)' or 'explicit
            // operator T(...)', whose type comes after the 'operator' keyword.
            if (type == null)
            {
                o.TokenId = CurID;
                o.Operator = CurID == TOKENID.IMPLICIT ? OPERATOR.IMPLICIT : OPERATOR.EXPLICIT;
                Next();
                // TokenIndex records the position of the 'operator' keyword, which Eat consumes
                // next.
                o.TokenIndex = cur;
                Eat(TOKENID.OPERATOR);
                o.ReturnTypeNode = ParseType(o);
            }
            else
            {
                o.ReturnTypeNode = Adopt(type, o);
                // Here the return type has been parsed and cur is on 'operator'; Next returns that
                // keyword's index and moves to the operator token.
                o.TokenIndex = Next();
                int ntok = 1;
                OPERATOR op;
                o.TokenId = CurID;
                switch (CurID)
                {
                    case TOKENID.BANG: op = OPERATOR.LOGNOT; break;
                    case TOKENID.TILDE: op = OPERATOR.BITNOT; break;
                    case TOKENID.PLUSPLUS: op = OPERATOR.PREINC; break;
                    case TOKENID.MINUSMINUS: op = OPERATOR.PREDEC; break;
                    case TOKENID.TRUE: op = OPERATOR.TRUE; break;
                    case TOKENID.FALSE: op = OPERATOR.FALSE; break;
                    default:
                        // Any other token is looked up as a binary operator; ntok is how many
                        // tokens it spans.
                        op = BinaryOperatorAt(cur, out ntok);
                        // Only operators inside the BITOR..MOD range of OPERATOR, excluding IS and
                        // AS, are accepted; any other result becomes NONE and is reported below.
                        if (op < OPERATOR.BITOR || op > OPERATOR.MOD || op == OPERATOR.IS || op == OPERATOR.AS) op = OPERATOR.NONE;
                        // A two-token operator is '>' '>' read as a right shift, so TokenId is set
                        // to SHIFTRIGHT instead of the first '>'.
                        if (ntok == 2) o.TokenId = TOKENID.SHIFTRIGHT;
                        break;
                }
                if (op == OPERATOR.NONE) Error(CSCERRID.ERR_OvlOperatorExpected);
                else cur += ntok;
                o.Operator = op;
            }
            o.ParametersNode = ParseParameters(o, out o.OpenParenIndex, out o.CloseParenIndex);
            // With exactly one parameter, '+' and '-' are the unary forms: 'operator -(T x)' maps
            // to SUB through the binary table and is rewritten to NEG here.
            if (NodeUtil.CountBinOpListNode(o.ParametersNode) == 1)
                o.Operator = o.Operator == OPERATOR.ADD ? OPERATOR.UPLUS : o.Operator == OPERATOR.SUB ? OPERATOR.NEG : o.Operator;
            return (OPERATORMETHODNODE)ParseMethodBody(o);
        }

        PROPERTYNODE ParseIndexer(AGGREGATENODE a, TYPEBASENODE type, BASENODE name, NODEFLAGS mods)
        {
            PROPERTYNODE p = Alloc<PROPERTYNODE>(NODEKIND.INDEXER, a);
            p.TypeNode = Adopt(type, p);
            // Name is null for a plain 'this[...]' indexer and holds the interface qualifier for
            // an explicit one; when present it is reparented to the indexer.
            p.NameNode = name;
            if (name != null) name.ParentNode = p;
            // Consumes the 'this' keyword; the parameter list must follow in square brackets.
            Next();
            if (CurID == TOKENID.OPENSQUARE) p.ParametersNode = ParseParameters(p, out p.OpenSquare, out p.CloseSquare);
            else ExpectedError(TOKENID.OPENSQUARE);
            ParseAccessors(p, false, mods);
            return p;
        }

        MEMBERNODE ParseEvent(AGGREGATENODE a, NODEFLAGS mods)
        {
            // Consumes 'event'; an event without '{' after its name is parsed as a field flagged
            // EVENT, which may declare several names.
            Next();
            TYPEBASENODE type = ParseType(a);
            BASENODE name = ParseMemberName(a);
            if (CurID != TOKENID.OPENCURLY) { return ParseField(a, NODEKIND.FIELD, type, name, NODEFLAGS.EVENT); }
            // An event with an accessor block is stored as a PROPERTY node flagged EVENT, with its
            // add and remove accessors in GetNode and SetNode.
            PROPERTYNODE p = Alloc<PROPERTYNODE>(NODEKIND.PROPERTY, a, name.TokenIndex);
            p.Flags |= NODEFLAGS.EVENT;
            p.TypeNode = Adopt(type, p);
            p.NameNode = Adopt(name, p);
            ParseAccessors(p, true, mods);
            return p;
        }

        void ParseAccessors(PROPERTYNODE p, bool isEvent, NODEFLAGS mods)
        {
            p.OpenCurlyIndex = Eat(TOKENID.OPENCURLY);
            // With no '{' there are no accessors; the close index becomes the last consumed token.
            if (p.OpenCurlyIndex < 0) { p.CloseIndex = cur - 1; return; }
            // Accessors without a body are auto-implemented only for a non-event property outside
            // an interface that is neither abstract nor extern.
            bool auto = !isEvent && p.ParentNode.Kind != NODEKIND.INTERFACE && (mods & (NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_EXTERN)) == 0;
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                int start = cur;
                List<ATTRDECLNODE> attrs = ParseAttributeList(false);
                NODEFLAGS accMods = ParseModifiers();
                // Accessor keywords are ordinary identifiers here, so they are matched by name:
                // 'get'/'set' for properties, 'add'/'remove' for events.
                string which = CurID == TOKENID.IDENTIFIER ? CurTok.Name : "";
                bool first = which == (isEvent ? "add" : "get"), second = which == (isEvent ? "remove" : "set");
                if (!first && !second)
                {
                    Error(isEvent ? CSCERRID.ERR_AddOrRemoveExpected : CSCERRID.ERR_GetOrSetExpected);
                    // An unrecognised accessor is reported and skipped by SkipMember, and parsing
                    // resumes with the next accessor.
                    SkipMember();
                    continue;
                }
                ACCESSORNODE acc = Alloc<ACCESSORNODE>(NODEKIND.ACCESSOR, p);
                acc.Flags = accMods;
                acc.AttributesNode = Chain(attrs, acc);
                Next();
                acc.InteriorNode = CPrimaryInteriorNode.CreateInstance(module, acc);
                acc.OpenCurlyIndex = cur;
                acc.CloseCurlyIndex = ParseBody(acc, out acc.BodyNode);
                acc.IsAutoImplemented = auto && acc.BodyNode == null;
                // A second 'get' (or 'add') is reported at its start, and the later accessor then
                // replaces the earlier one in the node.
                if ((first ? p.GetNode : p.SetNode) != null) ErrorAtTok(start, CSCERRID.ERR_DuplicateAccessor);
                if (first) p.GetNode = acc; else p.SetNode = acc;
            }
            p.CloseIndex = Eat(TOKENID.CLOSECURLY);
            // A missing '}' leaves the close index at the last consumed token.
            if (p.CloseIndex < 0) p.CloseIndex = cur - 1;
        }

        // A field, const or event field: 'type name [= value], ...;' (name: the first declarator's name, if read).
        FIELDNODE ParseField(AGGREGATENODE a, NODEKIND kind, TYPEBASENODE type, BASENODE name, NODEFLAGS flags)
        {
            // The field node's token index is that of its type.
            FIELDNODE f = Alloc<FIELDNODE>(kind, a, type.TokenIndex);
            f.Flags = flags;
            f.TypeNode = Adopt(type, f);
            NAMENODE first = name as NAMENODE;
            // A name read beforehand that is not a plain NAME, such as the dotted 'I.N' from
            // ParseTypedMember, cannot name a field: it is reported and replaced by an empty name
            // at the same token.
            if (name != null && (first == null || first.Kind != NODEKIND.NAME)) { ErrorAtTok(name.TokenIndex, CSCERRID.ERR_SemicolonExpected); first = NewName("", f, name.TokenIndex); }
            List<VARDECLNODE> vs = new List<VARDECLNODE>();
            // Only the first declarator can use the name read beforehand; those after each ','
            // read their own names.
            vs.Add(ParseVarDecl(f, first, kind == NODEKIND.CONST, false));
            while (CurID == TOKENID.COMMA) { Next(); vs.Add(ParseVarDecl(f, null, kind == NODEKIND.CONST, false)); }
            f.DeclarationsNode = MakeList(vs, f);
            // A missing ';' is reported by Eat and the close index falls back to the last consumed
            // token.
            f.CloseIndex = Eat(TOKENID.SEMICOLON);
            if (f.CloseIndex < 0) f.CloseIndex = cur - 1;
            return f;
        }

        // name [= init] of a field or local ('name[size]' of a fixed size buffer); decl: the FIELD or DECLSTMT.
        VARDECLNODE ParseVarDecl(BASENODE decl, NAMENODE name, bool isConst, bool local)
        {
            // The declarator's token index is the name's when one was passed in, otherwise the
            // current token, where its name is about to be read.
            VARDECLNODE v = Alloc<VARDECLNODE>(NODEKIND.VARDECL, decl, name != null ? name.TokenIndex : cur);
            v.DeclarationsNode = decl;
            v.NameNode = name ?? ParseIdentifier(v);
            // A name passed in was created under another parent, so it is reparented to the
            // declarator.
            v.NameNode.ParentNode = v;
            if (CurID == TOKENID.OPENSQUARE)
            {
                Next();
                // A size is accepted only inside a fixed size buffer declaration and only when the
                // brackets are not empty: 'fixed int buf[16];' stores the size expression and sets
                // VARDECL_ARRAY, while 'int a[16];' or 'buf[]' is reported.
                if ((decl.Flags & NODEFLAGS.FIXED_BUFFER) != 0 && CurID != TOKENID.CLOSESQUARE)
                {
                    v.Flags |= NODEFLAGS.VARDECL_ARRAY;
                    v.ArgumentsNode = ParseExpression(v);
                }
                else ErrorAtTok(cur - 1, CSCERRID.ERR_ArraySizeInDeclaration);
                while (CurID != TOKENID.CLOSESQUARE && CurID != TOKENID.ENDFILE && CurID != TOKENID.SEMICOLON) Next();
                Eat(TOKENID.CLOSESQUARE);
            }
            if (CurID == TOKENID.EQUAL)
            {
                int eq = Next();
                BASENODE init = CurID == TOKENID.OPENCURLY ? ParseArrayInit(null) : ParseExpression(null);
                // The initializer is stored as an ASSIGN binop 'name = init'; the name is
                // reattached to the declarator afterwards.
                v.ArgumentsNode = NewBinop(NODEKIND.BINOP, OPERATOR.ASSIGN, v, v.NameNode, init);
                v.NameNode.ParentNode = v;
                // For a 'new' initializer, NewFlags keeps the MOD_PRIVATE or MOD_PROTECTED bit
                // that ParseInitializer sets to tell an object initializer from a collection
                // initializer; for locals MOD_OVERRIDE is also set on the new expression.
                if (init.Kind == NODEKIND.NEW)
                {
                    if (local) init.Flags |= NODEFLAGS.MOD_OVERRIDE;
                    v.NewFlags = init.Flags & (NODEFLAGS.MOD_PRIVATE | NODEFLAGS.MOD_PROTECTED);
                }
            }
            else if (isConst) ErrorAtTok(v.NameNode.TokenIndex, CSCERRID.ERR_ConstValueRequired);
            return v;
        }
    }
}
