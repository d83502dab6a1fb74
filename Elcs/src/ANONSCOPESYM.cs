using System.Reflection.Emit;

namespace Elcs
{
    // This symbol represents an anonymous method scope. When we process an anonymous method, we
    // need to know what scopes are currently open in order to perform variable capture.
    //
    // Each EXPRLAMBDA has a collection of ANONSCOPESYMS and each ANONSCOPESYM points to
    // the SCOPESYM that was active when the anonymous method was declared.
    //
    class ANONSCOPESYM : SYM
    {
        // back link to the scope that was active when the anonymous method was declared.
        internal SCOPESYM ScopeSym;

    } // class ANONSCOPESYM
} // namespace Elcs
