/*
 * Reads, writes and deletes a document's processing status through stored procedures whose names
 * come from appSettings, on a DataContext bound to the company GUID given at construction.
 * GetResult and Delete read fields from the first row of the procedure's result table. Both Add
 * methods report 1 when the procedure returns any row and 0 otherwise. The Add overload that takes
 * a document type first resolves that company's database name for the type and runs the procedure
 * there instead of where the other calls run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using SQLStorage.Repository.SQLQM;
using DSLCommon;
using StorageBaseEntities;
using DigitalStorageRepository.Parameters.Document;

namespace SQLStorage.Repository.Document
{
    public class DocumentStatusRepository : DigitalStorageRepository.Document.DocumentStatusRepository
    {
        private string jsonConfig;
        DataContext _dataContext;
        public DocumentStatusRepository(string GuidCompany = "")
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidCompany;
        }

        public override DocumentStatus GetResult<TParameter>(TParameter parametros)
        {            
            DocumentStatus result = new DocumentStatus();
            // parametros must be a DocumentStatusDSParameter; another type makes the as-cast yield
            // null, and the next line throws.
            var parametrosFix = (parametros as DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter);
            List<IDataParameter> Parameters = new List<IDataParameter>();
            // Guid.Parse throws FormatException when GuidDoc is not a GUID, so invalid input fails
            // before the procedure runs.
            Guid guidDocument = Guid.Parse(parametrosFix.GuidDoc.ToString());
            string spGetStatus = ConfigurationManager.AppSettings["spGetDocumentStatus"].ToString();
            Parameters.Add(new SqlParameter("@GuidDocument", parametrosFix.GuidDoc.ToString()));
            DataTable dtbStatus = _dataContext.ExecuteStoredProcWithResults(spGetStatus, Parameters);
            // No rows leaves a DocumentStatus with default values; Status must be integer text or
            // Convert.ToInt32 throws.
            if (dtbStatus.Rows.Count > 0)
            {
                result.Status = Convert.ToInt32(dtbStatus.Rows[0]["Status"].ToString());
                result.DocumentGuid = Guid.Parse(dtbStatus.Rows[0]["GuidDocument"].ToString());
                result.iError = dtbStatus.Rows[0]["IdError"].ToString();
                result.ErrorMessage = dtbStatus.Rows[0]["ErrorDescription"].ToString();
            }
            return result;
        }

        public override IEnumerable<DocumentStatus> GetResults<TParameter>(TParameter parametros)
        {
            // Returns null rather than an empty sequence, so callers must check before
            // enumerating.
            return null;
        }

        public override int Add<TParameter>(TParameter parametros)
        {
            DocumentStatus objModel = (parametros as DocumentStatus);
            DocumentStatus result = new DocumentStatus();
            string spAddStatus = ConfigurationManager.AppSettings["spAddDocumentStatus"].ToString();

            List<IDataParameter> ListaParam = new List<IDataParameter>();
            ListaParam.Add(new SqlParameter("@GuidDocument", objModel.DocumentGuid));
            ListaParam.Add(new SqlParameter("@IdError", objModel.iError));
            ListaParam.Add(new SqlParameter("@ErrorDescription", objModel.ErrorMessage));
            ListaParam.Add(new SqlParameter("@Status", objModel.Status));

            DataTable dtb = _dataContext.ExecuteStoredProcWithResults(spAddStatus
                             , ListaParam);

            // Any returned row counts as success; the row's content is not examined.
            if (dtb.Rows.Count > 0)
                return 1;
            else
                return 0;

        }

        public int Add<TParameter>(TParameter parametros, string type)
        {
            // The document type is first mapped to a database kind, and getDBName then resolves
            // that kind for this instance's company GUID.
            string saciDB = DSLCommon.SQLStorage.SqlConnector.getBDDocumentType(type);
            DocumentStatus objModel = (parametros as DocumentStatus);
            DocumentStatus result = new DocumentStatus();
            string spAddStatus = ConfigurationManager.AppSettings["spAddDocumentStatus"].ToString();

            List<IDataParameter> ListaParam = new List<IDataParameter>();
            ListaParam.Add(new SqlParameter("@GuidDocument", objModel.DocumentGuid));
            ListaParam.Add(new SqlParameter("@IdError", objModel.iError));
            ListaParam.Add(new SqlParameter("@ErrorDescription", objModel.ErrorMessage));
            ListaParam.Add(new SqlParameter("@Status", objModel.Status));


            string databaseNameOnSaciByType = _dataContext.getDBName(_dataContext.GuidEmpresa, saciDB);
            // An empty database name for the company returns 0 without calling the procedure.
            if (databaseNameOnSaciByType.Equals(String.Empty))
                return 0;

            DataTable dtb = _dataContext.ExecuteStoredProcWithResults(spAddStatus, ListaParam, databaseNameOnSaciByType);

            if (dtb.Rows.Count > 0)
                return 1;
            else
                return 0;

        }

        public override int Delete<TParameter>(TParameter parametros)
        {
            int result = 0;
            // Only DocumentGuid is sent, so the other status fields of the argument are ignored.
            DocumentStatus objModel = (parametros as DocumentStatus);
            string spDelStatus = ConfigurationManager.AppSettings["spDelDocumentStatus"].ToString();
            List<IDataParameter> ListaParam = new List<IDataParameter>();
            ListaParam.Add(new SqlParameter("@GuidDocument", objModel.DocumentGuid));

            DataTable dtb = _dataContext.ExecuteStoredProcWithResults(spDelStatus
                             , ListaParam);

            //Check if any results from SP
            if (dtb.Rows.Count > 0)
                result = Int32.Parse((dtb.Rows[0]["Result"]).ToString());

            // Returns the first row's Result as an int, or 0 when the procedure returns no rows; a
            // non-numeric Result throws FormatException.
            return result;
        }
    }
}
