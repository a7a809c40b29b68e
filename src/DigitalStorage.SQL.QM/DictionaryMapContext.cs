/*
 * Builds and caches, per connection string, a map from attribute names to columns of the tables
 * registered in "QueryTable" within the connection's current schema, plus named aliases from
 * "QueryAlias". SqlConstructor resolves the attributes of a query against this map. SqlExecuter
 * opens connections with the DataSources that ConfigDictionary set on the same thread's Instance.
 * The map cache is shared by all threads, while Instance and its DataSources are per thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DigitalStorage.SQL.QM.Config.DataSources;
using Npgsql;

namespace DigitalStorage.SQL.QM
{
    /// <summary>
    /// One column of a registered table. KeyColumn and Priority come from the table's "QueryTable"
    /// row, so they are the same for every column of that table.
    /// </summary>
    internal class QueryColumn
    {
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string KeyColumn { get; set; }
        public int Priority { get; set; }
    }

    internal class QueryDictionary
    {
        public List<QueryColumn> Columns { get; set; }
        public Dictionary<string, QueryColumn> Aliases { get; set; }

        /// <summary>
        /// Looks in three steps: the driving table's column of that exact name, then an alias, then
        /// the lowest-Priority column of that name. Example: with "Total" in table A (priority 1)
        /// and B (priority 2), driving table B gives B.Total, while a null driving table and no
        /// alias gives A.Total. On equal priority the earlier entry in Columns wins, because
        /// OrderBy keeps order.
        /// </summary>
        public QueryColumn Resolve(string attribute, string drivingTable)
        {
            QueryColumn column = null;
            if (drivingTable != null)
            {
                column = Columns.FirstOrDefault(c => c.TableName == drivingTable && c.ColumnName == attribute);
            }
            if (column == null && !Aliases.TryGetValue(attribute, out column))
            {
                column = Columns.Where(c => c.ColumnName == attribute).OrderBy(c => c.Priority).FirstOrDefault();
            }
            return column;
        }
    }

    public class DictionaryMapContext
    {
        /// <summary>
        /// ThreadStatic makes each thread get its own instance, so ConfigDictionary must run on the
        /// same thread that later reads DataSources.
        /// </summary>
        [ThreadStatic]
        private static DictionaryMapContext _instance;
        /// <summary>
        /// Keyed by the exact text of the connection string. Two connection strings that differ
        /// only in search path get separate maps.
        /// </summary>
        private static readonly ConcurrentDictionary<string, QueryDictionary> _dictionaries = new ConcurrentDictionary<string, QueryDictionary>();

        public static DictionaryMapContext Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DictionaryMapContext();
                }
                return _instance;
            }
        }

        public string TableJoinConnectionString { get; set; }

        public ConfigQueryDataSource DataSources { get; private set; }

        /// <summary>
        /// Affects only the calling thread's Instance.
        /// </summary>
        public void ConfigDictionary(ConfigQueryDataSource dataSource)
        {
            DataSources = dataSource;
        }

        /// <summary>
        /// Two threads that miss the cache at once both load the map, and the later assignment
        /// replaces the earlier one.
        /// </summary>
        internal QueryDictionary GetDictionary(string connectionString)
        {
            QueryDictionary dictionary;
            if (_dictionaries.TryGetValue(connectionString, out dictionary))
            {
                return dictionary;
            }

            dictionary = new QueryDictionary { Columns = new List<QueryColumn>(), Aliases = new Dictionary<string, QueryColumn>() };
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                // current_schema() follows the connection's search path. Ordering by Priority and
                // then column position fixes the order of Columns, which Resolve uses to break
                // ties.
                using (NpgsqlCommand command = new NpgsqlCommand(
                    @"select t.""TableName"", c.column_name::text, c.data_type::text, t.""KeyColumn"", t.""Priority""
                      from ""QueryTable"" t
                      join information_schema.columns c on c.table_schema = current_schema() and c.table_name = t.""TableName""
                      order by t.""Priority"", c.ordinal_position", connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        dictionary.Columns.Add(new QueryColumn
                        {
                            TableName = reader.GetString(0),
                            ColumnName = reader.GetString(1),
                            DataType = reader.GetString(2),
                            KeyColumn = reader.GetString(3),
                            Priority = reader.GetInt32(4)
                        });
                    }
                }
                using (NpgsqlCommand command = new NpgsqlCommand(@"select a.""Attribute"", a.""TableName"", a.""ColumnName"" from ""QueryAlias"" a", connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string table = reader.GetString(1);
                        string name = reader.GetString(2);
                        // An alias whose table or column is not among the loaded columns is
                        // dropped. If an attribute appears twice, the last row read wins.
                        QueryColumn column = dictionary.Columns.FirstOrDefault(c => c.TableName == table && c.ColumnName == name);
                        if (column != null)
                        {
                            dictionary.Aliases[reader.GetString(0)] = column;
                        }
                    }
                }
            }

            // An empty map is not cached, so a database whose registered tables do not exist yet
            // is queried again on the next call.
            if (dictionary.Columns.Count > 0)
            {
                _dictionaries[connectionString] = dictionary;
            }
            return dictionary;
        }
    }
}
