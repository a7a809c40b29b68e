/*
 * Turns a JSON query of attributes, conditions and sort keys into one PostgreSQL SELECT over the
 * tables registered for a data source. Calls are chained: Create, ConfigDataSource, ConfigQuery,
 * then enumerate Build. Build gets the column map from DictionaryMapContext and picks a driving
 * table, which becomes t0. It then writes the SELECT list, WHERE and ORDER BY. Every other table
 * it touches becomes t1, t2 and so on, LEFT JOINed on its key column equal to the driving table's
 * key. Values go into the SQL text as escaped literals, not as parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DigitalStorage.SQL.QM.Config.DataSources;
using DigitalStorage.SQL.QM.SqlParamConfig;
using Newtonsoft.Json;

namespace DigitalStorage.SQL.QM
{
    public class SqlConstructor
    {
        /// <summary>
        /// Build reads both fields, so ConfigDataSource and ConfigQuery must be called before its
        /// result is enumerated.
        /// </summary>
        private ConfigQueryDataSource _dataSource;
        private SqlQueryStringArrayParameter _query;

        public static SqlConstructor Create()
        {
            return new SqlConstructor();
        }

        public SqlConstructor ConfigDataSource(ConfigQueryDataSource dataSource)
        {
            _dataSource = dataSource;
            return this;
        }

        public SqlConstructor ConfigQuery(string jsonQuery)
        {
            // The adapter gives non-null ATTR, COND and SORT.A lists, which Build iterates without
            // null checks.
            _query = SqlQueryParameterAdapter.ConvertParameter(JsonConvert.DeserializeObject<SqlQueryStringArrayParameter>(jsonQuery));
            return this;
        }

        // The SELECT is written when it is read, against the tables of the data source's database at that moment.
        public IEnumerable<string> Build()
        {
            // Yields exactly one string. Errors from the database or from unresolved attributes
            // surface on enumeration, not when Build is called.
            yield return Build(DictionaryMapContext.Instance.GetDictionary(_dataSource.DbConnection));
        }

        private string Build(QueryDictionary dictionary)
        {
            // The driving table is the table of the first attribute that resolves without a
            // driving table. With ATTR ["x", "Total"] and x unknown, Total's table drives.
            string drivingTable = _query.ATTR.Select(a => dictionary.Resolve(a, null)).Where(c => c != null).Select(c => c.TableName).FirstOrDefault();
            if (drivingTable == null)
            {
                throw new InvalidOperationException("None of the attributes " + string.Join(", ", _query.ATTR) + " is a column of this database");
            }

            // A table's position in this list is its alias number, with t0 always the driving
            // table.
            List<string> tables = new List<string> { drivingTable };
            // Every call can add a table. The order of calls (select list, then conditions, then
            // sort keys) therefore fixes alias numbers, and all calls must finish before the JOIN
            // loop reads tables.
            Func<QueryColumn, string> columnSql = c =>
            {
                if (!tables.Contains(c.TableName))
                {
                    tables.Add(c.TableName);
                }
                return "t" + tables.IndexOf(c.TableName) + "." + Quote(c.ColumnName);
            };

            // Attributes that resolve to nothing are dropped. Distinct removes an attribute named
            // both directly and through an alias, since both resolve to the same QueryColumn
            // object.
            List<QueryColumn> attributes = _query.ATTR.Select(a => dictionary.Resolve(a, drivingTable)).Where(c => c != null).Distinct().ToList();
            string select = string.Join(", ", attributes.Select(columnSql));

            List<string> conditions = new List<string>();
            // A condition on an attribute this database lacks (the parser's raw "column:value" remainder of a keyword
            // made only of special terms) is left out beside known ones, as unknown attributes are; alone it selects nothing.
            List<SqlQueryCondition> known = _query.COND.Where(c => dictionary.Resolve(c.C, drivingTable) != null).ToList();
            // When no condition is known, all of them are iterated, so the first throws below. An
            // empty COND adds no WHERE.
            foreach (SqlQueryCondition condition in known.Count > 0 ? known : _query.COND)
            {
                QueryColumn column = dictionary.Resolve(condition.C, drivingTable);
                if (column == null)
                {
                    throw new InvalidOperationException("The condition's column " + condition.C + " is not a column of this database");
                }
                string expression = Condition(columnSql(column), column.DataType, condition);
                // coalesce turns a NULL comparison into false before NOT, so with I == 1 a row
                // whose column is NULL is kept rather than dropped.
                conditions.Add(condition.I == 1 ? "NOT coalesce(" + expression + ", false)" : expression);
            }

            List<string> orders = new List<string>();
            // A trailing ':' asks for descending order. Sort keys that resolve to nothing are
            // ignored.
            foreach (string sort in _query.SORT.A)
            {
                bool descending = sort.EndsWith(":");
                QueryColumn column = dictionary.Resolve(sort.TrimEnd(':'), drivingTable);
                if (column != null)
                {
                    orders.Add(columnSql(column) + (descending ? " DESC NULLS LAST" : " ASC NULLS FIRST"));
                }
            }
            // Any column row of the driving table carries its key. Sorting on the key last gives
            // rows with equal sort values a fixed order.
            QueryColumn key = dictionary.Columns.First(c => c.TableName == drivingTable);
            orders.Add("t0." + Quote(key.KeyColumn));

            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ").Append(select);
            sql.Append(" FROM ").Append(Quote(drivingTable)).Append(" t0");
            for (int i = 1; i < tables.Count; i++)
            {
                // Each joined table matches on its own key equal to t0's key. LEFT JOIN keeps
                // driving rows that have no match.
                QueryColumn joined = dictionary.Columns.First(c => c.TableName == tables[i]);
                sql.Append(" LEFT JOIN ").Append(Quote(tables[i])).Append(" t").Append(i)
                   .Append(" ON t").Append(i).Append(".").Append(Quote(joined.KeyColumn))
                   .Append(" = t0.").Append(Quote(key.KeyColumn));
            }
            if (conditions.Count > 0)
            {
                sql.Append(" WHERE ").Append(string.Join(" AND ", conditions));
            }
            sql.Append(" ORDER BY ").Append(string.Join(", ", orders));
            return sql.ToString();
        }

        /// <summary>
        /// O selects the test: 1 contains-pattern, 2 date range, 3 value list, anything else
        /// equality. Several values of one condition are ORed and wrapped in parentheses; a single
        /// value is returned bare.
        /// </summary>
        private static string Condition(string column, string dataType, SqlQueryCondition condition)
        {
            List<string> parts = new List<string>();
            switch (condition.O)
            {
                case 1:
                    foreach (string value in condition.V)
                    {
                        // Backslash, % and _ are escaped first, then * and ? become % and _. In
                        // the other order, the escapes would hit the new wildcards. Example:
                        // "a_b*" becomes "a\_b%", matched as '%a\_b%%'.
                        string pattern = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("*", "%").Replace("?", "_");
                        parts.Add("CAST(" + column + " AS text) ILIKE " + Literal("%" + pattern + "%"));
                    }
                    break;
                case 2:
                    foreach (string value in condition.V)
                    {
                        // A value is "from|to" or a single date, which serves as both ends. Adding
                        // one day to the end and using < includes the whole last day.
                        string[] dates = value.Split('|');
                        DateTime from = ParseDate(dates[0]);
                        DateTime to = ParseDate(dates[dates.Length - 1]).AddDays(1);
                        // Columns not of date or timestamp type are cast through text, and an
                        // empty text becomes NULL, so such rows fail the range.
                        string date = dataType.StartsWith("timestamp") || dataType == "date" ? column : "CAST(NULLIF(CAST(" + column + " AS text), '') AS timestamp)";
                        parts.Add("(" + date + " >= " + Literal(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + " AND "
                                  + date + " < " + Literal(to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ")");
                    }
                    break;
                case 3:
                    // Each value may hold a comma-separated list. Items are trimmed of spaces and
                    // quotes, and blanks are dropped. Example: "'A', b" gives IN ('a', 'b'). If no
                    // items remain, the test is false.
                    List<string> list = condition.V
                        .SelectMany(v => v.Split(','))
                        .Select(v => v.Trim().Trim('\'', '"').Trim())
                        .Where(v => v.Length > 0)
                        .Select(v => Literal(v.ToLowerInvariant()))
                        .ToList();
                    parts.Add(list.Count == 0 ? "false" : "lower(CAST(" + column + " AS text)) IN (" + string.Join(", ", list) + ")");
                    break;
                default:
                    foreach (string value in condition.V)
                    {
                        decimal number;
                        // The text "NULL" tests IS NULL. An empty value, which is also what the
                        // adapter gives a condition without values, matches NULL or empty text.
                        if (value == "NULL")
                        {
                            parts.Add(column + " IS NULL");
                        }
                        else if (value.Length == 0)
                        {
                            parts.Add("(" + column + " IS NULL OR CAST(" + column + " AS text) = '')");
                        }
                        else if ((dataType == "numeric" || dataType == "integer" || dataType == "bigint" || dataType == "smallint")
                                 && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                        {
                            // NumberStyles.Number with the invariant culture reads "1,000" as
                            // 1000. Numbers that do not parse fall through to the text comparison.
                            parts.Add(column + " = " + number.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // Compared as lowercased text, so the match ignores case.
                            parts.Add("lower(CAST(" + column + " AS text)) = " + Literal(value.ToLowerInvariant()));
                        }
                    }
                    break;
            }
            return parts.Count == 1 ? parts[0] : "(" + string.Join(" OR ", parts) + ")";
        }

        private static DateTime ParseDate(string value)
        {
            // Accepts only these three layouts. Anything else throws FormatException, which Build
            // passes on to the enumerating caller.
            return DateTime.ParseExact(value.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>
        /// Doubles embedded double quotes, so an identifier cannot close its own quoting.
        /// </summary>
        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Doubles embedded single quotes, so a value cannot end the literal.
        /// </summary>
        private static string Literal(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
