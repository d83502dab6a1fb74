/*
 * Parses the token stream into the declaration tree: a whole source module becomes one root
 * namespace node whose body holds extern aliases, using directives, global attributes, nested
 * namespaces and type declarations. ParseSourceModule calls ParseNamespaceBody, which recurses for
 * nested namespaces and hands everything else to ParseTypeDeclaration. That method reads
 * attributes and modifiers first, then dispatches to ParseAggregate or ParseDelegate. Every method
 * shares the cursor `cur`, moved only by Next and Eat, so each must be entered at the first token
 * it parses and leaves `cur` just past what it consumed. Each named declaration gets a Key from
 * MakeKey.
 */
using System;
using System.Collections.Generic;

namespace Elcs
{
    internal partial class CParser
    {
        internal NAMESPACENODE ParseSourceModule()
        {
            // Parsing always restarts at the first token, so a second call reparses the whole
            // module from scratch.
            cur = 0;
            NAMESPACENODE ns = Alloc<NAMESPACENODE>(NODEKIND.NAMESPACE, null, 0);
            ns.SourceFileInfo = module.SourceFileInfo;
            // The root namespace has no braces; -1 marks that no '{' was read, the same negative
            // convention Eat's failure result follows elsewhere in this file.
            ns.OpenCurlyIndex = -1;
            // With top set, the loop runs to end of file and a stray '}' is reported and skipped
            // instead of ending the body.
            ParseNamespaceBody(ns, true);
            // Here `cur` is where the top-level loop stopped, the end-of-file token, so the root
            // spans the whole module.
            ns.CloseCurlyIndex = cur;
            ns.Key = MakeKey(ns);
            return ns;
        }

        string MakeKey(BASENODE n)
        {
            string key;
            n.BuildKey(module.NameManager, true, true, out key);
            // The "\0" separator and the file's full name keep keys of same-named declarations
            // from different files apart; without SourceFileInfo the key just ends in "\0".
            return key + "\0" + (module.SourceFileInfo != null ? module.SourceFileInfo.FullName : "");
        }

