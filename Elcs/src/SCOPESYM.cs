using System.Reflection.Emit;

namespace Elcs
{
    // This is the symbol for a scope. It hangs off of the block
    // expression
    class SCOPESYM : PARENTSYM
    {
        // identifies the order of scope nests within a function, which
        // is needed when we hoist locals defined in the scope for use
        // by anonymous methods, because you only need to hoist the local
        // in the outermost scope.
        internal int NestingOrder;

        // when we just have a scope which will select local variables
        // to hoist, we can just keep a reference to those variables
        // (as childer symbols) without keeping the whole EXPRBLOCK
        // around.
        object obj;

        // Information used when hoisting locals for anonymous methods.
        internal AnonScopeInfo AnonymousScopeInfo;

        // back link to the scope node
        internal BASENODE TreeNode;


        //////////////////////////////////////////////////////
        //
        // Scope is used to generate debug
        //
        internal BBLOCK DebugStartBBlock;
        /// <summary>
        /// Start and end block and offset together bound the debug scope range in the emitted IL.
        /// </summary>
        internal BBLOCK DebugEndBBlock;
        internal int DebugStartOffset;
        internal int DebugEndOffset;


        /// <summary>
        /// obj holds an EXPRBLOCK for ordinary scopes and a finally SCOPESYM for try scopes; the
        /// TRYSCOPE flag decides which getter returns it.
        /// </summary>
        internal EXPRBLOCK BlockExpr
        {
            get
            {
                return ((ScopeFlags & SCOPEFLAGS.TRYSCOPE) == 0) ? (obj as EXPRBLOCK) : null;
            }
            // The setters do not check ScopeFlags, so set the flag before reading back through the
            // matching getter.
            set { obj = value; }
        }

        internal SCOPESYM FinallyScopeSym
        {
            get
            {
                return ((ScopeFlags & SCOPEFLAGS.TRYSCOPE) == 0) ? null : (obj as SCOPESYM);
            }
            set { obj = value; }
        }

        internal SCOPEFLAGS ScopeFlags;

    } // class SCOPESYM
} // namespace Elcs
