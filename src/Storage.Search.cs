/*
 * Provides the search, export and reference-removal operations of Storage over a company's
 * document index. Many methods load the caller's session and use its ControlTagSaci.GuidDSL as
 * both the index name and the company key. They then fill a parameter object and run it through a
 * repository: QueryViewerRowsRepository for searches, StoredProcOperations for writes and
 * DocumentRefRepository for reference lookups. Keywords that contain a DocumentReferences term are
 * rewritten from the reference list of a document before the search runs. Most failures are caught
 * and passed to DSLErrorHandler, so callers get whatever result was built before the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DigitalStorageRepository.Parameters;
using DigitalStorageRepository.Parameters.Certificado;
using DigitalStorageRepository.Parameters.Document;
using DigitalStorageRepository.Parameters.Index;
using DigitalStorageRepository.StoredProc;
using DSLCommon;
using DSLCommon.Add;
using DSLCommon.semaphore;
using DSLCommon.Utilities;
using Newtonsoft.Json;
using SaciEntities.Security;
using SaciEntities.Sessions.Etc;
using SaciLog;
using SaciReferences.ConfigurationServices;
using SaciReferences.DeliveryServices;
using SQLStorage.Repository.Certificado;
using SQLStorage.Repository.Document;
using SQLStorage.Repository.Index;
using SQLStorage.Repository.StoredProc;
using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
using StorageBaseEntities;
using UtilsExtensions;

namespace SQLStorage
{
    public partial class Storage : StorageInterface.DigitalStorageBase
    {
        #region Public Methods
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override PVResultHeader GetDocumentRefsView(string guidSession, string guidDocument)
        {
            // The header is filled inside the try and returned after it, so an error while
            // building rows still returns a header, possibly with no JSON set.
            var pVResult = new PVResultHeader();
            var pvListAssociated = new List<PVAssociated>();

            // GetDocumentRefs runs outside the try, so any exception it raises reaches the caller
            // instead of the error handler below.
            var references = GetDocumentRefs(guidSession, guidDocument);

            try
            {
                foreach (var reference in references)
                {
                    var AssociatedPV = new PVAssociated();
                    // Both enum values are sent as their names, not their numbers, so clients
                    // compare text.
                    AssociatedPV.AggregationType = reference.AggregationType.ToString();
                    AssociatedPV.ApplicationType = reference.ApplicationType.ToString();
                    AssociatedPV.Comment = reference.Comment;
                    AssociatedPV.GuidDocument = guidDocument;
                    AssociatedPV.GuidReference = reference.Guid;
                    pvListAssociated.Add(AssociatedPV);
                }

                pVResult.PVResultsJSON = pvListAssociated.ToJson();
                // The whole reference list is one page: RangeFrom is 0, and RangeTo and TotalRows
                // are both the count, so three references give 0, 3 and 3.
                pVResult.RangeFrom = 0;
                pVResult.RangeTo = pvListAssociated.Count();
                pVResult.TotalRows = pvListAssociated.Count();
            }
            catch (Exception ex)
            {
                DSLCommon.DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            return pVResult;

        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DocumentRef> GetAssociatedDocumentsPaging(string guidSession, string guidReference, Paging paging, string sortKeyword, bool SortReverse, SortFieldType sortFieldType)
        {
            var listDocumentRef = new List<DocumentRef>();
            var documentType = "";
            var GuidDocument = "";

            try
            {
                // The index search looks for rows whose Guid_Exp term equals the reference, which
                // lists every document associated with it.
                var keyword = "Guid_Exp:" + guidReference;

                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                // CompanyGuid is overwritten with GuidDSL so the repository below and the index
                // name point at the same company store.
                session.CompanyGuid = session.ControlTagSaci.GuidDSL;

                var searchDocumentRefParam = new SearchDocumentRefParameter
                {
                    IndexName = session.ControlTagSaci.GuidDSL,
                    Keyword = keyword,
                    PagingParam = paging,
                    MultipleValuesReturn = true
                };

                var queryviewerrows = new QueryViewerRowsRepository(session.CompanyGuid).GetResult(searchDocumentRefParam);

                // More than 510 matching rows is rejected with error 12209 before any row is
                // parsed; the throw lands in this method's catch, so the caller gets the empty
                // list.
                if (queryviewerrows.rows.Count > 510)
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12209").SaciMessage,
                                                     "12209", new Exception("12209"));

                // Each row is a JSON array of IndexTerm name/value pairs.
                foreach (var row in queryviewerrows.rows)
                {
                    // documentType and GuidDocument are declared outside the loop, so a row
                    // lacking one of these terms keeps the value from the row before it.
                    var index = JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);

                    foreach (var item in index)
                    {
                        switch (item.Name)
                        {
                            case "Type_Exp":
                                documentType = item.Value;
                                break;
                            case "Guid_Rel":
                                GuidDocument = item.Value;
                                break;
                        }
                    }
                    listDocumentRef.Add(new DocumentRef
                    {
                        DocumentType = (MetadataType)Enum.Parse(typeof(MetadataType), documentType, true),
                        GuidDocument = GuidDocument
                    });
                }

            }
            catch (Exception ex)
            {
                DSLCommon.DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            return listDocumentRef;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public QueryViewerRows SearchDocument(string indexName, string keyword)
        {
            // Stays null if the search throws, so callers must check for null.
            StorageBaseEntities.QueryViewerRows qviewerRows = null;

            try
            {
                var searchDocumentParam = new SearchDocumentParameter
                {
                    IndexName = indexName,
                    Keyword = keyword                           
                };
                // Each search method replaces the shared _queryViewRowsRepository field with a
                // repository bound to the index it is about to query.
                _queryViewRowsRepository = new QueryViewerRowsRepository(indexName);
                qviewerRows = _queryViewRowsRepository.GetResult(searchDocumentParam);
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
            return qviewerRows;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SearchDocument2()
        {
            // Only reads the indexLocationPath setting; no search runs and nothing is returned.
            string indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override QueryViewerRows SearchDocumentPaging(string indexName, string keyword, string sortKeyword, bool SortReverse, Paging paging, IndexSortDataType sortFieldType)
        {
            // Null on failure; unlike HandleError callers, errors here go to WriteError.
            StorageBaseEntities.QueryViewerRows queryViewerRows = null;
            try
            {
                var searchDocumentPagingParam = new SearchDocumentPagingParameter
                {
                    IndexName = indexName,
                    Keyword = keyword,
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse,
                    MultipleValuesReturn = false,
                    PagingParam = paging

                };
                _queryViewRowsRepository = new QueryViewerRowsRepository(indexName);
                queryViewerRows = _queryViewRowsRepository.GetResult(searchDocumentPagingParam);
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.WriteError(exc, MethodInfo.GetCurrentMethod().Name);
            }
            return queryViewerRows;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override PVResultHeader SearchDocumentDSL(string guidSession, string keyword, int from, int to, string sortkeyword,
                                                         bool sortAsc, IndexSortDataType sortFieldType, ViewType viewType)
        {
            var pVResult = new PVResultHeader();
            // Starts as an empty list, so the JSON written after the catch is an empty array when
            // the search fails.
            var lRet = new List<PVResult>();
            var keywordFormatted = string.Empty;

            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());

                // A DocumentReferences term is replaced by the list of reference guids of the
                // named document, and every other token is copied as it was.
                if (keyword.Contains("DocumentReferences"))
                {
                    // Matches either a whole double-quoted phrase or a run of word characters
                    // ending in whitespace, so an unquoted last token with no trailing space is
                    // not matched and is dropped from the rewritten keyword.
                    var regex = new Regex("\"[^\"]+\"|\\s?\\w+?\\s");
                    foreach (var match in regex.Matches(keyword))
                    {
                        if (match.ToString().Contains("DocumentReferences"))
                        {
                            // Takes the 36 characters after the first colon, the length of a
                            // hyphenated guid; a shorter value makes Substring throw and ends the
                            // search in the catch.
                            var guidReference = match.ToString().Split(':')[1].Substring(0, 36);
                            var guiRefList = GetDocumentRefs(guidSession, guidReference);
                            keywordFormatted += "\"DocumentReferences:";

                            foreach (var item in guiRefList)
                                keywordFormatted += "'" + item.Guid + "', ";

                            // Example: references g1 and g2 build "DocumentReferences:'g1', 'g2',
                            // and the last two characters are cut, giving
                            // "DocumentReferences:'g1', 'g2'" plus a space; with no references the
                            // term becomes "DocumentReferences:''" so the search still has a value
                            // to match.
                            keywordFormatted = (guiRefList.Count > 0 ? keywordFormatted.Remove((keywordFormatted.Length - 2), 2) : keywordFormatted + "''") + "\" ";
                        }
                        else
                        {
                            // Unquoted matches already carry their whitespace, so the added space
                            // only separates quoted phrases from the next token.
                            keywordFormatted += match + " ";
                        }
                    }
                    keyword = keywordFormatted;
                }

                var searchDocumentParam = new SearchDocumentMultipleValuesParameter
                {
                    IndexName = session.ControlTagSaci.GuidDSL,
                    Keyword = keyword,
                    SortKeyword = sortkeyword,
                    SortReverse = sortAsc,
                    MultipleValuesReturn = false,
                    PagingParam = new Paging(from, to)
                };

                _queryViewRowsRepository = new QueryViewerRowsRepository(session.ControlTagSaci.GuidDSL);
                var qviewerRows = _queryViewRowsRepository.GetResult(searchDocumentParam);

                // TotalRows is the index's total hit count, not the number of rows in this page.
                pVResult.TotalRows = qviewerRows.totalHits;
                pVResult.RangeFrom = from;
                pVResult.RangeTo = to;
                // ViewerProvider turns each JSON row into a header object shaped for the requested
                // view.
                lRet = new ViewerProvider(viewType).GetHeaderFromDocuments(qviewerRows.rows);
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            // Runs after the catch so the header always carries JSON, even when only the paging
            // fields were set.
            pVResult.PVResultsJSON = lRet.ToJson();
            return pVResult;

        }

        public QueryViewerRows SearchDocumentMultiReturn(string indexName, string keyword, string sortKeyword, bool SortReverse)
        {
            // Null on failure; no paging is set, so the repository's default range applies.
            StorageBaseEntities.QueryViewerRows queryviewerrows = null;
            try
            {
                var searchDocumentParam = new SearchDocumentMultiReturnParameter
                {
                    IndexName = indexName,
                    Keyword = keyword,
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse
                };
                var queryViewRowsRepo = new QueryViewerRowsRepository(indexName);
                queryviewerrows = queryViewRowsRepo.GetResult(searchDocumentParam);
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.WriteError(exc, MethodInfo.GetCurrentMethod().Name);
            }
            return queryviewerrows;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public QueryViewerRows SearchDocumentMultipleValues(string indexName, string keyword, string sortKeyword, bool SortReverse, Paging paging, SortFieldType sortFieldType, bool multipleValuesReturn)
        {
            var qviewerRows = new QueryViewerRows();
            var keywordFormatted = string.Empty;
            // Records that a DocumentReferences term was seen, so the first result row can be
            // enriched after the search.
            var documentRefFound = false;
            var lrefDocument = new List<MetadataDocumentRef>();

            try
            {

                if (keyword.Contains("DocumentReferences"))
                {
                    var regex = new Regex("\"[^\"]+\"|\\s?\\w+?\\s");
                    foreach (var match in regex.Matches(keyword))
                    {
                        if (match.ToString().Contains("DocumentReferences"))
                        {
                            // Same 36-character guid extraction as in SearchDocumentDSL; here the
                            // references are loaded from the index directly, without a session.
                            var guidReference = match.ToString().Split(':')[1].Substring(0, 36);
                            lrefDocument = GetDocumentRefsWOSession(indexName, guidReference);
                            documentRefFound = true;
                        }
                        else
                        {
                            // Matches are joined without added spaces because unquoted matches
                            // already end in whitespace.
                            keywordFormatted += match;
                        }

                        // Checked after every match, so once references were found the keyword is
                        // replaced by the text gathered so far, with the DocumentReferences term
                        // removed; if no references were found the original keyword is kept.
                        if (lrefDocument.Count() > 0)
                            keyword = keywordFormatted;

                    }
                }
                _queryViewRowsRepository = new QueryViewerRowsRepository(indexName);
                var searchDocumentParam = new SearchDocumentMultipleValuesParameter
                {
                    IndexName = indexName,
                    Keyword = keyword,
                    SortKeyword = sortKeyword,
                    SortReverse = SortReverse,
                    PagingParam = paging,
                    IndexSortDataTypeParam = sortFieldType,
                    MultipleValuesReturn = multipleValuesReturn
                };
                qviewerRows = _queryViewRowsRepository.GetResult(searchDocumentParam);

                // Only the first result row is enriched, and only when a DocumentReferences term
                // was present and the search returned rows.
                if (documentRefFound && qviewerRows.rows.Count() > 0)
                {
                    var indexs = JsonConvert.DeserializeObject<List<IndexTerm>>(qviewerRows.rows[0]);
                    // The document guid is looked up case-insensitively under the term names guid
                    // or guiddocument.
                    var indexGuid = indexs.Where(x => x.Name.ToLower() == "guid" || x.Name.ToLower() == "guiddocument");
                    if (indexGuid.Count() > 0)
                    {
                        // The reference whose Guid equals that document guid is picked; if none
                        // matches, the row is left unchanged.
                        var mDocumentRef = lrefDocument.Where(x => x.Guid == indexGuid.First().Value);
                        if (mDocumentRef.Count() > 0)
                        {
                            var strJsonMDR = JsonConvert.SerializeObject(mDocumentRef.First());
                            // The matching reference is added to the row as a DocumentReferences
                            // term holding its JSON, and the row is serialized back in place.
                            indexs.Add(new IndexTerm("DocumentReferences", strJsonMDR));
                            qviewerRows.rows[0] = JsonConvert.SerializeObject(indexs);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
            return qviewerRows;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override ListHeadersPublicCert SearchPublicCertificateDSL(string guidSession, string keyword, int from, int to, string sortkeyword, bool sortAsc, SortFieldType sortFieldType)
        {
            // No try block here, so repository errors reach the caller.
            var resultHeaders = new List<HeaderPublicCert>();

            var pagingParam = new Paging
            {
                beginRange = from,
                endRange = to
            };


            var headerPubicCertParam = new HeaderPublicCertParameter
            {
                Keyword = keyword,
                Paging = pagingParam
            };

            // The repository is built with an empty name and reads by keyword and range only;
            // guidSession is not loaded.
            _hedaderPublicCertRepository = new HeaderPublicCertRepository("");
            resultHeaders = _hedaderPublicCertRepository.GetResults(headerPubicCertParam).ToList();

            // Counts are derived from the page: with from 20 and 5 results, TotalRows and ToRow
            // are both 25.
            return new ListHeadersPublicCert
            {
                TotalRows = from + resultHeaders.Count,
                FromRow = from,
                ToRow = from + resultHeaders.Count,
                HeadersPublicCert = resultHeaders.ToArray()
            };

        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override decimal GetSumTotalField(string guidSession, string keyword, int from, int to, string sortkeyword, bool sortAsc,
                                                 SortFieldType sortFieldType, ViewType viewType)
        {
            // Stays 0 when the session load or the sum fails.
            var lRet = default(decimal);

            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());

                // Sums over the session's index with multiple values returned, using the given
                // range as paging.
                lRet = SearchTotalFieldGetSum(session.ControlTagSaci.GuidDSL, keyword, sortkeyword, sortAsc, new Paging(from, to), sortFieldType, true);
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return lRet;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override PVResultHeader SearchDocumentDSLDocument(string guidSession, string keyword, int from, int to,
                                                                 string sortkeyword, bool sortAsc, SortFieldType sortFieldType, ViewType viewType)
        {
            // Forwards to SearchDocumentDSL with Guid as the sort data type, whatever
            // sortFieldType was given.
            return SearchDocumentDSL(guidSession, keyword, from, to, sortkeyword, sortAsc, IndexSortDataType.Guid, viewType);
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string ExportDocumentDSL(string guidSession, string keyword, int from, int to, string sortkeyword,
                                                 bool sortAsc, SortFieldType sortFieldType, ViewType viewType, DocumentType documentType)
        {
            // Empty string is returned for Word, for any other document type, and on failure.
            var lRet = "";
            var pVResult = new PVResultHeader();
            var headers = new List<PVResult>();

            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());

                // The delivery client does the export or file hand-off and returns the string
                // given back to the caller.
                var delivery = new DeliveryClient();

                // Only the keyword is set, so paging and sort use the repository's defaults, and
                // the repository is chosen by the session's GuidDSL.
                var searchDocumentParam = new SearchDocumentParameter
                {
                    Keyword = keyword,
                };

                _queryViewRowsRepository = new QueryViewerRowsRepository(session.ControlTagSaci.GuidDSL);
                var qviewerRows = _queryViewRowsRepository.GetResult(searchDocumentParam);

                // The headers come from the same view conversion as SearchDocumentDSL, so the
                // Excel branch can cast them to the view's concrete type.
                headers = new ViewerProvider(viewType).GetHeaderFromDocuments(qviewerRows.rows);
                string fileName = string.Empty;
                var path = Path.GetTempPath();
                switch (documentType)
                {
                    case DocumentType.XML:

                        // The XML export only needs the document guids of the found headers.
                        var listaguid = new List<string>();
                        foreach (var item in headers)
                        {
                            listaguid.Add(item.GuidDocument);
                        }

                        lRet = delivery.ExportDocuments(guidSession, listaguid.ToArray());

                        break;
                    case DocumentType.Excel:

                        var converttoDataTable = new DSLCommon.Utilities.Convert();

                        System.Data.DataTable dtable = null;

                        // Each view maps to its own PV header type; if ViewerProvider returned a
                        // different type the cast throws and the export ends in the catch.
                        if (viewType == ViewType.PolizaTxt)
                        {
                            var jPVOthers = new List<DSLCommon.PVOthers>();
                            foreach (var doc in headers)
                            {
                                jPVOthers.Add((DSLCommon.PVOthers)doc);
                            }

                            dtable = converttoDataTable.ConvertToDataTable(jPVOthers);
                        }
                        else if (viewType == ViewType.HeaderReciboNomina)
                        {
                            var jPVReciboNomina = new List<DSLCommon.PVReciboNomina>();
                            foreach (var doc in headers)
                            {
                                jPVReciboNomina.Add((DSLCommon.PVReciboNomina)doc);
                            }

                            dtable = converttoDataTable.ConvertToDataTable(jPVReciboNomina);
                        }
                        else if (viewType == ViewType.HeaderRetencionesEmitidas || viewType == ViewType.HeaderRetencionesRecibidas)
                        {
                            var jRetenciones = new List<DSLCommon.PVRetenciones>();
                            foreach (var doc in headers)
                            {
                                jRetenciones.Add((DSLCommon.PVRetenciones)doc);
                            }
                            dtable = converttoDataTable.ConvertToDataTable(jRetenciones);
                        }
                        else if (viewType == ViewType.HeaderDoctosContaBan)
                        {
                            var jPViewDoctosContaBan = new List<DSLCommon.PVDoctosContaBan>();
                            foreach (var doc in headers)
                            {
                                jPViewDoctosContaBan.Add((DSLCommon.PVDoctosContaBan)doc);
                            }
                            dtable = converttoDataTable.ConvertToDataTable(jPViewDoctosContaBan);
                        }
                        else if (viewType == ViewType.HeaderPagosEmitidos || viewType == ViewType.HeaderPagosRecibidos)
                        {
                            var jPagos = new List<DSLCommon.PVPayments>();
                            foreach (var doc in headers)
                            {
                                jPagos.Add((DSLCommon.PVPayments)doc);
                            }
                            dtable = converttoDataTable.ConvertToDataTable(jPagos);                            
                        }
                        else
                        {
                            /*PVAlmacenados*/
                            var jpvAlmacenados = new List<DSLCommon.PVAlmacenados>();
                            foreach (var doc in headers)
                            {
                                jpvAlmacenados.Add((DSLCommon.PVAlmacenados)doc);
                            }
                            dtable = converttoDataTable.ConvertToDataTable(jpvAlmacenados);
                        }

                        // A random guid file name in the temp folder keeps concurrent exports from
                        // overwriting each other.
                        fileName = System.IO.Path.Combine(path, Guid.NewGuid() + ".xlsx");
                        
                        var xlsx = new UtilsExtensions.OpenXMLUtil.Export();
                        xlsx.ExportDataTableToXLSX(dtable, fileName);

                        // The file is handed to the delivery service under the caller's session,
                        // and its reply becomes the return value.
                        lRet = delivery.SetFileExplorer(guidSession, "", fileName);

                        break;

                    case DocumentType.Word:

                        break;

                }
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return lRet;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void RemoveReference(string guidSession, string guidDocument, string guidReference)
        {
            try
            {
                // The guid handler is called on the document guid before the session is loaded.
                var guidCvalidation = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                session.CompanyGuid = session.ControlTagSaci.GuidDSL;
                // The fresh guid identifies this call in the semaphore dictionary for the Restore
                // process.
                var guidThread = Guid.NewGuid();

                // The semaphore call runs before any delete, keyed by the company's GuidDSL.
                DSLCommon.semaphore.ProviderDictionary.canProcessProviderException(session.ControlTagSaci.GuidDSL, DSLCommon.semaphore.ProviderProcess.Restore,
                    guidThread.ToString(), DSLCommon.semaphore.ProviderADD.None, null);

                _storedProcOps = new StoredProcOperations(session.CompanyGuid);
                // A stored procedure failure raises ExceptionDSL 12109 from inside the handler, so
                // it comes out of Delete and reaches this method's catch.
                _storedProcOps.OnStoredProcFailEvenHandler += delegate (object s, StoredProcFailEventArgs a) { throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109")); };

                // The reference is stored as the document it points to (GuidDocumento) owned by
                // the document it belongs to (GuidPertenece).
                var documentRefParam = new DocumentRefParameter
                {
                    GuidDocumento = guidReference,
                    GuidPertenece = guidDocument
                };

                _storedProcOps.Delete(documentRefParam);

            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void RemoveAllReferencesByGuid(string guidSession, List<string> references)
        {
            // Each reference is removed on its own; an error on one is logged with WriteError and
            // the loop goes on to the next.
            foreach (var item in references)
            {
                try
                {
                    RemoveAllReferenceByGuid(guidSession, item);
                }
                catch (Exception exc)
                {
                    DSLCommon.DSLErrorHandler.WriteError(exc, MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void RemoveAllReferenceByGuid(string guidSession, string guidReference)
        {
            var semaphorekey = string.Empty;
            // The same guid is used when registering and when setting the semaphore entry, so both
            // calls refer to one process record.
            var guidStr = Guid.NewGuid().ToString();
            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                session.CompanyGuid = session.ControlTagSaci.GuidDSL;

                semaphorekey = session.ControlTagSaci.GuidDSL;
                var guidThread = Guid.NewGuid();

                // Registers the Restore process for this company before any reference is read or
                // deleted.
                ProviderDictionary.canProcessProviderException(semaphorekey, ProviderProcess.Restore, guidStr, ProviderADD.None, null);

                _storedProcOps = new StoredProcOperations(session.CompanyGuid.ToString());
                // Turns a stored procedure failure into ExceptionDSL 12109 raised from inside
                // Delete.
                _storedProcOps.OnStoredProcFailEvenHandler += delegate (object s, StoredProcFailEventArgs a) { throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109")); };

                // Finds every reference record where the given guid is the owner or the related
                // document.
                var documentRefParam = new DocumentRefParameter
                {
                    GuidPertenece = guidReference,
                    GuidRelacionado = guidReference
                };
                _documentRefRepository = new DocumentRefRepository(session.ControlTagSaci.GuidDSL);
                var mResults = _documentRefRepository.GetResults(documentRefParam).ToList();
                DocumentRefParameter documentRefParam2 = null;

                // Each found record is deleted as a link from the record's document to
                // guidReference; a failure is logged and the loop continues, so one bad record
                // does not stop the rest.
                foreach (var item in mResults)
                {
                    try
                    {
                        documentRefParam2 = new DocumentRefParameter
                        {
                            GuidDocumento = guidReference,
                            GuidPertenece = item.GuidDocument
                        };
                        _storedProcOps.Delete(documentRefParam2);
                    }
                    catch (Exception exc)
                    {
                        DSLCommon.DSLErrorHandler.WriteError(exc, MethodInfo.GetCurrentMethod().Name);
                    }
                }

                // Writes a completion status for this process into the semaphore dictionary once
                // the loop ends.
                ProviderDictionary.setValueDictionaryProcess(semaphorekey, $"0|0|0|||", ProviderProcess.Restore, guidStr);

            }
            catch (Exception exc)
            {
                // The failure path writes the same status with the exception message appended, so
                // the semaphore entry is updated on both paths.
                ProviderDictionary.setValueDictionaryProcess(semaphorekey, $"0|0|0|||" + exc.Message, ProviderProcess.Restore, guidStr);
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        private QueryViewerRows SearchDocumentAll(string indexName, string keyword)
        {
            string indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            // The second constructor argument asks the repository for its alternate mode; the
            // keyword search runs without paging.
            return new QueryViewerRowsRepository(indexName, true).GetResult(new SearchDocumentParameter { IndexName = indexName, Keyword = keyword });
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> SetDocuments(string guidSession, string objectPath)
        {
            var lRet = new List<string>();

            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());

                var udocuments = new List<UploadDocument>();

                // The file at objectPath holds a binary-serialized list of UploadDocument.
                var srlzer = new FileUtils("", objectPath);
                udocuments = srlzer.ReadBinaryFile<List<UploadDocument>>();

                _storedProcOps = new StoredProcOperations(session.ControlTagSaci.GuidDSL);

                _storedProcOps.OnStoredProcFailEvenHandler +=
                    delegate (object sender, StoredProcFailEventArgs args)
                    {
                        // Any stored procedure failure is rethrown with the original error as
                        // inner exception, which stops the loop and ends in the catch.
                        throw new Exception("", args.StoredProcException);
                    };

                foreach (var item in udocuments)
                {
                    // Each upload holds compressed bytes; they are decompressed and read as UTF-8
                    // text before classification and storage.
                    item.fileDecompressed = System.Text.Encoding.UTF8.GetString(DSLCommon.Serializer.Decompress(item.fileCompressed));
                    item.type = Util.ClassifiedDocument(item.fileDecompressed);
                    // A document without a guid gets a new one, so every stored item has a guid in
                    // the result list.
                    if (string.IsNullOrEmpty(item.guidDocument))
                        item.guidDocument = Guid.NewGuid().ToString();

                    // Only the decompressed text is passed to Create; a guid is added to the list
                    // only after Create succeeds, so on failure the list holds the items stored
                    // before it.
                    _storedProcOps.Create(item.fileDecompressed);
                    lRet.Add(item.guidDocument);
                }

            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return lRet;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void DeleteDocumentCFDI(string guidSession, string guidDocument)
        {
            try
            {
                var session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                // CompanyPath is set to GuidDSL so the session points at the company store used
                // for the delete.
                session.CompanyPath = session.ControlTagSaci.GuidDSL;
                // The delete keyword is a quoted guid term, so only the document with that guid is
                // matched.
                DeleteFile(session.ControlTagSaci.GuidDSL, "\"guid:" + guidDocument + "\"", true);
                // Logged at Information level after DeleteFile returns; if DeleteFile throws, only
                // the error handler records the failure.
                Logger.Write(new LogEntry("Se intentó eliminar el CFDI " + guidDocument, "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));
            }
            catch (Exception exc)
            {
                DSLCommon.DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
        }

        #endregion
    }
}
