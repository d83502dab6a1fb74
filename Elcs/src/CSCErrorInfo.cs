using System.Web;

namespace Elcs
{
    /// <summary>
    /// Static values used in BLL
    /// </summary>
    internal static class CSCErrorInfo
    {
        /// <summary>
        /// Manages CSC error value retrieval
        /// </summary>
        internal static CSCErrorInfoManager Manager = new CSCErrorInfoManager();
    }
}
