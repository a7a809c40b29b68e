/*
 * Stores, deletes and reads declaration records keyed by a document GUID for one company. Writes
 * and deletes go through stored procedures whose names come from appSettings keys, with typed
 * SqlParameters built from an InputDataDeclaracion or a document GUID. The read builds a JSON
 * query configuration for the query-mapping DataContext that comes from RepositoryBase, and copies
 * the returned columns back into an InputDataDeclaracion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using SQLStorage.Repository.Base;
using SQLStorage.Repository.SQLQM;
using SQLStorage.Repository.Parameters;

namespace SQLStorage.Repository.Declaracion
{
   public class DeclaracionRepository : RepositoryBase
    {
        private string _guidEmpresa;
        /// <summary>
        /// Reset from configuration at the start of each call.
        /// </summary>
        private string _spName;

        public DeclaracionRepository(string guidEmpresa) : base(guidEmpresa)
        {
            _spName = string.Empty;
            _guidEmpresa = guidEmpresa;
        }

        public int createDeclaracion(SQLStorage.Repository.Parameters.InputDataDeclaracion data)
        {
            _spName = ConfigurationManager.AppSettings["Declaracion.InsUp"];
            List<IDataParameter>Parameters=new List<IDataParameter>();
            Parameters.Add(new SqlParameter("@GuidDocument", data.guidDocument));
            // A blank or whitespace date is sent as DBNull; otherwise Convert.ToDateTime parses it
            // with the current culture and throws FormatException on unparseable text.
            Parameters.Add(new SqlParameter("@EmisionDateDeclaracion",
                !string.IsNullOrWhiteSpace(data.EmisionDateDeclaracion) ? (object)Convert.ToDateTime(data.EmisionDateDeclaracion) : DBNull.Value)); 
            Parameters.Add(new SqlParameter("@OperationNum", data.operacionNum));
            Parameters.Add(new SqlParameter("@PdfAcknowledgmentGuid", data.pdfAcknowledgmentGuid));
            Parameters.Add(new SqlParameter("@XmlAcknowledgmentGuid", data.xmlAcknowledgmentGuid));
            Parameters.Add(new SqlParameter("@PeriodDesc", data.periodDesc));
            Parameters.Add(new SqlParameter("@FileName", data.fileName));
            string result = _dataContext.ExecuteStoredProc
                (_spName, Parameters, DatabaseType.OTHER);

            // The procedure's string result is converted to int; an empty or whitespace result
            // gives 0, and non-numeric text throws FormatException.
            return !string.IsNullOrWhiteSpace(result) ? Convert.ToInt32(result) : 0;
        }

       public int deleteDeclaracion(string guidDocument)
       {
           int result = 0;
           _spName = ConfigurationManager.AppSettings["Declaracion.Del"];
           List<IDataParameter> Parameters = new List<IDataParameter>();
           Parameters.Add(new SqlParameter("@GuidDocument", guidDocument));
           DataTable dtb = _dataContext.ExecuteStoredProcWithResults(_spName, Parameters);

           // Each row overwrites result, so the last row's Result value is returned; no rows, or
           // no Result column, gives 0. For rows with Result 1 then 0 the method returns 0.
           foreach (DataRow dr in dtb.Rows)
           {
               result = dtb.Columns.Contains("Result") ? Convert.ToInt32(dr["Result"].ToString()) : 0;
           }

           return result;
       }

       public InputDataDeclaracion getDeclaracion(string guidDocument)
       {
           InputDataDeclaracion result=new InputDataDeclaracion();
           _spName = ConfigurationManager.AppSettings["IndexMetadata.Ins"];
           Guid parsedGuid;
           // A guidDocument that is not a GUID returns an empty InputDataDeclaracion without
           // querying, which also keeps non-GUID text out of the JSON string below.
           if (!Guid.TryParse(guidDocument, out parsedGuid))
               return result;
           string jsonConfig = @"{'ATTR':['GuidDocument','PeriodoDec','AnioDec','EmisionDateDec','OperationNumDeclaracion','PdfAcknowledgementGuidDeclaracion',
                                    'XmlAcknowledgemenGuidDeclaracion','PeriodDescDeclaracion','FileNameDeclaracion','ValidationStatusDeclaracion','RFCDec',
                                    'TipoEnvioDeclaracion','TipoSolicitudDeclaracion','NoOrderDec','NoTramiteDec'],
                                  'COND':[{'C':'GuidDocument','V':['" + guidDocument + @"'],'O':0}]}";
           DataTable dtb = _dataContext.GetDataQuery(jsonConfig);

           // Each column is read only if the query returned it, falling back to 0 or an empty
           // string. When several rows come back the last one wins, and no rows leaves the
           // defaults of a new InputDataDeclaracion.
           foreach (DataRow dr in dtb.Rows)
           {
               result.guidDocument = dr["GuidDocument"].ToString();
               // Only the column's presence is checked, so a present but empty PeriodoDec or
               // AnioDec cell makes Convert.ToInt32 throw FormatException.
               result.mes = dtb.Columns.Contains("PeriodoDec") ? Convert.ToInt32(dr["PeriodoDec"].ToString()) : 0;
               result.anio = dtb.Columns.Contains("AnioDec") ? Convert.ToInt32(dr["AnioDec"].ToString()) : 0;
               result.EmisionDateDeclaracion = dtb.Columns.Contains("EmisionDateDec") ? dr["EmisionDateDec"].ToString() : "";
               result.operacionNum = dtb.Columns.Contains("OperationNumDeclaracion") ? dr["OperationNumDeclaracion"].ToString() : "";
               result.pdfAcknowledgmentGuid = dtb.Columns.Contains("PdfAcknowledgementGuidDeclaracion") ? dr["PdfAcknowledgementGuidDeclaracion"].ToString() : "";
               result.xmlAcknowledgmentGuid = dtb.Columns.Contains("XmlAcknowledgemenGuidDeclaracion") ? dr["XmlAcknowledgemenGuidDeclaracion"].ToString() : "";
               result.periodDesc = dtb.Columns.Contains("PeriodDescDeclaracion") ? dr["PeriodDescDeclaracion"].ToString() : "";
               result.fileName = dtb.Columns.Contains("FileNameDeclaracion") ? dr["FileNameDeclaracion"].ToString() : "";
               result.validationStatus = dtb.Columns.Contains("ValidationStatusDeclaracion") ? dr["ValidationStatusDeclaracion"].ToString() : "";
               result.RFC = dtb.Columns.Contains("RFCDec") ? dr["RFCDec"].ToString() : "";
               result.tipoEnvio = dtb.Columns.Contains("TipoEnvioDeclaracion") ? dr["TipoEnvioDeclaracion"].ToString() : "";
               result.tipoSolicitud = dtb.Columns.Contains("TipoSolicitudDeclaracion") ? dr["TipoSolicitudDeclaracion"].ToString() : "";
               result.numOrden = dtb.Columns.Contains("NoOrderDec") ? dr["NoOrderDec"].ToString() : "";
               result.numTramite = dtb.Columns.Contains("NoTramiteDec") ? dr["NoTramiteDec"].ToString() : "";
           }

           return result;
       }
    }
}
