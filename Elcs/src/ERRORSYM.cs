using System;
using System.Reflection.Emit;

namespace Elcs
{
    /// <summary>
    /// Stands in for a type that could not be resolved, keeping its name and any type arguments for
    /// diagnostics.
    /// </summary>
    class ERRORSYM : TYPESYM
    {
        // If the name of the type is not found, we will store it here.
        internal string ErrorName;

        // If this error type was "instantiated" with args, they're here.
        internal TypeArray TypeArguments;

        internal int EmittedToken;
        internal int EmittedSpecToken;

        internal bool NoErrorName
        {
            get { return String.IsNullOrEmpty(ErrorName); }
        }

        /// <summary>
        /// A null array and an empty array are treated alike.
        /// </summary>
        internal bool NoTypeArguments
        {
            get { return (TypeArguments == null || TypeArguments.Count == 0); }
        }
     } // class ERRORSYM
} // namespace Elcs
