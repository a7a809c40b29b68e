/*
 * Applies a SQL template to a schema by running spApplyTemplate against MASTER. The schema is the
 * one passed to ApplySqlScript or, when that is null or empty, the one given to the constructor.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SQLStorage.Repository.SQLQM;

namespace ScriptApplier
{
    public class ScriptApplier
    {
        /// <summary>
        /// The fallback schema, used when ApplySqlScript receives no database.
        /// </summary>
        private string _database;
        private DataContext _dataContext;

        public ScriptApplier(string serverName, string userName, string password, string database)
        {
            _database = database;
            _dataContext = new DataContext();
        }

        public void ApplySqlScript(string template, string database)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@SchemaName", string.IsNullOrEmpty(database) ? _database : database));
            parameters.Add(new SqlParameter("@Template", template));
            _dataContext.ExecuteStoredProc("spApplyTemplate", parameters, "MASTER");
        }
    }
}
