using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Elcs
{
    // Extension methods: 'this' on the first parameter of a static method of a non-generic, non-nested static class;
    // ExtensionAttribute on the method, its class and the assembly.
    internal partial class CLSDREC
    {
        static readonly CustomAttributeBuilder extensionAttr = new CustomAttributeBuilder(typeof(System.Runtime.CompilerServices.ExtensionAttribute).GetConstructor(Type.EmptyTypes), new object[0]);
        readonly HashSet<SYM> extensionMarked = new HashSet<SYM>();

        void DefineExtension(METHSYM meth, AGGSYM agg, BASENODE errNode)
        {
            if (!agg.IsStatic || TypeArray.Size(agg.AllTypeVariables) > 0 || agg.ParentSym is AGGSYM) compiler.Error(errNode, CSCERRID.ERR_BadExtensionAgg);
            else if (!meth.IsStatic) compiler.Error(errNode, CSCERRID.ERR_BadExtensionMeth, new ErrArg(meth));
            else meth.IsExtension = agg.HasExtensionMethods = true;
        }

        void EmitExtension(METHSYM meth)
        {
            meth.MethodBuilder.SetCustomAttribute(extensionAttr);
            if (extensionMarked.Add(meth.ClassSym)) meth.ClassSym.TypeBuilder.SetCustomAttribute(extensionAttr);
            if (extensionMarked.Add(compiler.CurrentOutfileSym)) compiler.CurrentOutfileSym.AssemblyBuilderEx?.SetCustomAttribute(extensionAttr);
        }
    }
}
