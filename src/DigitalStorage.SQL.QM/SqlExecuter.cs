/*
 * Runs SQL and PostgreSQL functions for callers written against stored procedures, returning
 * results as DataTables. The single instance keeps no state; each call opens and disposes its own
 * connection from the calling thread's DictionaryMapContext.Instance.DataSources.
 * ExecuteStoredProcWithResults maps SQL Server style parameters to named function arguments, sent
 * as untyped text. It qualifies the function with the schema taken from the connection's search
 * path. Read copies any result into a DataTable, renaming duplicate column names.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using DSLCommon;
using Npgsql;
using NpgsqlTypes;

namespace DigitalStorage.SQL.QM.Execution
{
    public class SqlExecuter
    {
        private static readonly SqlExecuter _instance = new SqlExecuter();

        public static SqlExecuter Instance
        {
            get { return _instance; }
        }

        // A connection to the PostgreSQL database of the settings, its search path on the schema named database
        public string CreateConnectionString(string database)
        {
            // Server, user and password pass through Util.DecodeValue, while the database name is
            // used as stored in the settings.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]),
                Username = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]),
                Password = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]),
                Database = ConfigurationManager.AppSettings["DBName"]
            };
            // With a null or empty name the default search path is kept. Otherwise the schema is
            // quoted, with embedded double quotes doubled.
            if (!string.IsNullOrEmpty(database))
            {
                builder.SearchPath = "\"" + database.Replace("\"", "\"\"") + "\"";
            }
            return builder.ConnectionString;
        }

        public DataTable GetDataReader(string sql)
        {
            // Despite its name, it returns a filled DataTable, and the connection is closed before
            // the caller sees it.
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                return Read(command);
            }
        }

        /// <summary>
        /// Returns the first column of the first row as invariant text. It returns an empty string
        /// when there is no row, no column, or a database NULL.
        /// </summary>
        public string ExecuteNonQuery(string storedProcName, List<IDataParameter> parameters)
        {
            DataTable result = ExecuteStoredProcWithResults(storedProcName, parameters);
            return (result.Rows.Count > 0 && result.Columns.Count > 0 && result.Rows[0][0] != DBNull.Value)
                ? Convert.ToString(result.Rows[0][0], CultureInfo.InvariantCulture)
                : string.Empty;
        }

        // select * from "schema"."storedProcName"("name" => value, ...)
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters)
        {
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = new NpgsqlCommand())
            {
                command.Connection = connection;
                List<string> arguments = new List<string>();
                // A null list counts as empty. A leading '@' and spaces are stripped, and nameless
                // parameters are skipped. Placeholders count only the added parameters, so
                // "@CompanyId" first gives "CompanyId" => @p0 with no gaps.
                foreach (IDataParameter parameter in parameters ?? new List<IDataParameter>())
                {
                    string name = (parameter.ParameterName ?? string.Empty).Trim().TrimStart('@').Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    string placeholder = "p" + command.Parameters.Count;
                    arguments.Add(Quote(name) + " => @" + placeholder);
                    command.Parameters.Add(ToNpgsqlParameter(placeholder, parameter.Value));
                }

                // The search path written by CreateConnectionString is unquoted and quoted again.
                // Example: "\"My\"\"S\"" gives My"S, written as "My""S" before the function name.
                string schema = new NpgsqlConnectionStringBuilder(connection.ConnectionString).SearchPath;
                string function = string.IsNullOrEmpty(schema) ? Quote(storedProcName) : Quote(schema.Trim().Trim('"').Replace("\"\"", "\"")) + "." + Quote(storedProcName);
                command.CommandText = "select * from " + function + "(" + string.Join(", ", arguments) + ")";
                // No row gives no result set, as a SQL Server procedure whose SELECT did not run (callers test Columns.Contains, e.g. spGetCompanyInfo of an unknown company)
                DataTable table = Read(command);
                return table.Rows.Count > 0 ? table : new DataTable();
            }
        }

        private NpgsqlConnection OpenConnection()
        {
            // DataSources is null on a thread where ConfigDictionary was never called.
            NpgsqlConnection connection = new NpgsqlConnection(DictionaryMapContext.Instance.DataSources.DbConnection);
            connection.Open();
            return connection;
        }

        private static DataTable Read(NpgsqlCommand command)
        {
            DataTable table = new DataTable();
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    string unique = name;
                    // A repeated name gets the first free numeric suffix: two "id" columns become
                    // "id" and "id1".
                    for (int n = 1; table.Columns.Contains(unique); n++)
                    {
                        unique = name + n;
                    }
                    table.Columns.Add(unique, reader.GetFieldType(i));
                }
                // One buffer sized to the column count is reused for every row.
                object[] values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        // Values go untyped, as text, so that PostgreSQL casts them to the function's parameter types
        private static NpgsqlParameter ToNpgsqlParameter(string name, object value)
        {
            if (value is byte[])
            {
                return new NpgsqlParameter(name, NpgsqlDbType.Bytea) { Value = value };
            }
            // Unknown leaves the type to the server. Values are converted to invariant text below,
            // so the thread's culture never changes the sent value.
            NpgsqlParameter parameter = new NpgsqlParameter(name, NpgsqlDbType.Unknown);
            if (value == null || value == DBNull.Value)
            {
                parameter.Value = DBNull.Value;
            }
            else if (value is bool)
            {
                parameter.Value = (bool)value ? "true" : "false";
            }
            else if (value is DateTime)
            {
                // F digits drop trailing zero fractions, so a whole second is sent without a
                // fraction.
                parameter.Value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }
            else if (value is DateTimeOffset)
            {
                parameter.Value = ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
            }
            else if (value is IFormattable && !(value is Enum))
            {
                parameter.Value = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                parameter.Value = value.ToString();
            }
            return parameter;
        }

        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
