/*
 * Statement node linked to its next and parent statements. Reachability is kept as two flag bits:
 * one marks the start unreachable and one marks the end unreachable.
 */
namespace Elcs
{
    internal class EXPRSTMT : EXPR
    {
        internal EXPRSTMT NextStatement;
        internal EXPRSTMT ParentStatement;

        internal bool Reachable()
        {
            return (this.Flags & EXPRFLAG.UNREACHABLEBEGIN) == 0;
        }

        internal bool ReachableEnd()
        {
            return (this.Flags & EXPRFLAG.UNREACHABLEEND) == 0;
        }

        internal void SetReachable()
        {
            this.Flags &= ~EXPRFLAG.UNREACHABLEBEGIN;
        }

        /// <summary>
        /// Making the end reachable also makes the start reachable, while ClearReachableEnd sets
        /// only the end bit.
        /// </summary>
        internal void SetReachableEnd()
        {
            this.Flags &= ~(EXPRFLAG.UNREACHABLEBEGIN | EXPRFLAG.UNREACHABLEEND);
        }

        internal void ClearReachable()
        {
            this.Flags |= EXPRFLAG.UNREACHABLEBEGIN | EXPRFLAG.UNREACHABLEEND;
        }

        internal void ClearReachableEnd()
        {
            this.Flags |= EXPRFLAG.UNREACHABLEEND;
        }

        /// <summary>
        /// Links are copied only when the source is itself a statement; otherwise they keep their
        /// previous values.
        /// </summary>
        internal override void Set(EXPR src)
        {
            base.Set(src);
            EXPRSTMT exprstmt = src as EXPRSTMT;
            if (exprstmt == null)
                return;
            this.NextStatement = exprstmt.NextStatement;
            this.ParentStatement = exprstmt.ParentStatement;
        }

    }
}
