/*
 * Hands a document's file content to the stored procedure named by the spAddDocumento appSetting.
 * The document Type picks the target database: CFD and CFDI documents go to DOCUMENT, everything
 * else to OTHER.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Documento
{
    public class Documento : DigitalStorageRepository.Document.Documento 
    {

        DataContext _dataContext;
        /// <summary>
        /// Set on every Add call from the document type; between calls it holds the last choice.
        /// </summary>
        DatabaseType dbType;
        /// <summary>
        /// Initializes a new instance of the Documento class. 
        /// </summary>
        /// <param name="GuidEmpresa">This parameter is used for uses with SQLQueryMapping on saci configurations, every database is assing to specific SACI company</param>
        public Documento(string GuidEmpresa = "")
            : base()
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;

        }

        public override void Add<TParameter>(TParameter parametros)
        {
            // The parameter must be a DSLCommon.Documento; otherwise the as-cast gives null and
            // the following member access throws.
            var documento = (parametros as DSLCommon.Documento);
            documento.FileContent.Replace("'", "");
            string spAddDocumento = ConfigurationManager.AppSettings["spAddDocumento"];

            // Trim and ToUpper are written back onto the caller's object, so after Add its Type is
            // normalized; for example " cfdi " becomes "CFDI" and selects DOCUMENT.
            documento.Type = documento.Type.Trim();
            documento.Type = documento.Type.ToUpper();

            if ((documento.Type == "CFD") || (documento.Type == "CFDI"))
                dbType = DatabaseType.DOCUMENT;
            else
                dbType = DatabaseType.OTHER;


            // Both bit flags are always sent as 0, meaning false.
            SqlParameter param1 = new SqlParameter("@pDeleteDocument", SqlDbType.Bit);
            param1.Value = 0;
            SqlParameter param2 = new SqlParameter("@pSobreEscribe", SqlDbType.Bit);
            param2.Value = 0;

            List<IDataParameter> ListaParam= new List<IDataParameter>();
            ListaParam.Add(new SqlParameter("@pXmlFile", (documento.FileContent)));
            ListaParam.Add(param1);
            ListaParam.Add(param2);

            _dataContext.ExecuteStoredProc(spAddDocumento
                             , ListaParam, dbType);

        }





    }
}
