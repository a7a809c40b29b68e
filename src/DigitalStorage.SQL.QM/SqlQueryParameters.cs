using System.Collections.Generic;
using System.Linq;

namespace DigitalStorage.SQL.QM.SqlParamConfig
{
    public class SqlQueryCondition
    {
        public string C { get; set; }
        public List<string> V { get; set; }
        public int O { get; set; }
        public int I { get; set; }
    }

    public class SqlQuerySort
    {
        public List<string> A { get; set; }
    }

    public class SqlQueryStringArrayParameter
    {
        public List<string> ATTR { get; set; }
        public List<SqlQueryCondition> COND { get; set; }
        public SqlQuerySort SORT { get; set; }
    }

    public static class SqlQueryParameterAdapter
    {
        /// <summary>
        /// ATTR entries are split on commas, trimmed, and cleared of blanks and repeats, keeping
        /// first-seen order: ["a, b", "b"] becomes ["a", "b"]. Conditions without C are dropped,
        /// and missing V becomes [""]. Sort keys keep a trailing ':' because only whitespace is
        /// trimmed.
        /// </summary>
        public static SqlQueryStringArrayParameter ConvertParameter(SqlQueryStringArrayParameter parameter)
        {
            SqlQueryStringArrayParameter result = new SqlQueryStringArrayParameter();
            result.ATTR = (parameter.ATTR ?? new List<string>())
                .Where(a => a != null)
                .SelectMany(a => a.Split(','))
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .Distinct()
                .ToList();
            result.COND = (parameter.COND ?? new List<SqlQueryCondition>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.C))
                .Select(c => new SqlQueryCondition
                {
                    C = c.C.Trim(),
                    V = (c.V == null || c.V.Count == 0) ? new List<string> { string.Empty } : c.V.Select(v => v ?? string.Empty).ToList(),
                    O = c.O,
                    I = c.I
                })
                .ToList();
            List<string> sort = (parameter.SORT == null || parameter.SORT.A == null) ? new List<string>() : parameter.SORT.A
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .ToList();
            result.SORT = new SqlQuerySort { A = sort };
            return result;
        }
    }
}
