/*
 * Declares two node types that add nothing to CInteriorNode beyond a constructor and a factory;
 * the primary one needs a CSourceModule, while the secondary accepts any CSourceModuleBase.
 */
namespace Elcs
{
    // <PrimaryInteriorNode>
    internal class CPrimaryInteriorNode : CInteriorNode{
        internal CPrimaryInteriorNode(CSourceModule module, BASENODE container) : base(module, container) { }
        /// <summary>
        /// Only calls the constructor, so callers can build the node through a static method.
        /// </summary>
        internal static CPrimaryInteriorNode CreateInstance(CSourceModule module, BASENODE container){
            return new CPrimaryInteriorNode(module, container);
        }
    }

    // <SecondaryInteriorNode>
    class CSecondaryInteriorNode : CInteriorNode{
        internal CSecondaryInteriorNode(CSourceModuleBase module, BASENODE container) : base(module, container) { }
        /// <summary>
        /// Same as the primary factory, but it accepts the wider CSourceModuleBase type.
        /// </summary>
        internal static CSecondaryInteriorNode CreateInstance(CSourceModuleBase module, BASENODE container){
            return new CSecondaryInteriorNode(module, container);
        }
    }
}
