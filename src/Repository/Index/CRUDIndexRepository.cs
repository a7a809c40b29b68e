/*
 * Stores a document by passing its XML text to a stored procedure whose name comes from app
 * settings, and picks the target database from the Type attribute of its Metadata element. The
 * constructor sets the company Guid on the instance's own DataContext, so every Create call on an
 * instance writes for that company.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DigitalStorageRepository.Index;
using DSLCommon;
using StorageBaseEntities;
using SQLStorage.Repository.SQLQM;

#endregion

namespace SQLStorage.Repository.Index
{
    public class CRUDIndexRepository
    {
        #region Fields

        private string jsonConfig;
        private DataContext _dataContext;
        private string spName;

        #endregion Fields

        #region Constructors

        public CRUDIndexRepository(string GuidEmpresa = "")
        {
            jsonConfig = string.Empty;
            spName = string.Empty;
            _dataContext = new DataContext
            {
                GuidEmpresa = GuidEmpresa
            };
        }

        #endregion Constructors

        #region Methods

        public void Create(string fileName, string streamContent)
        {
            var _params = new List<IDataParameter>();

            // The procedure name is read from the Document.InsUpd setting on each call. fileName
            // is not sent: only the XML content and two flags, both set to 1, reach the procedure.
            spName = ConfigurationManager.AppSettings["Document.InsUpd"].ToString();
            _params.Add(new SqlParameter("@pXmlFile", streamContent));
            _params.Add(new SqlParameter("@pDeleteDocument", 1));
            _params.Add(new SqlParameter("@pSobreEscribe", 1));

            var documentType = Util.getAttributeValueRegex(streamContent, "Metadata", "Type");

            DatabaseType dType;
            // ToUpper makes the match case-insensitive, so "cfdi" or "Cfd" also go to DOCUMENT.
            // Any other value, including an empty one, goes to OTHER.
            if (documentType.ToUpper() == "CFDI" || documentType.ToUpper() == "CFD")
            {
                dType = DatabaseType.DOCUMENT;
            }
            else
            {
                dType = DatabaseType.OTHER;
            }

            _dataContext.ExecuteStoredProc(spName, _params, dType);
        }

        #endregion Methods
    }
}
