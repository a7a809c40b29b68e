/*
 * Runs company-scoped stored procedures through a DataContext bound to the company Guid.
 * NewDocument inserts or updates a document's metadata in the company database chosen for its
 * document type. The process-monitor methods write and read progress rows in the directory
 * database, keyed by a process Guid. GetProcessMonitor and GetProcessMonitorInt both read through
 * getProcessMonitorRows and differ only in how they present the first row. SetProcessMonitor is
 * the writer that RestoreSQLStorage uses for each step.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using DSLCommon.SQLStorage;
using SQLStorage.Repository.SQLQM;

namespace IWCSQLStorage.Repository
{
    public class StoredProcOperations
    {
        private DataContext _dataContext;

        public StoredProcOperations(string guidCompany)
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = guidCompany;
        }

        public void NewDocument(string xmlMetadata, string guidCompany, ContentManager.DocumentType documentType)
        {
            // The document type's name maps to a database kind, which getDBName then resolves for
            // the company. An empty result means the company has no such database, and the method
            // throws before running anything.
            string database = _dataContext.getDBName(guidCompany, SqlConnector.getBDDocumentType(documentType.ToString()));
            if (string.IsNullOrEmpty(database))
            {
                throw new Exception(string.Format("No se encontró la base de metadatos de la empresa {0} para el tipo {1}", guidCompany, documentType));
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@pXmlFile", xmlMetadata));
            // The procedure name comes from the Document.InsUpd app setting; the whole metadata
            // XML goes in as one parameter.
            _dataContext.ExecuteStoredProc(ConfigurationManager.AppSettings["Document.InsUpd"], parameters, database);
        }

        public DataTable GetProcessMonitor(string guidProcess)
        {
            DataTable table = getProcessMonitorRows(guidProcess);
            // With no rows, the caller still gets a one-row table with Percentage 0 and a message
            // instead of an empty result.
            if (table.Rows.Count == 0)
            {
                table = new DataTable();
                table.Columns.Add("Percentage", typeof(int));
                table.Columns.Add("Description", typeof(string));
                table.Rows.Add(0, "No hay procesos con el Guid enviado");
            }
            return table;
        }

        public dynamic GetProcessMonitorInt(string guidProcess)
        {
            IDictionary<string, object> monitor = new ExpandoObject();
            DataTable table = getProcessMonitorRows(guidProcess);
            if (table.Rows.Count > 0)
            {
                object progress = table.Rows[0]["Percentage"];
                // A DBNull percentage becomes null. With no rows the returned object has no
                // members at all, which isPropertyExist lets callers test.
                monitor["progress"] = progress == DBNull.Value ? null : progress;
                monitor["description"] = table.Rows[0]["Description"].ToString();
            }
            return monitor;
        }

        public bool isPropertyExist(object obj, string name)
        {
            IDictionary<string, object> properties = obj as IDictionary<string, object>;
            // Dictionary-backed objects such as ExpandoObject are checked by key; any other object
            // is checked for a public property by reflection.
            return properties != null ? properties.ContainsKey(name) : obj.GetType().GetProperty(name) != null;
        }

        public void SetProcessMonitor(string guidCompany, string guidProcess, int progress, int idProcess, string description, string status)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidCompany));
            parameters.Add(new SqlParameter("@GuidControl", guidProcess));
            parameters.Add(new SqlParameter("@Percentage", progress));
            parameters.Add(new SqlParameter("@ID_Process", idProcess));
            parameters.Add(new SqlParameter("@ProcessDescription", description));
            parameters.Add(new SqlParameter("@StatusProcess", status));
            // Runs spProcessMonitor on DB_Directory; the caller's idProcess and status are stored
            // with the row.
            _dataContext.ExecuteStoredProc("spProcessMonitor", parameters, "DB_Directory");
        }

        private DataTable getProcessMonitorRows(string guidProcess)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidControl", guidProcess));
            return _dataContext.ExecuteStoredProcWithResults("spGetProcessMonitor", parameters, "DB_Directory");
        }
    }
}
