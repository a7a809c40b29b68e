using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SQLStorage.Repository.SQLQM;
using DSLCommon;
using StorageBaseEntities;

namespace SQLStorage.Repository.Document
{
    public class DocumentActualStatusRepository : DigitalStorageRepository.Document.DocumentActualStatusRepository
    {
        private string jsonConfig;
        DataContext _dataContext;

        /// <summary>
        /// Initializes a new instance of the DocumentActualStatusRepository class with composite route.
        /// </summary>
        /// <param name="GuidEmpresa">This parameter is used on SQLQueryMapping on saci configurations</param>
        public DocumentActualStatusRepository(string GuidEmpresa = "")
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        /// <summary>
        /// Get the actual status of the document from SQLDataBase, this function build the main parameter of the class ActualStatus to return
        /// </summary>
        /// <param name="guidDoccument">This parameter is the base to get the config for querymapping</param>
        /// <returns>ActualStatus object that include the last status of the document</returns>
        private ActualStatus getStatusFromDocument(string guidDoccument)
        {
            var result = new ActualStatus();
            Guid parsedGuid;
            // An unparsable GUID returns the empty ActualStatus before any query is built.
            if (!Guid.TryParse(guidDoccument, out parsedGuid))
                return result;
            jsonConfig=@"{'ATTR':['TimeStamp','MetadataEstatusApp'],
                                  'COND':[{'C':'GuidDocument','V':['"+ guidDoccument + @"'],'O':0}]}";
            var dtTemp = _dataContext.GetDataQuery(jsonConfig,"" );
            if (dtTemp.Rows.Count > 0)
            {
                result.TimeStamp = DateTime.Parse(dtTemp.Rows[0]["TimeStamp"].ToString());
                // Enum.Parse accepts a member name or numeric text. Anything else throws, as does
                // an unreadable TimeStamp.
                result.Status = (MetadataEstatus)Enum.Parse(typeof(MetadataEstatus), dtTemp.Rows[0]["MetadataEstatusApp"].ToString());
            }
            return result;
        }

        /// <summary>
        /// Set the Code and Error Message using the spGetDocumentStatus stored procedure to get this values 
        /// </summary>
        /// <param name="result">ActualStatus object that has the basic information of error and actual status</param>
        /// <param name="guidDoccument">This parameter is the document identifier so we find this error description</param>
        private void setErrorFromDocumentStatus(ref ActualStatus result, string guidDoccument)
        {
            List<IDataParameter> Parameters = new List<IDataParameter>();
            Parameters.Add(new SqlParameter("@GuidDocument", guidDoccument));
            DataTable dtb = _dataContext.ExecuteStoredProcWithResults("spGetDocumentStatus", Parameters);
            // When the procedure returns no rows, CodeError and Error keep their previous values.
            if (dtb.Rows.Count > 0)
            {
                result.CodeError = dtb.Rows[0]["IdError"].ToString();
                result.Error = dtb.Rows[0]["ErrorDescription"].ToString();
            }
        }

        public override ActualStatus GetResult<TParameter>(TParameter parametros)
        {
            ActualStatus result = new ActualStatus();
            var pname = parametros.GetType().ToString();
            // Matching is on the full type name, so subclasses fall to default and an empty
            // ActualStatus is returned.
            switch (pname)
            {
                //if the parameter instance type is DocumentStatusDSParameter we execute the functions to get from the GuidDoc the ActualStatus
                case "DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter":
                    var newp = (parametros as DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter);
                    result = getStatusFromDocument(newp.GuidDoc.ToString());
                    break;
                //if the parameter instance type is DocumentStatusDS we execute the functions to get from the guidDocto the ActualStatus, then we get the simplified Error Status
                case "StorageBaseEntities.DocumentStatusDS":
                    var newpold = (parametros as DocumentStatusDS);
                    result = getStatusFromDocument(newpold.guidDocto.ToString());
                    // This must run after getStatusFromDocument, because that call replaces result
                    // with a new object and would drop the error fields.
                    setErrorFromDocumentStatus(ref result, newpold.guidDocto.ToString());
                    break;

                default:
                    break;
            }
            return result;
        }
        public override IEnumerable<ActualStatus> GetResults<TParameter>(TParameter parametros)
        {


            // Always returns an empty list.
            IEnumerable<ActualStatus> result = new List<ActualStatus>();
            var pname = parametros.GetType().ToString();
            return result;
        }

    }
}
