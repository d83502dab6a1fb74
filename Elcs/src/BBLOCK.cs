/*
 * Defines what a code generator keeps for each basic block: its IL instruction list, its exit
 * branch (ExitIL, ExitILRev, and JumpDestBBlock or SwitchDest), debug ranges and exception-region
 * flags. It also defines the linked records for try handlers, temporary-slot buckets and
 * switch-value buckets. Blocks are chained through Next. FlipJump inverts a conditional exit in
 * place, and MakeEmpty turns a block back into an empty block whose exit is ILCODE.next.
 */
using System.Collections.Generic;
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
        /// <summary>
        /// A node in a doubly linked list through Next and Prev. It ties the source Extent to a
        /// span that starts at BeginOffset in BeginBBlock and ends at EndOffset in EndBBlock;
        /// Extent starts out in the invalid state a new SourceExtent sets.
        /// </summary>
        class DEBUGINFO
        {
            internal BBLOCK         EndBBlock;
            internal BBLOCK         BeginBBlock;
            internal int          BeginOffset;
            internal int          EndOffset;
            internal DEBUGINFO      Next;
            internal DEBUGINFO      Prev;

            internal SourceExtent    Extent = new SourceExtent();

            internal bool           AlreadyAdjusted;
        } // class DEBUGINFO
        
        /// <summary>
        /// One target of a switch: the block it jumps to, plus the JumpIntoTry flag for that edge.
        /// </summary>
        class SWITCHDESTGOTO
        {
            internal BBLOCK DestBBlock;
            internal bool       JumpIntoTry;
        } // class SWITCHDESTGOTO;

        class SWITCHDEST
        {
            internal int Count { get { return this.BBlockList.Count; } }

            internal List<SWITCHDESTGOTO> BBlockList = new List<SWITCHDESTGOTO>();
        };  // class SWITCHDEST

        class BBLOCK 
        {
            internal const int SIZE = 1024;
            internal const int TOPOFF = 20;
            internal const int PREBUFFER = 10;

            /// <summary>
            /// Each block takes its ID from CObjectID.GenerateID when the object is constructed, so
            /// two blocks never share a field initializer value.
            /// </summary>
            internal readonly int BBlockID = CObjectID.GenerateID(); 
            // fill it in for debug purpose.
            internal SYM Sym;

            internal BBLOCK JumpDestBBlock;
            internal SWITCHDEST SwitchDest; // a switch has many groups
            internal BBLOCK Next;
            internal int Order;
            internal int StartOffset;

            internal BBLOCK MarkedWithBBlock;
            internal SWITCHDESTGOTO MarkedWithSwitch;

            // the IL instructions of this block.
            internal List<ILInstruction> CodeList;
            
            internal DEBUGINFO DebugInfo;
            internal int CurrentLength;
            internal bool Reachable;
            internal bool LargeJump;
            internal bool GotoBlocked;     // can't generate any of goto {L, L.S, SW}
            internal bool JumpIntoTry;

            internal bool StartsException;
            internal bool StartsCatch;    // This block start a catch(...
            internal bool StartsFinally;  // This block starts a Finally
            internal bool EndsException;  // This block ends an exception
            internal bool HasLeaveTarget;// Some leave IL Code can target this block.
            internal bool IsDestination; // Some of the IL target this block as distination
            internal int TryNestingCount;
            internal object Region;         // the try or handler block it belongs to (null: none)
            internal int LeaveNestingCount;
            // exitIL is the IL code to terminate this block.
            //
            internal ILCODE ExitIL = ILCODE.ILLEGAL;
            internal ILCODE ExitILRev = ILCODE.ILLEGAL;    // for a conditional, this is what to do on the false edge.

            internal TYPESYM catchTypeSym;

            /// <summary>
            /// IsNOP is IsEmpty with one more condition: the block must not start an exception
            /// region. An empty block that opens a try is therefore empty but not a NOP.
            /// </summary>
            internal bool IsNOP { get { return this.ExitIL == ILCODE.next && this.CurrentLength == 0 && !this.StartsException; } }
            internal bool IsEmpty { get { return this.ExitIL == ILCODE.next && this.CurrentLength == 0; } }

            /// <summary>
            /// Resets code, length, exit and jump target so that IsEmpty becomes true. ExitILRev,
            /// SwitchDest and the region flags keep their values. CodeList must already exist, or
            /// Clear throws.
            /// </summary>
            internal void MakeEmpty()
            {
                this.CodeList.Clear();
                this.CurrentLength = 0;
                this.ExitIL = ILCODE.next;
                this.JumpDestBBlock = null;
                this.DebugInfo = null;
            }

            /// <summary>
            /// Inverts the block's conditional exit. If no reverse code is recorded yet, it is
            /// derived from the table below. For example, ExitIL BLT with ExitILRev ILLEGAL first
            /// sets ExitILRev to BGE, and the swap then leaves ExitIL BGE and ExitILRev BLT. A
            /// second call swaps them back.
            /// </summary>
            internal void FlipJump()
            {
                if (this.ExitILRev == ILCODE.ILLEGAL)
                {
                    switch (this.ExitIL)
                    {
                    case ILCODE.BRFALSE: this.ExitILRev = ILCODE.BRTRUE; break;
                    case ILCODE.BRTRUE: this.ExitILRev = ILCODE.BRFALSE; break;
                    case ILCODE.BEQ: this.ExitILRev = ILCODE.BNE_UN; break;
                    case ILCODE.BNE_UN: this.ExitILRev = ILCODE.BEQ; break;
                    case ILCODE.BLT: this.ExitILRev = ILCODE.BGE; break;
                    case ILCODE.BLE: this.ExitILRev = ILCODE.BGT; break;
                    case ILCODE.BGT: this.ExitILRev = ILCODE.BLE; break;
                    case ILCODE.BGE: this.ExitILRev = ILCODE.BLT; break;
                    case ILCODE.BLT_UN: this.ExitILRev = ILCODE.BGE_UN; break;
                    case ILCODE.BLE_UN: this.ExitILRev = ILCODE.BGT_UN; break;
                    case ILCODE.BGT_UN: this.ExitILRev = ILCODE.BLE_UN; break;
                    case ILCODE.BGE_UN: this.ExitILRev = ILCODE.BLT_UN; break;
                    default: break;
                    }
                }

                // For an exit code not in the table, ExitILRev stays ILLEGAL before the swap, so
                // after it ExitIL is ILLEGAL and ExitILRev holds the old code.
                ILCODE swaptemp = this.ExitIL;
                this.ExitIL = this.ExitILRev;
                this.ExitILRev = swaptemp;
            }
        } // class BBLOCK

        /// <summary>
        /// TypeSym encodes the handler kind: null means finally, the shared faultTypeSym instance
        /// means fault, and any other type means catch of that type. Exactly one of the three
        /// properties below is true.
        /// </summary>
        class HANDLERINFO
        {
            /// <summary>
            /// A sentinel compared by reference only; its contents are never read here.
            /// </summary>
            internal readonly static TYPESYM faultTypeSym = new TYPESYM();

            internal BBLOCK TryBeginBBlock;
            internal BBLOCK TryEndBBlock;
            internal BBLOCK HandlerBeginBBlock;
            internal BBLOCK HandlerEndBBlock;
            internal TYPESYM TypeSym;
            internal HANDLERINFO Next;
            internal bool HandlerShouldIncludeNOP;
            internal bool IsTryCatch { get { return this.TypeSym != null && this.TypeSym != HANDLERINFO.faultTypeSym; } }
            internal bool IsTryFinally { get { return this.TypeSym == null; } }
            internal bool IsTryFault { get { return this.TypeSym == HANDLERINFO.faultTypeSym; } }
        } // class HANDLERINFO
        
        /////////////////////////////////////////////////////////////////////////////////
        class TEMPBUCKET
        {
            /// <summary>
            /// Each bucket holds 16 slot references, all null at first, and further buckets are
            /// chained through Next.
            /// </summary>
            internal const int SIZE = 16;
            internal TEMPBUCKET Next;
            internal LOCSLOTINFO[] Slots = new LOCSLOTINFO[TEMPBUCKET.SIZE];
        } // class TEMPBUCKET

        /////////////////////////////////////////////////////////////////////////////////
        // Used for optimizing a switch statement.

        class SWITCHBUCKET
        {
            /// <summary>
            /// FirstMember and LastMember bound the case values the bucket covers, held as ulong;
            /// MemberCount counts its cases, and buckets link backwards through PrevBucket.
            /// </summary>
            internal ulong FirstMember;
            internal ulong LastMember;

            internal int MemberCount;
            internal int FirstIndex;

            internal SWITCHBUCKET PrevBucket;
        } // class SWITCHBUCKET
} // namespace Elcs
