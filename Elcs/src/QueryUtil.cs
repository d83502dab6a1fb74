/*
 * Builds names for parameter products by wrapping each parameter name in angle brackets and
 * appending a static counter that both overloads share, so repeated products of the same
 * parameters still get distinct names.
 */
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Elcs
{
    static class QueryUtil
    {
        private const string parameterNameFormat = "<{0}>";
        private const string productCountFormat = "ParameterProduct<{0}>";
        private static int parameterProductCount;

        internal static string CreateParameterProductName(string name1, string name2)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(parameterNameFormat, name1);
            builder.AppendFormat(parameterNameFormat, name2);
            // Post-increment uses the current count and then advances it; with "a", "b" and count
            // 0 the result is "<a><b>ParameterProduct<0>".
            builder.AppendFormat(productCountFormat, parameterProductCount++);
            return builder.ToString();
        }

        internal static string CreateParameterProductName(List<PARAMINFO> paramInfoList)
        {
            StringBuilder builder = new StringBuilder();
            // An empty list yields only the counter suffix.
            for (int i = 0; i < paramInfoList.Count; i++)
            {
                builder.AppendFormat(parameterNameFormat, paramInfoList[i].Name);
            }
            builder.AppendFormat(productCountFormat, parameterProductCount++);
            return builder.ToString();
        }
    }
}
