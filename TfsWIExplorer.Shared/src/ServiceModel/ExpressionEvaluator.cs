using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TfsWIExplorer.Shared.ServiceModel
{
    /// <summary>
    /// Expands the placeholders of WorkItemService.ExecuteQuery in a text such as a query title.
    /// </summary>
    public static class ExpressionEvaluator
    {
        /// <summary>
        /// ${::name} takes the global parameter, ${n::name} the field of fieldHierarchy[n - 1]. A
        /// placeholder with no value, and ${?::name}, whose value is only chosen when the query runs,
        /// stay as written.
        /// </summary>
        public static string ReplaceParameters(string text, Dictionary<string, object> globalParameters, Dictionary<string, object>[] fieldHierarchy)
        {
            if (null == text)
                return null;

            text = Regex.Replace(text, @"\$\{::([a-zA-Z0-9]+)\}", (m) =>
            {
                object value;
                return globalParameters.TryGetValue(m.Groups[1].Value, out value) ? Convert.ToString(value) : m.Value;
            });
            return Regex.Replace(text, @"\$\{([0-9]+)::([a-zA-Z0-9 \._]+)\}", (m) =>
            {
                int index = Int32.Parse(m.Groups[1].Value);
                object value;
                if ((index <= 0) || (index > fieldHierarchy.Length) || !fieldHierarchy[index - 1].TryGetValue(m.Groups[2].Value, out value))
                    return m.Value;
                return Convert.ToString(value);
            });
        }
    }
}