        void ParseNamespaceBody(NAMESPACENODE ns, bool top)
        {
            // The three lists are filled in source order, and their counts are what enforce the
            // ordering rules: extern aliases, then usings, then global attributes, then members.
            List<USINGNODE> usings = new List<USINGNODE>();
            List<ATTRDECLNODE> globals = new List<ATTRDECLNODE>();
            List<BASENODE> elems = new List<BASENODE>();
            // A nested body stops at its own '}' and leaves it for the caller's Eat; a top-level
            // body only stops at end of file.
            while (CurID != TOKENID.ENDFILE && !(CurID == TOKENID.CLOSECURLY && !top))
            {
                // Saved so the fallback branch can tell whether anything was consumed.
                int start = cur;
                // "alias" is matched by text at the next token, since it is not a keyword.
                if (CurID == TOKENID.EXTERN && IsId(cur + 1, "alias"))
                {
                    // Only using directives set NameNode, while extern aliases set just AliasNode,
                    // so several extern aliases in a row are accepted but one after `using X;` is
                    // an error.
                    if (usings.Exists(x => x.NameNode != null) || elems.Count > 0 || globals.Count > 0) Error(CSCERRID.ERR_ExternAfterElements);
                    USINGNODE u = Alloc<USINGNODE>(NODEKIND.USING, ns);
                    // Skips both 'extern' and 'alias'.
                    Next(); Next();
                    u.AliasNode = ParseIdentifier(u);
                    Eat(TOKENID.SEMICOLON);
                    usings.Add(u);
                }
                else if (CurID == TOKENID.USING)
                {
                    if (elems.Count > 0 || globals.Count > 0) Error(CSCERRID.ERR_UsingAfterElements);
                    USINGNODE u = Alloc<USINGNODE>(NODEKIND.USING, ns);
                    Next();
                    // `using X = N;` is recognised by an identifier followed by '='; Next then
                    // skips the '='.
                    if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.EQUAL) { u.AliasNode = ParseIdentifier(u); Next(); }
                    u.NameNode = ParseDottedName(u, true);
                    Eat(TOKENID.SEMICOLON);
                    usings.Add(u);
                }
                else if (top && AtGlobalAttribute)
                {
                    // Global attributes after a type or namespace are still parsed and kept, only
                    // reported.
                    if (elems.Count > 0) Error(CSCERRID.ERR_GlobalAttributesNotFirst);
                    // Passing true reads only consecutive [assembly: ...] or [module: ...]
                    // sections.
                    globals.AddRange(ParseAttributeList(true));
                }
                else if (CurID == TOKENID.NAMESPACE)
                {
                    NAMESPACENODE n = Alloc<NAMESPACENODE>(NODEKIND.NAMESPACE, ns);
                    Next();
                    n.NameNode = ParseDottedName(n, false);
                    n.OpenCurlyIndex = Eat(TOKENID.OPENCURLY);
                    // When '{' is missing the body is not parsed at all and CloseCurlyIndex keeps
                    // its default.
                    if (n.OpenCurlyIndex >= 0) { ParseNamespaceBody(n, false); n.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY); }
                    // An optional ';' after the closing brace is consumed silently.
                    if (CurID == TOKENID.SEMICOLON) Next();
                    n.Key = MakeKey(n);
                    elems.Add(n);
                }
                else if (CurID == TOKENID.CLOSECURLY) { Error(CSCERRID.ERR_EOFExpected); Next(); }
                else
                {
                    // A null result means either a namespace-level member was reported and
                    // skipped, or nothing was consumed.
                    BASENODE t = ParseTypeDeclaration(ns);
                    // When no token was consumed, one token is reported and skipped so the loop
                    // always advances; a stray ')' at top level gives ERR_EOFExpected, inside a
                    // namespace ERR_BadTokenInType.
                    if (t != null) elems.Add(t);
                    else if (cur == start) { Error(top ? CSCERRID.ERR_EOFExpected : CSCERRID.ERR_BadTokenInType); Next(); }
                }
            }
            // The nodes are attached only after the loop, once all items of the body are known.
            ns.UsingNode = MakeList(usings, ns);
            ns.GlobalAttributeNode = Chain(globals, ns);
            ns.ElementsNode = Chain(elems, ns);
        }

        // A class, struct, interface, enum or delegate; null if there is none here (a member at namespace
        // level is reported and skipped).
        BASENODE ParseTypeDeclaration(BASENODE parent)
        {
            // This index, the first attribute or modifier token, becomes the declaration's
            // StartTokenIndex.
            int start = cur;
            List<ATTRDECLNODE> attrs = ParseAttributeList(false);
            NODEFLAGS mods = ParseModifiers();
            switch (CurID)
            {
                case TOKENID.CLASS: case TOKENID.STRUCT: case TOKENID.INTERFACE: case TOKENID.ENUM:
                    return ParseAggregate(parent, attrs, mods, start);
                case TOKENID.DELEGATE:
                    return ParseDelegate(parent, attrs, mods, start);
            }
            // An identifier or predefined type after the modifiers looks like a field, method or
            // property outside any type; the error points at the start and SkipMember drops the
            // whole member.
            if (CurID == TOKENID.IDENTIFIER || IsPredefType(CurID)) { ErrorAtTok(start, CSCERRID.ERR_NamespaceUnexpected); SkipMember(); }
            else if (cur != start) Error(CSCERRID.ERR_BadTokenInType);
            // Null also when attributes or modifiers were consumed but no type keyword followed;
            // the caller then sees progress and does not report again.
            return null;
        }

        // Past a ';' or a balanced {...}.
        void SkipMember()
        {
            // Stops before a '}' without consuming it, so an enclosing body's closing brace stays
            // for its owner.
            while (CurID != TOKENID.ENDFILE && CurID != TOKENID.CLOSECURLY)
            {
                if (CurID == TOKENID.SEMICOLON) { Next(); return; }
                if (CurID == TOKENID.OPENCURLY)
                {
                    // The depth counter counts the opening '{' itself, so `{ { } }` goes 1, 2, 1,
                    // 0 and breaks at the matching brace.
                    for (int depth = 0; CurID != TOKENID.ENDFILE; Next())
                        if (CurID == TOKENID.OPENCURLY) depth++;
                        else if (CurID == TOKENID.CLOSECURLY && --depth == 0) break;
                    // Steps past the matching '}'.
                    Next();
                    return;
                }
                Next();
            }
        }

        AGGREGATENODE ParseAggregate(BASENODE parent, List<ATTRDECLNODE> attrs, NODEFLAGS mods, int start)
        {
            TOKENID kw = CurID;
            // Picks the node class from the keyword; the final cast arm covers ENUM, the only
            // remaining keyword ParseTypeDeclaration sends here.
            AGGREGATENODE a = kw == TOKENID.CLASS ? Alloc<CLASSNODE>(NODEKIND.CLASS, parent) : kw == TOKENID.STRUCT ? Alloc<STRUCTNODE>(NODEKIND.STRUCT, parent)
                : kw == TOKENID.INTERFACE ? Alloc<INTERFACENODE>(NODEKIND.INTERFACE, parent) : (AGGREGATENODE)Alloc<ENUMNODE>(NODEKIND.ENUM, parent);
            Next();
            a.Flags = mods; a.StartTokenIndex = start;
            a.AttributesNode = Chain(attrs, a);
            a.NameNode = ParseIdentifier(a);
            // TokenIndex is the name token, while StartTokenIndex is the first attribute or
            // modifier.
            a.TokenIndex = a.NameNode.TokenIndex;
            // Enums take no type parameters, so a '<' after an enum name is left unparsed here.
            if (CurID == TOKENID.LESS && kw != TOKENID.ENUM) a.TypeParametersNode = ParseTypeParams(a);
            if (CurID == TOKENID.COLON)
            {
                Next();
                List<BASENODE> bases = new List<BASENODE>();
                // `Next() >= 0` only serves to consume the comma inside the loop condition; `class
                // C : A, B` yields a two-element list.
                do bases.Add(ParseType(a)); while (CurID == TOKENID.COMMA && Next() >= 0);
                a.BasesNode = MakeList(bases, a);
            }
            a.ConstraintsNode = ParseConstraints(a);
            a.OpenCurlyIndex = Eat(TOKENID.OPENCURLY);
            // Enum bodies are a comma list of names; the other kinds go through ParseMembers.
            if (a.OpenCurlyIndex >= 0) { a.MembersNode = kw == TOKENID.ENUM ? ParseEnumMembers(a) : ParseMembers(a); a.CloseCurlyIndex = Eat(TOKENID.CLOSECURLY); }
            // When no '}' was found, the close index falls back to the last consumed token so the
            // span still ends inside the parsed text.
            if (a.CloseCurlyIndex < 0) a.CloseCurlyIndex = cur - 1;
            // An optional ';' after the body is consumed silently.
            if (CurID == TOKENID.SEMICOLON) Next();
            a.Key = MakeKey(a);
            return a;
        }

        MEMBERNODE ParseEnumMembers(AGGREGATENODE a)
        {
            List<MEMBERNODE> ms = new List<MEMBERNODE>();
            while (CurID != TOKENID.CLOSECURLY && CurID != TOKENID.ENDFILE)
            {
                int start = cur;
                ENUMMBRNODE e = Alloc<ENUMMBRNODE>(NODEKIND.ENUMMBR, a);
                // Each enum member may carry its own attribute sections.
                e.AttributesNode = Chain(ParseAttributeList(false), e);
                e.StartTokenIndex = start;
                e.NameNode = ParseIdentifier(e);
                e.TokenIndex = e.NameNode.TokenIndex;
                // The '= value' part is optional; without it ValueNode stays unset.
                if (CurID == TOKENID.EQUAL) { Next(); e.ValueNode = ParseExpression(e); }
                // CloseIndex is the member's last token, before any comma.
                e.CloseIndex = cur - 1;
                ms.Add(e);
                // A missing comma ends the list; with a trailing comma as in `A, B, }` the loop
                // re-tests, sees '}' and exits without an extra member.
                if (CurID != TOKENID.COMMA) break;
                Next();
            }
            return Chain(ms, a);
        }

        DELEGATENODE ParseDelegate(BASENODE parent, List<ATTRDECLNODE> attrs, NODEFLAGS mods, int start)
        {
            DELEGATENODE d = Alloc<DELEGATENODE>(NODEKIND.DELEGATE, parent);
            Next();
            d.Flags = mods; d.StartTokenIndex = start;
            d.AttributesNode = Chain(attrs, d);
            d.ReturnTypeNode = ParseType(d, true);
            d.NameNode = ParseIdentifier(d);
            d.TokenIndex = d.NameNode.TokenIndex;
            if (CurID == TOKENID.LESS) d.TypeParametersNode = ParseTypeParams(d);
            // The paren indices are written straight into the node's fields through the out
            // arguments.
            d.ParametersNode = ParseParameters(d, out d.OpenParenIndex, out d.CloseParenIndex);
            d.ConstraintsNode = ParseConstraints(d);
            d.SemiColonIndex = Eat(TOKENID.SEMICOLON);
            // When ';' is missing, the last consumed token stands in as the end of the
            // declaration.
            if (d.SemiColonIndex < 0) d.SemiColonIndex = cur - 1;
            d.Key = MakeKey(d);
            return d;
        }

        /// <summary>
        /// Maps each modifier keyword to its flag bit; 'partial' is absent because it is matched by
        /// text in ParseModifiers.
        /// </summary>
        static readonly Dictionary<TOKENID, NODEFLAGS> modifierTokens = new Dictionary<TOKENID, NODEFLAGS> {
            { TOKENID.ABSTRACT, NODEFLAGS.MOD_ABSTRACT }, { TOKENID.NEW, NODEFLAGS.MOD_NEW }, { TOKENID.OVERRIDE, NODEFLAGS.MOD_OVERRIDE },
            { TOKENID.PRIVATE, NODEFLAGS.MOD_PRIVATE }, { TOKENID.PROTECTED, NODEFLAGS.MOD_PROTECTED }, { TOKENID.INTERNAL, NODEFLAGS.MOD_INTERNAL },
            { TOKENID.PUBLIC, NODEFLAGS.MOD_PUBLIC }, { TOKENID.SEALED, NODEFLAGS.MOD_SEALED }, { TOKENID.STATIC, NODEFLAGS.MOD_STATIC },
            { TOKENID.VIRTUAL, NODEFLAGS.MOD_VIRTUAL }, { TOKENID.EXTERN, NODEFLAGS.MOD_EXTERN }, { TOKENID.READONLY, NODEFLAGS.MOD_READONLY },
            { TOKENID.VOLATILE, NODEFLAGS.MOD_VOLATILE }, { TOKENID.UNSAFE, NODEFLAGS.MOD_UNSAFE },
        };

        NODEFLAGS ParseModifiers()
        {
            // Flags accumulate until the first token that is not a modifier.
            NODEFLAGS f = NODEFLAGS.NONE;
            while (true)
            {
                NODEFLAGS m;
                // 'partial' counts as a modifier only before class, struct, interface, a
                // predefined type or another modifier; otherwise, as in `partial Foo`, it is left
                // as an identifier.
                if (CurIs("partial"))
                {
                    TOKENID n = PeekID(1);
                    // In `partial public class` the misplacement is reported, yet MOD_PARTIAL is
                    // still set and the loop continues at 'public'.
                    if (modifierTokens.ContainsKey(n)) Error(CSCERRID.ERR_PartialMisplaced);
                    else if (n != TOKENID.CLASS && n != TOKENID.STRUCT && n != TOKENID.INTERFACE && !IsPredefType(n)) break;
                    m = NODEFLAGS.MOD_PARTIAL;
                }
                else if (!modifierTokens.TryGetValue(CurID, out m) || (CurID == TOKENID.EXTERN && IsId(cur + 1, "alias")) ||
                    (CurID == TOKENID.UNSAFE && PeekID(1) == TOKENID.OPENCURLY)) break;
                // `public public` reports the second token's text; OR-ing the same bit again
                // leaves the flags unchanged.
                if ((f & m) != 0) Error(CSCERRID.ERR_DuplicateModifier, CurText);
                f |= m;
                Next();
            }
            return f;
        }

        /// <summary>
        /// Positions are cast directly to ATTRTARGET, so this order has to match that enum's
        /// values.
        /// </summary>
        static readonly string[] attrTargets = { "assembly", "module", "type", "method", "field", "property", "event", "param", "return", "typevar" };

        /// <summary>
        /// Looks three tokens ahead for `[assembly:` or `[module:` without moving the cursor.
        /// </summary>
        bool AtGlobalAttribute => CurID == TOKENID.OPENSQUARE && (IsId(cur + 1, "assembly") || IsId(cur + 1, "module")) && PeekID(2) == TOKENID.COLON;

        // The attribute sections at the current token: the assembly/module ones when global, else the others.
        List<ATTRDECLNODE> ParseAttributeList(bool global)
        {
            List<ATTRDECLNODE> list = new List<ATTRDECLNODE>();
            // Stops at the first section of the other kind, so a global section list ends as soon
            // as a non-global section follows.
            while (CurID == TOKENID.OPENSQUARE && AtGlobalAttribute == global)
            {
                // Created without a parent; the caller attaches the returned sections through
                // Chain.
                ATTRDECLNODE d = Alloc<ATTRDECLNODE>(NODEKIND.ATTRDECL, null);
                Next();
                d.Target = ATTRTARGET.UNKNOWN;
                // Keywords are allowed as target names because 'return', 'event' and others are
                // keywords.
                if ((CurID == TOKENID.IDENTIFIER || IsKeyword(CurID)) && PeekID(1) == TOKENID.COLON)
                {
                    d.NameNode = NewName(CurText, d, cur);
                    // An unknown target name keeps its NameNode but leaves Target as UNKNOWN.
                    int t = Array.IndexOf(attrTargets, CurText);
                    if (t >= 0) d.Target = (ATTRTARGET)t;
                    // Skips the target name and the ':'.
                    Next(); Next();
                }
                List<ATTRNODE> attrs = new List<ATTRNODE>();
                while (CurID != TOKENID.CLOSESQUARE && CurID != TOKENID.ENDFILE)
                {
                    attrs.Add(ParseAttribute(d));
                    if (CurID != TOKENID.COMMA) break;
                    Next();
                }
                d.AttributesNode = MakeList(attrs, d);
                // CloseSquareIndex is negative when the ']' is missing.
                d.CloseSquareIndex = Eat(TOKENID.CLOSESQUARE);
                list.Add(d);
            }
            return list;
        }

        ATTRNODE ParseAttribute(BASENODE parent)
        {
            ATTRNODE a = Alloc<ATTRNODE>(NODEKIND.ATTR, parent);
            a.NameNode = ParseDottedName(a, true);
            // An attribute without '(' has no argument list at all.
            if (CurID != TOKENID.OPENPAREN) return a;
            a.OpenParenIndex = Next();
            List<BASENODE> args = new List<BASENODE>();
            while (CurID != TOKENID.CLOSEPAREN && CurID != TOKENID.ENDFILE)
            {
                ATTRNODE arg = Alloc<ATTRNODE>(NODEKIND.ATTRARG, a);
                // A named argument `Name = expr` stores the name and skips '='; positional
                // arguments leave NameNode unset.
                if (CurID == TOKENID.IDENTIFIER && PeekID(1) == TOKENID.EQUAL) { arg.NameNode = ParseIdentifier(arg); Next(); }
                arg.ArgumentsNode = ParseExpression(arg);
                args.Add(arg);
                if (CurID != TOKENID.COMMA) break;
                Next();
            }
            a.ArgumentsNode = MakeList(args, a);
            a.CloseParenIndex = Eat(TOKENID.CLOSEPAREN);
            return a;
        }

        // '<' [attributes] T, ... '>' at the current token.
        BASENODE ParseTypeParams(BASENODE parent)
        {
            // Skips the '<'.
            Next();
            List<BASENODE> ps = new List<BASENODE>();
            do
            {
                if (CurID == TOKENID.OPENSQUARE)
                {
                    // An attributed type parameter is wrapped as TYPEWITHATTR over a NAMEDTYPE
                    // name; plain ones are bare identifiers.
                    TYPEWITHATTRNODE tw = Alloc<TYPEWITHATTRNODE>(NODEKIND.TYPEWITHATTR, parent);
                    tw.AttributesNode = Chain(ParseAttributeList(false), tw);
                    NAMEDTYPENODE nt = Alloc<NAMEDTYPENODE>(NODEKIND.NAMEDTYPE, tw);
                    nt.NameNode = ParseIdentifier(nt);
                    tw.TypeBaseNode = nt;
                    ps.Add(tw);
                }
                else ps.Add(ParseIdentifier(parent));
            } while (CurID == TOKENID.COMMA && Next() >= 0);
            // A missing '>' is left to Eat.
            Eat(TOKENID.GREATER);
            return MakeList(ps, parent);
        }

        BASENODE ParseConstraints(BASENODE parent)
        {
            List<CONSTRAINTNODE> cs = new List<CONSTRAINTNODE>();
            // Reads each `where T : ...` clause in turn; no clause gives an empty list.
            while (CurIs("where"))
            {
                CONSTRAINTNODE c = Alloc<CONSTRAINTNODE>(NODEKIND.CONSTRAINT, parent);
                Next();
                c.NameNode = ParseIdentifier(c);
                Eat(TOKENID.COLON);
                List<BASENODE> bounds = new List<BASENODE>();
                do
                {
                    // class, struct and new() are kept as flags, not bounds, so `where T : class,
                    // IDisposable, new()` leaves one type in BoundsNode.
                    if (CurID == TOKENID.CLASS) { c.Flags |= NODEFLAGS.CONSTRAINT_REFTYPE; Next(); }
                    else if (CurID == TOKENID.STRUCT) { c.Flags |= NODEFLAGS.CONSTRAINT_VALTYPE; Next(); }
                    else if (CurID == TOKENID.NEW) { c.Flags |= NODEFLAGS.CONSTRAINT_NEWABLE; Next(); Eat(TOKENID.OPENPAREN); Eat(TOKENID.CLOSEPAREN); }
                    else bounds.Add(ParseType(c));
                } while (CurID == TOKENID.COMMA && Next() >= 0);
                c.BoundsNode = MakeList(bounds, c);
                // EndTokenIndex is the clause's last token.
                c.EndTokenIndex = cur - 1;
                cs.Add(c);
            }
            return MakeList(cs, parent);
        }

        // '(' parameters ')' (or '[' ... ']' of an indexer) at the current token; '__arglist' sets METHOD_VARARGS.
        BASENODE ParseParameters(BASENODE parent, out int open, out int close)
        {
            // The opening token chooses the closing one, so indexers read '[' ... ']'.
            TOKENID closeID = CurID == TOKENID.OPENSQUARE ? TOKENID.CLOSESQUARE : TOKENID.CLOSEPAREN;
            open = Eat(closeID == TOKENID.CLOSESQUARE ? TOKENID.OPENSQUARE : TOKENID.OPENPAREN);
            List<PARAMETERNODE> ps = new List<PARAMETERNODE>();
            // When the opening token is missing no parameters are read and close becomes -1.
            while (open >= 0 && CurID != closeID && CurID != TOKENID.ENDFILE)
            {
                // __arglist ends the list; whatever follows is left to the final Eat.
                if (CurID == TOKENID.ARGS) { parent.Flags |= NODEFLAGS.METHOD_VARARGS; Next(); break; }
                PARAMETERNODE p = Alloc<PARAMETERNODE>(NODEKIND.PARAMETER, parent);
                p.AttributesNode = Chain(ParseAttributeList(false), p);
                // Parameter modifiers may come in any order and may repeat; each one ORs its flag.
                for (; ; Next())
                    if (CurID == TOKENID.REF) p.Flags |= NODEFLAGS.PARMMOD_REF;
                    else if (CurID == TOKENID.OUT) p.Flags |= NODEFLAGS.PARMMOD_OUT;
                    else if (CurID == TOKENID.PARAMS) p.Flags |= NODEFLAGS.PARMMOD_PARAMS;
                    else if (CurID == TOKENID.THIS) p.Flags |= NODEFLAGS.PARMMOD_THIS;
                    else break;
                // void is only accepted as a pointer type such as `void*`.
                if (CurID == TOKENID.VOID && PeekID(1) != TOKENID.STAR) Error(CSCERRID.ERR_NoVoidParameter);
                p.TypeNode = ParseType(p, true);
                p.NameNode = ParseIdentifier(p);
                // C-style `int x[]` is reported and skipped up to and past the ']'.
                if (CurID == TOKENID.OPENSQUARE && (PeekID(1) == TOKENID.CLOSESQUARE || PeekID(1) == TOKENID.COMMA))
                {
                    Error(CSCERRID.ERR_BadArraySyntax);
                    while (CurID != TOKENID.CLOSESQUARE && CurID != TOKENID.ENDFILE) Next();
                    Next();
                }
                ps.Add(p);
                // A missing comma ends the list.
                if (CurID != TOKENID.COMMA) break;
                Next();
            }
            close = open >= 0 ? Eat(closeID) : -1;
            return MakeList(ps, parent);
        }
    }
}
