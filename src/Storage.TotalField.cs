/*
 * Computes a signed money total over index search results in three passes. The first query adds
 * the amounts of documents whose TipoComprobante is neither "egreso" nor "E", and the next two
 * queries subtract the amounts of "egreso" and "E" documents. Each pass appends a filter clause to
 * the caller's keyword, builds a new QueryViewerRowsRepository for the index, and reads every
 * returned row as JSON name/value pairs. Any exception goes to DSLErrorHandler, and the method
 * returns whatever total it had built up so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DSLCommon;
using SaciEntities.Security;

namespace SQLStorage
{
    public partial class Storage : StorageInterface.DigitalStorageBase
    {

        /// <summary>
        /// The caller's keyword, sort settings, multiple-values flag and paging object are passed
        /// unchanged to all three queries, so only the appended TipoComprobante clause differs
        /// between passes.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public Decimal SearchTotalFieldGetSum(string indexName,
                                         string keyword,
                                         string sortKeyword,
                                         bool SortReverse,
                                         StorageBaseEntities.Paging paging,
                                         StorageBaseEntities.SortFieldType sortFieldType,
                                         bool multipleValuesReturn)
        {
            // Starts at zero and is updated in place by every pass, so a failure partway through
            // still returns the partial sum.
            Decimal total = 0;
            List<DSLCommon.PVResult> retlist = new List<DSLCommon.PVResult>();
            try
            {
                //* FACTURAS CLIENTES todos los Documentos Fiscales que no son Egreso
                var param = new DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter()
                {
                    IndexName = indexName,
                    Keyword = keyword + " \"TipoComprobante:NOT egreso\" \"TipoComprobante:NOT E\"",
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse,
                    MultipleValuesReturn = multipleValuesReturn,
                    PagingParam = paging
                };

                // A new repository is created for each pass and stored in the shared instance
                // field, so after this method runs that field holds the one built for the last
                // query that was reached.
                this._queryViewRowsRepository = new Repository.Index.QueryViewerRowsRepository(indexName);
                var returnResponse = this._queryViewRowsRepository.GetResult<
                    DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter>(param);

                foreach (var item in returnResponse.rows)
                {
                    // Each row is a JSON string that is enumerated as properties, each with a Name
                    // and a Value.
                    dynamic d = Newtonsoft.Json.JsonConvert.DeserializeObject(item);

                    // Field names are matched case-insensitively by lowering both sides. If
                    // Type_Otro is compared equal to "Retenciones", MontoTotRetRetencion is used,
                    // otherwise Total. A missing field gives null, and Convert.ToDecimal turns a
                    // null string into 0. A non-numeric string throws and ends every remaining
                    // pass. For example, first-pass Totals "100" and "50" with one egreso row of
                    // Total "30" give 100 + 50 - 30 = 120.
                    if ((from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Type_Otro".ToLower()) select p.Value).FirstOrDefault() == "Retenciones")
                        total = total + Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("MontoTotRetRetencion".ToLower()) select p.Value).FirstOrDefault());
                    else
                        total = total + Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Total".ToLower()) select p.Value).FirstOrDefault());
                }

                //* FACTURAS CLIENTES que SI es Egreso (Nota de Cr√©dito)
                param = new DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter()
                {
                    IndexName = indexName,
                    Keyword = keyword + " \"TipoComprobante:egreso\"",
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse,
                    MultipleValuesReturn = multipleValuesReturn,
                    PagingParam = paging
                };

                // Second pass: the same field choice as above, but each amount is subtracted from
                // the running total.
                this._queryViewRowsRepository = new Repository.Index.QueryViewerRowsRepository(indexName);

                foreach (var item in this._queryViewRowsRepository.GetResult<
                    DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter>(param).rows)
                {
                    dynamic d = Newtonsoft.Json.JsonConvert.DeserializeObject(item);

                    if ((from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Type_Otro".ToLower()) select p.Value).FirstOrDefault() == "Retenciones")
                        total = total - Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("MontoTotRetRetencion".ToLower()) select p.Value).FirstOrDefault());
                    else
                        total = total - Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Total".ToLower()) select p.Value).FirstOrDefault());
                }

                // Third pass: documents whose TipoComprobante is "E" are also subtracted, using
                // the same field rules.
                param = new DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter()
                {
                    IndexName = indexName,
                    Keyword = keyword + " \"TipoComprobante:E\"",
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse,
                    MultipleValuesReturn = multipleValuesReturn,
                    PagingParam = paging
                };

                this._queryViewRowsRepository = new Repository.Index.QueryViewerRowsRepository(indexName);

                foreach (var item in this._queryViewRowsRepository.GetResult<
                    DigitalStorageRepository.Parameters.Index.SearchDocumentMultipleValuesParameter>(param).rows)
                {
                    dynamic d = Newtonsoft.Json.JsonConvert.DeserializeObject(item);

                    if ((from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Type_Otro".ToLower()) select p.Value).FirstOrDefault() == "Retenciones")
                        total = total - Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("MontoTotRetRetencion".ToLower()) select p.Value).FirstOrDefault());
                    else
                        total = total - Convert.ToDecimal((string)(from dynamic p in (System.Collections.IEnumerable)d where ((string)p.Name).ToLower().Equals("Total".ToLower()) select p.Value).FirstOrDefault());
                }



            }
            catch (Exception ex)
            {
                // The exception is reported with the method name and not rethrown, so callers
                // cannot tell a failed run from a real total.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return total;
        }


    }
}
