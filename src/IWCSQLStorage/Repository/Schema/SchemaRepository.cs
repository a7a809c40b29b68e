/*
 * Checks and updates the schemas of a company's four SQL Server databases: document metadata,
 * document content, other metadata and other content. isLastVersionSchemas runs a stored procedure
 * named in app settings and treats the schemas as current when the second column of its rows sums
 * to exactly 4. updateSchemaDB looks up the company's database names, applies the schema scripts
 * to each database, then returns that same check.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DSLCommon;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace IWCSQLStorage.Repository.Schema
{
    public class SchemaRepository
    {
        private DataContext _dataContext;

        /// <summary>
        /// The DataContext is bound to this company guid, while each method sends its own guid
        /// argument to the stored procedure.
        /// </summary>
        public SchemaRepository(string guidCompany)
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = guidCompany;
        }

        public bool isLastVersionSchemas(string guidCompany)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidCompany));
            parameters.Add(new SqlParameter("@ValidateDB", 1));
            DataTable table = _dataContext.ExecuteStoredProcWithResults(ConfigurationManager.AppSettings["ValidateDatabases"], parameters, "DB_Directory");

            int existing = 0;
            foreach (DataRow row in table.Rows)
            {
                // For example, three rows holding 1 and one row holding 0 sum to 3, so the method
                // returns false.
                existing += Convert.ToInt32(row.ItemArray[1]);
            }
            return existing == 4;
        }

        public bool updateSchemaDB(string guidCompany, string guidProcess, bool backup)
        {
            try
            {
                DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
                if (dbCompany == null)
                {
                    return false;
                }

                string server = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
                string user = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
                string password = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);
                // Both metadata databases get the "DocumentMetadata" script set and both content
                // databases the "Content" set. The database name goes to the applier's connection
                // and to ApplySqlScript.
                string[,] schemas = { { dbCompany.DBDocumentMetadata, "DocumentMetadata" }, { dbCompany.DBDocumentContent, "Content" },
                                      { dbCompany.DBOtherMetadata, "DocumentMetadata" }, { dbCompany.DBOtherContent, "Content" } };
                for (int i = 0; i < 4; i++)
                {
                    new ScriptApplier.ScriptApplier(server, user, password, schemas[i, 0]).ApplySqlScript(schemas[i, 1], schemas[i, 0]);
                }
                return isLastVersionSchemas(guidCompany);
            }
            catch (Exception ex)
            {
                // Any failure, including a script error, is logged and reported as false instead
                // of thrown.
                DSLErrorHandler.WriteError(ex, "updateSchemaDB");
                return false;
            }
        }
    }
}
