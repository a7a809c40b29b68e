/*
 * Runs document searches and returns each matched row as a JSON string of column name/value pairs.
 * GetResult turns the caller's keyword into condition text with ParamKeywordParser and wraps it in
 * a single-quoted config listing the attributes to return. That config goes to the data context's
 * GetDataQuery. Paged parameter types go through getQueryViewsRows, which slices the rows by a
 * begin/end range, while the default branch returns every row. The multi-value search can also
 * append an order-by clause built by ParamSortKeywordParser. The constructor's company GUID and
 * all-databases flag are stored on the shared data context before any query.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using Newtonsoft.Json;
using SQLStorage.Repository.Parameters;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SQLStorage.Repository.Index
{
    public class QueryViewerRowsRepository : DigitalStorageRepository.Index.QueryViewerRowsRepository
    {
        string jsonConfig;
        SQLStorage.Repository.SQLQM.DataContext _dataContext;

        public QueryViewerRowsRepository(string GuidEmpresa = "", bool allDatabases = false)
        {
            jsonConfig = string.Empty;
            _dataContext = new Repository.SQLQM.DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
            _dataContext.AllDatabases = allDatabases;
        }

        public override QueryViewerRows GetResult<TParameter>(TParameter parametros)
        {
            string typeofParameter = parametros.GetType().ToString();
            ParamKeywordParser pkp = new ParamKeywordParser();
            ParamSortKeywordParser pks = new ParamSortKeywordParser();

            QueryViewerRows queryResult = new QueryViewerRows();
            List<IndexTerm> colsFicha = new List<IndexTerm>();
            string keywordResult = string.Empty;
            string keywordOrderBy = string.Empty;

            // Dispatch uses the exact runtime type name. Any type not listed, including subclasses
            // of listed ones, lands in default, which reads the argument as a
            // SearchDocumentParameter.
            switch (typeofParameter)
            {
                case "DigitalStorageRepository.Parameters.Index.SearchDocumentRefParameter":
                    {
                        SearchDocumentRefParameter param = parametros as SearchDocumentRefParameter;
                        keywordResult = pkp.Parse(param.Keyword);
                        // Requests only the four listed attribute columns, with keywordResult
                        // spliced as raw text into the COND array. The text uses single quotes and
                        // is assembled by concatenation, not by a JSON serializer.
                        jsonConfig = @"{'ATTR':['Guid_Rel','ApplicationType_Exp', 'Comment_Exp', 'Type_Exp'],
                                  'COND':[" + keywordResult + "]}";
                        queryResult = getQueryViewsRows(jsonConfig, param.PagingParam.beginRange, param.PagingParam.endRange);
                    }
                    break;
                case "DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter":
                    {
                        // The same object is viewed through three parameter types; an as cast
                        // gives null for a type the object does not derive from, so the argument
                        // must be usable as all three.
                        SearchDocumentMultipleValuesParameter param = parametros as SearchDocumentMultipleValuesParameter;
                        SearchDocumentParameter sdp = parametros as SearchDocumentParameter;
                        SearchDocumentMultiReturnParameter sdpg = parametros as SearchDocumentMultiReturnParameter;
                        jsonConfig = getJsonConfig(sdp);

                        if (sdpg.SortKeyword != null)
                        {
                            // When the condition text includes 'C':'FechaExpRet', the sort
                            // keyword's field names are rewritten to the column names in the ATTR
                            // list, e.g. "receptor rfc" becomes "RFCReceptorRet". Replace works on
                            // substrings, in the order written.
                            if (jsonConfig.Contains("'C':'FechaExpRet'"))
                            {
                                sdpg.SortKeyword = sdpg.SortKeyword.Replace("fecha", "FechaExpRet").Replace("folioStr", "FolioRetencion");
                                sdpg.SortKeyword = sdpg.SortKeyword.Replace("receptor rfc", "RFCReceptorRet").Replace("receptor nombre", "NomDenRazSocRRet");
                                sdpg.SortKeyword = sdpg.SortKeyword.Replace("uuid", "UUIDRetenciones").Replace("ClaveDescripcion", "CveRetDesc");
                                sdpg.SortKeyword = sdpg.SortKeyword.Replace("total", "MontoTotRetRetencion");
                            }

                            keywordOrderBy = pks.Parse(sdpg.SortKeyword, sdpg.SortReverse);
                            // The config's final '}' is removed, the order-by text appended, and
                            // the brace restored. For example, "{...'COND':[x]}" becomes
                            // "{...'COND':[x]" + keywordOrderBy + "}". This relies on jsonConfig
                            // ending with '}'.
                            jsonConfig = jsonConfig.Remove(jsonConfig.Length - 1) + keywordOrderBy + "}";
                        }

                        queryResult = getQueryViewsRows(jsonConfig, param.PagingParam.beginRange, param.PagingParam.endRange);
                    }
                    break;
                case "DigitalStorageRepository.Parameters.Index.SearchDocumentPagingParameter":
                    {
                        SearchDocumentPagingParameter param = parametros as SearchDocumentPagingParameter;
                        SearchDocumentParameter sdp = parametros as SearchDocumentParameter;

                        // Same flow as the multi-value search, but without sorting.
                        jsonConfig = getJsonConfig(sdp);
                        queryResult = getQueryViewsRows(jsonConfig, param.PagingParam.beginRange, param.PagingParam.endRange);
                    }
                    break;
                default:
                    {
                        SearchDocumentParameter param = parametros as SearchDocumentParameter;
                        jsonConfig = getJsonConfig(param);

                        // This unpaged path serialises every returned row and leaves totalHits at
                        // its default.
                        DataTable res = _dataContext.GetDataQuery(jsonConfig, "");

                        if (res.Rows.Count > 0)
                        {
                            foreach (DataRow drow in res.Rows)
                            {
                                string colsFicha_Json;
                                foreach (DataColumn dcol in drow.Table.Columns)
                                {
                                    string name = dcol.ColumnName;
                                    string value = drow[dcol].ToString();

                                    colsFicha.Add(new IndexTerm(name, value));
                                }

                                colsFicha_Json = JsonConvert.SerializeObject(colsFicha);
                                queryResult.rows.Add(colsFicha_Json);
                                // The one list is reused for every row, so it must be cleared
                                // after serialising; otherwise each row's JSON would also contain
                                // every earlier row's columns.
                                colsFicha.Clear();
                            }
                        }
                    }
                    break;
            }

            return queryResult;
        }

        public override IEnumerable<QueryViewerRows> GetResults<TParameter>(TParameter parametros)
        {
            return new List<QueryViewerRows>();
        }

        /// <summary>
        /// Recibe todos los parametros necesarios para retornar la configuración del JSON
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private string getJsonConfig(SearchDocumentParameter param)
        {
            ParamKeywordParser pkp = new ParamKeywordParser();
            // The keyword is parsed before the branch, so either attribute list gets the same
            // condition text.
            string keywordResult = pkp.Parse(param.Keyword);

            string jsonConfig = string.Empty;
            //Para documentos diferentes a los de tipo Other Obligatorio 
            if (!param.Keyword.Contains("type:Other"))
            {
                // Any keyword containing the substring "type:Other" selects the shorter list
                // below; every other keyword gets this full list. The check runs on the raw
                // keyword, not the parsed result.
                jsonConfig = @"{'ATTR':['GuidDocument','Fecha','Serie','Folio','RFCEmisor','NombreEmisor','RFCReceptor','NombreReceptor',
                                      'Total','MetadataEstatusApp','Status','ReferenceApp','NotesApp',
                                      'Type_Ext','UserResponsibleApp','UUID','ProcessApp','Type_Otro', 'TipoComprobante',
								      'NominaEmisorRegistroPatronal','NominaReceptorPeriodicidadPago',
                                      'NominaReceptorNumSeguridadSocial','ComplementoNominaFechaPago',
								      'NominaReceptorDepartamento','ComplementoNominaFechaInicialPago',
                                      'ComplementoNominaFechaFinalPago',
                                      'ComplementoNominaNumSeguridadSocial', 'TotalPayrRoll', 'ClaveDescripcion','Period','Year',
                                      'SubTotal','Descuento','TotalImpuestosRetenidos', 'NumOperacionPago', 'MonedaPago',
                                      'ComplementoPagoFormaDePago', 'TipoCambioPago', 'MontoPago', 'RfcEmisorCtaOrdPago', 'CtaOrdenantePago',
                                      'RfcEmisorCtaBenPago', 'CtaBeneficiarioPago','NominaReceptorNumEmpleado',
                                      'ComplementoPagoFechaPago','TotalPayRoll','SalaryType', 'PeriodoDec', 'AnioDec','EmisionDateDec',
                                      'OperationNumDeclaracion','PeriodDescDeclaracion', 'FileNameDeclaracion', 'ValidationStatusDeclaracion',
                                      'IsAsoContabilidad', 'IsAsoComercial', 'IsAsoBancos', 'Version', 'UUIDRetenciones', 'PdfAcknowledgementGuidDeclaracion',
                                      'XmlAcknowledgementGuidDeclaracion', 'Validez', 'FechaExpRet', 'FolioRetencion', 'RFCReceptorRet',
                                      'NomDenRazSocRRet', 'UUIDRetenciones', 'MontoTotRetRetencion','CveRetDesc', 'StartPeriodDate', 'EndPeriodDate'],
                                      'COND':[" + keywordResult + "]}";
            }
            else
            {
                // This list asks for TimeStamp and SourceFile, which the full list lacks, and has
                // none of its Fecha, RFC or Total columns.
                jsonConfig = @"{'ATTR':['GuidDocument','TimeStamp','SourceFile','ReferenceApp','NotesApp',
                                      'Type_Ext','UserResponsibleApp','ProcessApp','Type_Otro'],
                                      'COND':[" + keywordResult + "]}";
            }

            return jsonConfig;
        }

        /// <summary>
        /// Fetches every matching row, records the full count in totalHits, then serialises only
        /// the half-open range from beginRange to endRange - 1. For example, 25 rows with range
        /// 20..30 yields rows 20 to 24 and totalHits 25.
        /// </summary>
        private QueryViewerRows getQueryViewsRows(string config, int beginRange, int endRange)
        {
            QueryViewerRows queryResult = new QueryViewerRows();
            List<IndexTerm> colsFicha = new List<IndexTerm>();

            DataTable res = _dataContext.GetDataQuery(config,"");
            queryResult.totalHits = res.Rows.Count;

            if (res.Rows.Count == 0)
            {
                return queryResult;
            }

            // beginRange must be zero or more, since a negative index makes Rows[i] throw; an
            // endRange at or below beginRange yields no rows.
            for (int i = beginRange; i < endRange; i++)
            {
                // Stops early when the page runs past the end of the result set.
                if (i >= res.Rows.Count)
                {
                    break;
                }

                DataRow drow = res.Rows[i];
                string colsFicha_Json;
                foreach (DataColumn dcol in drow.Table.Columns)
                {
                    string name = dcol.ColumnName;
                    string value = drow[dcol].ToString();

                    colsFicha.Add(new IndexTerm(name, value));
                }

                colsFicha_Json = JsonConvert.SerializeObject(colsFicha);
                queryResult.rows.Add(colsFicha_Json);
                colsFicha.Clear();
            }

            return queryResult;
        }
    }
}
