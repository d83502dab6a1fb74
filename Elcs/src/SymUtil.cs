/*
 * Converts compiler type symbols into System.Type objects. It recurses through array, pointer,
 * nullable, by-ref and pinned wrappers down to aggregate types and type variables. Type variables
 * are resolved by position in the generic parameter arrays of the aggregate or method passed in,
 * so callers must pass the symbols whose parameters are in scope. Failure comes back as null
 * rather than an exception, except for MODOPTTYPESYM, which throws.
 */
using System;


namespace Elcs
{
    // Convert Elcs symbols to system types.
    static class SymUtil
    {
        internal static Type GetSystemTypeFromSym(TYPESYM typeSym, AGGSYM typeVarAggSym, METHSYM typeVarMethodSym)
        {
            if (typeSym == null)
                return null;

            Type type = null;
            int length = 0;
            int target = 0;

            switch (typeSym.Kind)
            {
                case SYMKIND.AGGTYPESYM:
                    // A cached Type is reused only when it is not an open generic definition;
                    // otherwise the type is rebuilt below from agg.Type.
                    if (typeSym.Type != null && !typeSym.Type.IsGenericTypeDefinition)
                        return typeSym.Type;

                    AGGTYPESYM atype = typeSym as AGGTYPESYM;
                    TypeArray typeArgs = atype.AllTypeArguments;
                    AGGSYM agg = atype.GetAggregate();

                    type = agg.Type;
                    if (type == null)
                        return null;

                    // Closes the definition over every type argument. For example, a definition
                    // with one parameter and arguments [int] becomes that type over int. With null
                    // or no arguments, agg.Type is used as is.
                    if (typeArgs != null)
                    {
                        if ((length = typeArgs.Count) > 0)
                        {
                            Type[] gensyms = GetSystemTypesFromTypeArray(typeArgs, typeVarAggSym, typeVarMethodSym);
                            // If any argument cannot be converted, the whole aggregate fails with
                            // null.
                            if (gensyms == null)
                                return null;
                            type = type.MakeGenericType(gensyms);
                        }
                    }
                    // Stores the built type on the symbol and returns it through atype.Type.
                    atype.SetSystemType(type, true);
                     
                    return atype.Type;

                case SYMKIND.ARRAYSYM:
                    if (typeSym.Type != null)
                        return typeSym.Type;

                    // The element type is the array symbol's ParentSym, converted recursively.
                    type = GetSystemTypeFromSym(typeSym.ParentSym as TYPESYM, typeVarAggSym, typeVarMethodSym);
                    if (type != null)
                    {
                        int rank = (typeSym as ARRAYSYM).Rank;

                        // Rank 1 uses MakeArrayType() to get a single-dimension array such as
                        // int[], which differs from MakeArrayType(1). Rank 2 gives int[,]. A rank
                        // of zero or less falls through to null.
                        if (rank == 1)
                            return type.MakeArrayType();
                        else if (rank > 1)
                            return type.MakeArrayType(rank);
                    }

                    return null;

                case SYMKIND.VOIDSYM:
                    return SystemType.VoidType;

                case SYMKIND.PARAMMODSYM:
                    if (typeSym.Type != null)
                        return typeSym.Type;

                    // The parent type is wrapped as a by-ref type, so int gives int&.
                    type = GetSystemTypeFromSym(typeSym.ParentSym as TYPESYM, typeVarAggSym, typeVarMethodSym);
                    if (type == null)
                        return null;

                    return type.MakeByRefType();

                case SYMKIND.TYVARSYM:
                    {
                        TYVARSYM tsym = typeSym as TYVARSYM;
                        Type[] syms = null;

                        // Method type variables index the method's GenericParameterTypes by Index;
                        // type variables of a class index the aggregate's array by TotalIndex. For
                        // example, a target of 2 with only 2 parameters is out of range and yields
                        // null.
                        if (tsym.IsMethodTypeVariable)
                        {
                            if (typeVarMethodSym == null || (syms = typeVarMethodSym.GenericParameterTypes) == null)
                                return null;

                            length = syms.Length;
                            target = tsym.Index;

                            if (length > 0 && target >= 0 && target < length)
                                return syms[target];
                        }
                        else
                        {
                            if (typeVarAggSym == null || (syms = typeVarAggSym.GenericParameterTypes) == null)
                                return null;
                            length = syms.Length;
                            target = tsym.TotalIndex;
                            if (length > 0 && target >=0 && target < length)
                                return syms[target];
                        }
                    }

                    return null;

                case SYMKIND.PTRSYM:
                    if (typeSym.Type != null)
                        return typeSym.Type;

                    type = GetSystemTypeFromSym((typeSym as PTRSYM).BaseTypeSym, typeVarAggSym, typeVarMethodSym);
                    if (type == null)
                        return null;

                    return type.MakePointerType();

                case SYMKIND.NUBSYM:
                    if (typeSym.Type != null)
                        return typeSym.Type;

                    type = GetSystemTypeFromSym((typeSym as NUBSYM).BaseTypeSym, typeVarAggSym, typeVarMethodSym);
                    if (type == null)
                        return null;

                    // Closes the generic type from SystemType.GetNullable() over the converted
                    // base type.
                    return SystemType.GetNullable().MakeGenericType(type);

                case SYMKIND.PINNEDSYM:
                    if (typeSym.Type != null)
                        return typeSym.Type;

                    // A pinned symbol converts the same way as a by-ref: its base type wrapped
                    // with MakeByRefType.
                    type = GetSystemTypeFromSym((typeSym as PINNEDSYM).BaseTypeSym, typeVarAggSym, typeVarMethodSym);
                    if (type == null)
                        return null;

                    return type.MakeByRefType();

                case SYMKIND.MODOPTTYPESYM:
                    throw new NotImplementedException("SymbolUtil.MakeSystemType: MODOPTTYPESYM");

                // Symbols that are not types, and ERRORSYM, have no System.Type and yield null.
                case SYMKIND.FWDAGGSYM:
                case SYMKIND.MEMBVARSYM:
                case SYMKIND.METHSYM:
                case SYMKIND.FAKEMETHSYM:
                case SYMKIND.PROPSYM:
                case SYMKIND.EVENTSYM:
                case SYMKIND.NULLSYM:
                case SYMKIND.ANONMETHSYM:
                case SYMKIND.METHGRPSYM:
                case SYMKIND.ERRORSYM:
                case SYMKIND.MODOPTSYM:
                case SYMKIND.LAMBDAEXPRSYM:
                default:
                    return null;
            }
        }


        internal static Type[] GetSystemTypesFromTypeArray(TypeArray typeArray, AGGSYM typeVarAggSym, METHSYM typeVarMethodSym)
        {
            int count = TypeArray.Size(typeArray);
            // A count of zero returns the shared Type.EmptyTypes rather than a new array.
            if (count == 0)
                return Type.EmptyTypes;

            Type[] systemTypeArray = new Type[count];

            // Stops at the first element that cannot be converted and returns null, discarding the
            // types built so far.
            for (int i = 0; i < count; i++)
            {
                Type type = GetSystemTypeFromSym(typeArray[i], typeVarAggSym, typeVarMethodSym);
                if (type == null)
                    return null;
                else
                    systemTypeArray[i] = type;
            }

            return systemTypeArray;
        }

    } // end of class SymUtil
} // end of namespace Elcs
