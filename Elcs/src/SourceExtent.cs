using System.Reflection.Emit;


namespace Elcs
{
    /// <summary>
    ///     A range of source text used for debug information.
    /// </summary>
    class SourceExtent
    {
        internal INFILESYM InFileSym;// The source file where the extent starts.
        internal POSDATA BeginPos = new POSDATA();
        internal POSDATA EndPos = new POSDATA();
        internal bool NoDebugInfo; // this part has no debug info.
        internal bool ProhibitMerge;

        /// <summary>
        /// A hidden extent counts as valid even without a source file.
        /// </summary>
        internal bool IsValid
        {
            get { return NoDebugInfo || InFileSym != null; }
        }

        internal bool IsValidSource
        {
            get { return InFileSym != null; }
        }

        internal bool IsMergeAllowed
        {
            get { return !ProhibitMerge; }
        }

        internal SourceExtent()
        {
            this.SetInvalid();
        }

        internal void SetInvalid()
        {
            InFileSym = null;
            BeginPos.SetUninitialized();
            EndPos.SetUninitialized();
            NoDebugInfo = false;
            ProhibitMerge = false;
        }

        /// <summary>
        /// Marks the range as hidden, with no source file; ProhibitMerge keeps its current value.
        /// </summary>
        internal void SetHiddenInvalidSource()
        {
            InFileSym = null;
            BeginPos.SetUninitialized();
            EndPos.SetUninitialized();
            NoDebugInfo = true;
        }

        internal void SetProhibitMerge()
        {
            ProhibitMerge = true;
        }

        //
        // Gets a value indicating whether the positions are the same.
        // GetHashCode(), Equal() and Equals() handle the null value correctly.
        //
        internal static bool Equal(SourceExtent extent1, SourceExtent extent2)
        {
            // Two nulls compare unequal too.
            if (extent1 == null || extent2 == null)
            {
                return false;
            }

            // Hidden extents compare equal whatever their file and positions.
            if (extent1.NoDebugInfo && extent2.NoDebugInfo)
            {
                // Both have no debug info, so they are the same.
                return true;
            }

            return extent1.InFileSym == extent2.InFileSym &&
                   extent1.BeginPos == extent2.BeginPos &&
                   extent1.EndPos == extent2.EndPos &&
                   extent1.NoDebugInfo == extent2.NoDebugInfo;
        }

        public override bool Equals(object obj)
        {
            var extent = obj as SourceExtent;
            return obj != null && Equal(this, extent);
        }

        //
        // Gets the hash code for this instance.
        // 
        public override int GetHashCode()
        {
            // Operator precedence applies the & only to the NoDebugInfo term, not to the whole
            // sum.
            return (InFileSym != null ? InFileSym.GetHashCode() : 0) +
                BeginPos.GetHashCode() +
                EndPos.GetHashCode() +
                NoDebugInfo.GetHashCode() &
                int.MaxValue;
        }
    } // class SourceExtent
} // namespace Elcs
