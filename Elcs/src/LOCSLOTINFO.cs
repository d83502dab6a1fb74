/*
 * Records how a local, parameter or temporary is stored: its LocalBuilder, its type, a slot index
 * and flags for use, pinning and temporaries.
 */
using System;
using System.Reflection.Emit;

namespace Elcs
{
    // Slot information of a local variable, parameter or temporary.
    class LOCSLOTINFO
    {
        internal LocalBuilder LocalBuilder;
        internal TYPESYM TypeSym;
        private int slotIndex;
        private bool hasIndex;
        internal bool IsUsed;
        internal bool IsParameter;
        internal bool IsReferenceParameter;
        internal bool IsTemporary;
        internal bool HasInit;
        internal bool IsReferenced;
        internal bool IsReferencedAssignment;
        internal bool MustBePinned;
        internal bool IsPinned;
        internal bool AliasPossible;
        internal bool IsTaken;
        internal TEMP_KIND TempKind;

        /// <summary>
        /// Setting Index also sets HasIndex, and nothing here clears that flag again.
        /// </summary>
        internal int Index
        {
            get { return slotIndex; }
            set
            {
                slotIndex = value;
                hasIndex = true;
            }
        }

        internal bool HasIndex
        {
            get { return hasIndex; }
        }

        /// <summary>
        /// SetJbitDefAssg writes the same field as Index but leaves HasIndex unchanged. Index and
        /// JbitDefAssg therefore both read whichever value was stored last.
        /// </summary>
        internal void SetJbitDefAssg(int jbit)
        {
            slotIndex = jbit;
        }

        internal int JbitDefAssg()
        {
            return slotIndex;
        }

        /// <summary>
        /// A shared instance with every field at its default, so it is recognized by reference.
        /// </summary>
        internal static readonly LOCSLOTINFO INVALID = new LOCSLOTINFO();
    } // class LOCSLOTINFO
} // namespace Elcs
