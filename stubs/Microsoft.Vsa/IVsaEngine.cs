// Stand-in for Microsoft.Vsa.dll: the compiler only needs the assembly that holds this type.
namespace Microsoft.Vsa
{
    public interface IVsaEngine
    {
    }
}
