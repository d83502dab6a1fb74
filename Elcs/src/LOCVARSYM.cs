using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    /////////////////////////////////////////////////////////////////////////////////
    // A local variable symbol. In addition to the common symbol fields, it has
    // a type.
    // * for all local variables, type is the sym of the LOCVARSYM
    // * for LOCALs, tree points to the LOCALDECLNODE.
    // * for PARMs, tree points to the PARAMDECLNODE.

    class LOCVARSYM : VARSYM
    {
        /// <summary>
        /// Counts the open live ranges for lock, using or foreach targets; the epilog is emitted
        /// only when the last one closes.
        /// </summary>
        internal int IsLockOrDisposeTargetCount;  // >0 means the variable is the source for a lock() statement
                                                  // in this case the actual value is the number of live ranges
                                                  // the variable is in use for a usign or foreach stament
                                                  // since we dont know when we will emit things, we have a live range
                                                  // starting at the lock or using statement(and possibly start-branch)
                                                  // ending at the point we emit a call to Monitor.Exit/IDispose.Dispose
                                                  // If there is more than one, then we emit the epilog only at the last one

        internal bool IsConst;
        /// <summary>
        /// Set for variables introduced by foreach, fixed, using and similar statements.
        /// </summary>
        internal bool IsNonWriteable; // can't modify this variable (foreach, fixed, using, etc).
        internal bool IsThis;  // this local is created for the 'this' local if the class has a field initializer
        internal bool IsIteratorLocal; // 'this' local created for iterator, set to final class encapsulating
                                       // the iterator
        internal bool IsCompilerGenerated; // synthesized by the compiler for anonymous methods.
        internal bool UsedInAnonMeth; // used inside an anonymous method; we will need to hoist.
        internal bool HoistForAnonMeth; // we decided to hoist
        internal bool IsForeach; // came from a Foreach statement
        internal bool IsUsing; // came from a Using statement
        internal bool IsFixed; // came from a Fixed statement
        internal bool IsCatch; // came from a Catch statement

        //////////////////////////////////////////////////////////////////////////////////////
        // for line number debug information
        //
        internal BBLOCK DebugBlockFirstUsed;  
        /// <summary>
        /// Paired with DebugBlockFirstUsed to locate the first use for debug scopes.
        /// </summary>
        internal int DebugOffsetFirstUsed;		//  offset into the first block.

        internal BASENODE DeclTreeNode; // points to the decl node - localDecl or paramDecl

        //////////////////////////////////////////////////////////////////////////////////////

        // When we move it into an MEMBVARSYM during code generation, this field points to the
        // new field which the locals has been moved into
        //
        internal MEMBVARSYM MovedToFieldSym;

        // For locals which were pinned or made pinned.
        internal BASENODE AddressTakenNode;

        // for locals which are used or referenced in an anonymous method.
        internal BASENODE NodeUsedInAnonMethod;

        /// <summary>
        /// Created with each local so callers may read slot data without checking for null.
        /// </summary>
        internal LOCSLOTINFO LocSlotInfo = new LOCSLOTINFO();
        internal CONSTVAL ConstVal = new CONSTVAL();

        // location of the first location definition
        internal POSDATA FirstUsedPos = new POSDATA();


        /// <summary>
        /// Returns null when the parent is not a scope.
        /// </summary>
        internal SCOPESYM DeclarationScope()
        {
            return base.ParentSym as SCOPESYM;
        }


        /// <summary>
        /// Address-taken locals count as pinned, except when also used in an anonymous method,
        /// where they are hoisted instead.
        /// </summary>
        internal bool IsAssumedPinned()
        {
            if (NodeUsedInAnonMethod != null && AddressTakenNode != null)
            {
                return false;
            }
            return (AddressTakenNode != null);
        }

    } // class LOCVARSYM
} // namespace Elcs
