/*
 * Runs stored procedures and JSON-described queries against a company's databases through the
 * shared SqlExecuter instance. Before each execution the chosen database's connection string is
 * placed in _dataSource and handed to DictionaryMapContext.Instance.ConfigDictionary, and only
 * then is the executor called. Company database names come from the stored procedure named by the
 * CompanyInfo app setting, run in DB_Directory with a company id as @pGuid. They list the
 * documents metadata database before the others metadata one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using DigitalStorage.SQL.QM;
using DigitalStorage.SQL.QM.Config.DataSources;
using DigitalStorage.SQL.QM.Execution;
using DigitalStorage.SQL.QM.SqlParamConfig;
using DSLCommon;
using IWCSQLStorage.Repository;
using Newtonsoft.Json;
using SQLStorage.Entities;

namespace SQLStorage.Repository.SQLQM
{
	public class DataContext {

	   #region Attributes
		/// <summary>
		/// One instance reused for the life of the context; its DbConnection is overwritten before
		/// every execution.
		/// </summary>
		private ConfigQueryDataSource _dataSource;
		private SqlConstructor _sqlConstructor;
		private SqlExecuter _sqlExecuter;
		private string _dbServerName;
		private string _dbServerUSR;
		private string _dbServerPWD;
		private string _guidEmpresa;
		/// <summary>
		/// Replaced on each GetDataQuery call and read by SetDataSource.
		/// </summary>
		private List<string> _databases;
		#endregion

		#region Contructors
		public DataContext() {
			_databases = new List<string>();
			_dataSource = new ConfigQueryDataSource();
			_sqlExecuter = SqlExecuter.Instance;
			ConfigConnectionString();
		}
		#endregion

		#region Setters

		public string GuidEmpresa
		{
			get { return _guidEmpresa; }
			set { _guidEmpresa = value; }
		}

		// GetDataQuery answers the rows of every metadata database, not only of the first that has some
		public bool AllDatabases { get; set; }
		#endregion

		#region Private Methods
		private void ConfigConnectionString() {

			_dbServerName = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
			_dbServerUSR = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
			_dbServerPWD = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);

		}

		/// <summary>
		/// Uses the first company database whose name contains metadata, matched case-sensitively,
		/// as the join connection; with no match FirstOrDefault passes null to
		/// CreateConnectionString.
		/// </summary>
		private void SetDataSource() {
			string dbConnnectionString = _sqlExecuter.CreateConnectionString(_databases.Where(d => d.Contains("metadata")).FirstOrDefault());
			DictionaryMapContext.Instance.TableJoinConnectionString = dbConnnectionString;
			DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
		}
		#endregion

		#region Public Methods

		#region Execute Stored Procedures
		/// <summary>
		/// Database names are fetched again on each call. The JSON is deserialized, adapted by
		/// SqlQueryParameterAdapter and serialized again before SqlConstructor builds SQL from it,
		/// and only the first statement Build yields is executed.
		/// </summary>
		public DataTable GetDataQuery(string jsonConfig, string dbConnection = "") {
		   
			_databases = QueryOnDatabases();

			SetDataSource();

		    _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(_databases.Where(d => d.Contains("metadata")).FirstOrDefault());
		    DictionaryMapContext.Instance.ConfigDictionary(_dataSource);

		    // Deserializando Json de Metadata y Contenido
			SqlQueryStringArrayParameter obParams = SqlQueryParameterAdapter.ConvertParameter(JsonConvert.DeserializeObject<SqlQueryStringArrayParameter>(jsonConfig));
		    // Convirtiendo a Json Limpio
			string sqlFormatted = JsonConvert.SerializeObject(obParams);

		    // Inicializando las propiedades que constuyen el query
			_sqlConstructor = SqlConstructor.Create();
			IEnumerable<string> sqlQuery = _sqlConstructor
											.ConfigDataSource(DictionaryMapContext.Instance.DataSources)
											.ConfigQuery(sqlFormatted)
											.Build();
			DataTable result = new DataTable();



			// Without a named connection each company database is tried in order, and an exception
			// in one is swallowed before moving on. Without AllDatabases the first table with rows
			// wins: 0 rows in the first and 3 in the second gives those 3. With no rows anywhere
			// the last table read is returned, and if every attempt fails an empty DataTable comes
			// back.
			if (string.IsNullOrEmpty(dbConnection))
			{
			   
				foreach(string db in _databases)
				{
				    try
				    {
				        _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(db);
				        DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
				        DataTable rows = _sqlExecuter.GetDataReader(sqlQuery.FirstOrDefault());
				        // Tables without a primary key are appended by Merge, so 2 rows plus 3
				        // rows give 5.
				        if (AllDatabases) { result.Merge(rows); continue; }
				        result = rows;

				        if (result.Rows.Count>0)
				        {
						   break;
						}
					}
				    catch (Exception)
				    {
				    }
				}
			}
			else
			{
                // A name missing from the connectionStrings section makes the indexer return null
                // and ToString throw.
                _dataSource.DbConnection = ConfigurationManager.ConnectionStrings[dbConnection].ToString();
                DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
                result = _sqlExecuter.GetDataReader(sqlQuery.FirstOrDefault());
			}

            return result;
		}

		/// <summary>
		/// Returns at most two names, documents metadata then others metadata, leaving out empty
		/// ones; no row or missing columns give an empty list.
		/// </summary>
		private List<string> QueryOnDatabases()
		{
			List<string> databases = new List<string>();
			List<IDataParameter> parameters = new List<IDataParameter>();
			parameters.Add(new SqlParameter("@pGuid", _guidEmpresa));
			string spCompanyInfo = ConfigurationManager.AppSettings["CompanyInfo"];
			DataTable dtDatabases = ExecuteStoredProcWithResults(spCompanyInfo, parameters, "DB_Directory");

			string dbMetadata = (dtDatabases.Columns.Contains("DB_DocumentsMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_DocumentsMetadata"].ToString() : string.Empty;
			string dbOtherMetadata = (dtDatabases.Columns.Contains("DB_OthersMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_OthersMetadata"].ToString() : string.Empty;

			if (!dbMetadata.Equals(string.Empty))
			{
				databases.Add(dbMetadata);
			}
			if (!dbOtherMetadata.Equals(string.Empty))
			{
				databases.Add(dbOtherMetadata);
			}

			return databases;

		}

        /// <summary>
        /// With a database name, runs there once. Without one, runs in each company database in
        /// turn and returns the last result; an exception stops the loop and reaches the caller,
        /// and an empty list returns an empty string.
        /// </summary>
        public string ExecuteStoredProc(string storedProcName, List<IDataParameter> parameters, string dbConnection = "")
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(dbConnection))
            {
                result = execProcedureInDB(dbConnection, storedProcName, parameters);
            }
            else
            {
                foreach (string db in QueryOnDatabases())
                {
                    try
                    {
                        result = execProcedureInDB(db, storedProcName, parameters);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }

            return result;
		}

		/// <summary>
		/// DOCUMENT picks the documents metadata database and any other value the others metadata
		/// one; an empty name runs nothing and returns an empty string.
		/// </summary>
		public string ExecuteStoredProc(string storedProcName, List<IDataParameter> parameters, DatabaseType dbType)
        {
            string result = string.Empty;
            List<IDataParameter> paramsUtil = new List<IDataParameter>();
            paramsUtil.Add(new SqlParameter("@pGuid", _guidEmpresa));
            string spCompanyInfo = ConfigurationManager.AppSettings["CompanyInfo"];
            DataTable dtDatabases = ExecuteStoredProcWithResults(spCompanyInfo, paramsUtil, "DB_Directory");
            string dbMetadata = (dtDatabases.Columns.Contains("DB_DocumentsMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_DocumentsMetadata"].ToString() : string.Empty;
            string dbOtherMetadata = (dtDatabases.Columns.Contains("DB_OthersMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_OthersMetadata"].ToString() : string.Empty;
            string dbConnection = (dbType == DatabaseType.DOCUMENT) ? dbMetadata : dbOtherMetadata;
            try
            {
                if (!dbConnection.Equals(string.Empty))
                {
                    result = execProcedureInDB(dbConnection, storedProcName, parameters);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

		private string execProcedureInDB(string database, string storedProcName, List<IDataParameter> parameters) {
            _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(database);
            DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
            return _sqlExecuter.ExecuteNonQuery(storedProcName, parameters);
        }

		private DataTable execProcedureWithResultsInDB(string database, string storedProcName, List<IDataParameter> parameters) {
            _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(database);
            DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
            return _sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters);
        }
        /// <summary>
        /// Passes dbConnection through as the database name, empty default included. A two-argument
        /// call binds to the overload below, since C# prefers the candidate that needs no default
        /// values.
        /// </summary>
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters, string dbConnection = "")
        {
            return execProcedureWithResultsInDB(dbConnection, storedProcName, parameters);
        }

        /// <summary>
        /// Swallows exceptions per database and stops at the first table with rows; otherwise
        /// returns the last table read or an empty DataTable.
        /// </summary>
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters)
        {
            DataTable result = new DataTable();
            foreach (string db in QueryOnDatabases())
            {
                try
                {
                    result = execProcedureWithResultsInDB(db, storedProcName, parameters);
                    if (result.Rows.Count > 0)
                        break;
                }
                catch (Exception)
                {
                }
            }

            return result;
		}

		/// <summary>
		/// Looks up guidCompany rather than GuidEmpresa. document is upper-cased to DOCUMENT and
		/// yields the documents metadata name, another valid name the others metadata one; an
		/// unknown name makes Enum.Parse throw, which is logged and leaves an empty string.
		/// </summary>
		public string getDBName(string guidCompany, string dbType)
		{
			string result = string.Empty;
			List<IDataParameter> paramsUtil = new List<IDataParameter>();
			paramsUtil.Add(new SqlParameter("@pGuid", guidCompany));
			string spCompanyInfo = ConfigurationManager.AppSettings["CompanyInfo"];
			DataTable dtDatabases = ExecuteStoredProcWithResults(spCompanyInfo, paramsUtil, "DB_Directory");
			string dbMetadata = (dtDatabases.Columns.Contains("DB_DocumentsMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_DocumentsMetadata"].ToString() : string.Empty;
			string dbOtherMetadata = (dtDatabases.Columns.Contains("DB_OthersMetadata") && dtDatabases.Rows.Count > 0) ? dtDatabases.Rows[0]["DB_OthersMetadata"].ToString() : string.Empty;
			try
			{
				result = ((DatabaseType)Enum.Parse(typeof(DatabaseType), dbType.ToUpper()) == DatabaseType.DOCUMENT) ? dbMetadata : dbOtherMetadata;
			}
			catch (Exception ex)
			{
				DSLCommon.ErrorHandling.LoggerMessage<DataContext>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
			}
			return result;
		}
		#endregion

		#endregion
	}
}
