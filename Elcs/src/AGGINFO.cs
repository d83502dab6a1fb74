namespace Elcs
{
    // Facts about an aggregate gathered from its attributes while its members are defined.
    internal class AGGINFO
    {
        internal bool HasExplicitLayout;
    }

    internal class ATTRINFO
    {
    }
}
