/*
 * Caches Type objects in nested static classes that mirror their namespace paths, so a lookup
 * reads like the type's full name.
 */
using System;
using Elcs;

namespace Elcs
{
    internal static class CTypeOf
    {
        // --------------------------------------------------------------------
        internal static class System
        {
            internal static Type Void = typeof(void);

            internal static class Runtime
            {
                internal static class CompilerServices
                {
                    /// <summary>
                    /// global:: is required because the nested class named System would otherwise
                    /// hide the System namespace here.
                    /// </summary>
                    internal static Type IsVolatile = typeof(global::System.Runtime.CompilerServices.IsVolatile);
                }
            }
        }
    }
}
