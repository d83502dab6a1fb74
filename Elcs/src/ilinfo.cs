using System.Collections.Generic;
using System.Reflection.Emit;
using System;

namespace Elcs {
    class MARKREACHABLEINFO {
        Stack<BBLOCK> stack = new Stack<BBLOCK>();
        // Mark all reachable blocks. This is required to determine if neccessary
        // to generate NEXT statements

        internal MARKREACHABLEINFO() {

        }

        internal void MarkAllReachableBB(BBLOCK bblock) {

            // Loop ends once MarkAsVisited returns false, so a block already seen stops the walk
            // and cycles terminate.
            while (ILGENREC.MarkAsVisited(bblock)) {

                ILCODE exit_il = bblock.ExitIL;

                // Only one path is followed here; every other successor is pushed for the caller
                // to walk from later.
                switch (exit_il) {
                    case ILCODE.RET:
                        return;

                    case ILCODE.BR:
                        bblock = bblock.JumpDestBBlock;
                        continue;

                    case ILCODE.ENDFINALLY:
                    case ILCODE.stop:
                        return;

                    case ILCODE.next:
                        bblock = bblock.Next;
                        continue;

                    case ILCODE.LEAVE:
                        if (bblock.GotoBlocked) {
                            return;
                        }
                        // A LEAVE whose goto is not blocked is followed like an unconditional
                        // branch to its jump destination.
                        goto case ILCODE.BR;

                    case ILCODE.SWITCH:
                        // Every switch target is pushed, and the walk then carries on through the
                        // fall-through block.
                        for (int i = 0; i < bblock.SwitchDest.Count; i++) {
                            Push(bblock.SwitchDest.BBlockList[i].DestBBlock);
                        }
                        bblock = bblock.Next;
                        continue;

                    default:
                        // Conditional branches have two successors: the target is pushed and the
                        // fall-through is walked now.
                        Push(bblock.JumpDestBBlock);  // BRTRUE/BRFALSE
                        bblock = bblock.Next;
                        continue;
                }
            }
        }

        internal void Push(BBLOCK block) {
            stack.Push(block);
        }

        /// <summary>
        /// Returns null when the stack is empty, so callers can loop until null instead of checking
        /// the count.
        /// </summary>
        internal BBLOCK Pop() {
            try {
                return stack.Pop();
            } catch (System.InvalidOperationException) {
                return null;
            }
        }
    }

    /// <summary> Struct containing info for an IL slot used 
    /// within the CLR in ILGenRec frame </summary>
    class IlSlotInfo {
        /// <summary>
        /// Gives -1 while no LocalBuilder has been assigned, otherwise the index the emitter gave
        /// the local.
        /// </summary>
        internal int IlSlotNum  { // slot is local IL slot
            get {
                if (LocalBuilder == null) {
                    return -1;
                }
                return LocalBuilder.LocalIndex;
            }
        }
        internal LocalBuilder LocalBuilder;
        internal string Name;
        internal TYPESYM TypeSym;
        internal TEMP_KIND TempKind;
        internal bool IsUsed;
    }

    /// <summary> This class is a reflection of the information contained in the CLR AccessTask structure </summary>
    class AccessTask {
        /// <summary>
        /// Values are single bits so they can be combined; FDup is true only for exactly Addr
        /// together with Load.
        /// </summary>
        internal enum Enum {
            Addr = 0x0001,// Take the address of, for ++ and -- and other tricks.
            Load = 0x0002,  // Load the current value for some reason
            Store = 0x0004, // Store a value back
        }

        internal static bool FValid(Enum flags) {
            return true;
        }

        internal static bool FAddr(Enum flags) { return (flags & Enum.Addr) != 0; }
        internal static bool FLoad(Enum flags) { return (flags & Enum.Load) != 0; }
        internal static bool FStore(Enum flags) { return (flags & Enum.Store) != 0; }

        /// <summary>
        /// True only when Addr is the sole flag set; Addr combined with Load or Store gives false.
        /// </summary>
        internal static bool FAddrOnly(Enum flags) { return flags == Enum.Addr; }
        internal static bool FAddrOrLoad(Enum flags) { return (flags & (Enum.Addr | Enum.Load)) != 0; }
        internal static bool FLoadOrStore(Enum flags) { return (flags & (Enum.Load | Enum.Store)) != 0; }

        internal static bool FDup(Enum flags) { return flags == (Enum.Addr | Enum.Load); }
    }

    class AddrInfo {
        internal LOCSLOTINFO SlotStore;
        internal bool IndirectArray;

        internal void Init() {
            SlotStore = null;
            IndirectArray = false;
        }
    }

    /// <summary> For complex lvalues we need to be able to peek and poke </summary>
    class MultiOpInfo {
        internal bool NeedOld;
        internal int GetCount;
        internal int ValStackCount;
        internal LOCSLOTINFO Slot;
        internal AddrInfo Addr = new AddrInfo();
        internal List<LOCSLOTINFO> Temps;   // a property's receiver and arguments, pushed for the get and the set
    }
}
