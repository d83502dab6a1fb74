/*
 * Helpers for attribute handling: they turn an AttributeTargets flag set into a readable list of
 * target names, and they append encoded type entries and raw values to a blob list of objects.
 */
using System.Text;

namespace Elcs
{
    internal static class AttrUtil
    {
        /// <summary>
        /// Walks the flags from the lowest bit up and pairs bit i with AttributeTargetStrings[i],
        /// joining set bits with ", ". For example, Class|Method (bits 2 and 6) gives "class,
        /// method", and zero gives an empty string.
        /// </summary>
        internal static string BuildAttrTargetString(System.AttributeTargets validTargets)
        {
            StringBuilder stringBuilder = new StringBuilder();
            uint bits = (uint)validTargets;
            int length = AttributeTargetStrings.Length;
            int index = 0;
            // Stopping at the table length means any bit above the fifteenth is ignored.
            while (bits != 0 && index < length)
            {
                if ((bits & 1) != 0)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.Append(AttributeTargetStrings[index]);
                }
                bits >>= 1;
                ++index;
            }
            return stringBuilder.ToString();
        }

        internal static void StoreTypeName(System.Collections.Generic.List<object> blob, TYPESYM type, COMPILER compiler, bool fOpenType)
        {
        }

        internal static void StoreEncodedType(
          System.Collections.Generic.List<object> valueList,
          TYPESYM typeSym,
          COMPILER compiler)
        {
            // An array adds no entry of its own, only its element type's entry. A non-enum
            // aggregate adds the serialization table entry indexed by its predefined type. Enums
            // and other kinds add nothing.
            switch (typeSym.Kind)
            {
                case SYMKIND.ARRAYSYM:
                    ARRAYSYM arraysym = typeSym as ARRAYSYM;
                    StoreEncodedType(valueList, arraysym.ElementTypeSym, compiler);
                    break;
                case SYMKIND.AGGTYPESYM:
                    if (!typeSym.IsEnumType())
                    {
                        valueList.Add(PredefType.SerializationTypeTable[(int)typeSym.GetPredefType()]);
                        break;
                    }
                    break;
            }
        }

        internal static void StoreDWORD(System.Collections.Generic.List<object> blob, uint x)
        {
            blob.Add(x);
        }

        /// <summary>
        /// Entries follow the bit order of AttributeTargets. The "property, indexer" entry itself
        /// contains a comma, so the joined string cannot be split on commas.
        /// </summary>
        internal static string[] AttributeTargetStrings = new string[15]
    {
      "assembly",
      "module",
      "class",
      "struct",
      "enum",
      "constructor",
      "method",
      "property, indexer",
      "field",
      "event",
      "interface",
      "param",
      "delegate",
      "return",
      "type parameter"
    };
    }
}
