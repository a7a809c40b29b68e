/*
 * Index, status and merge operations of the SQL storage class. Query methods load the session and
 * search the company index named by ControlTagSaci.GuidDSL. Each result row they get back is
 * deserialized as a JSON list of IndexTerm name/value pairs. Version and status methods read and
 * write shared semaphore dictionaries keyed by index guid. IndexMerger returns a process guid at
 * once and runs the merge on a background task: backup, optional metadata migration, schema
 * checks, merge stored procedures, then content move. It records failures in the process
 * dictionary under that guid.
 */
using DigitalStorageRepository.Parameters.Index;
using DSLCommon;
using MergeContentManager;
using Newtonsoft.Json;
using SaciEntities.Security;
using SaciEntities.Sessions.Etc;
using SaciLog;
using SaciReferences.ConfigurationServices;
using SQLStorage.Repository.Index;
using SQLStorage.Repository.Parameters;
using SQLStorage.Repository.StoredProc;
using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
using StorageBaseEntities;
using StorageInterface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IWCSQLStorage;
using IWCSQLStorage.Repository;
using IWCSQLStorage.Repository.Schema;
using DSLCommon.Reindexer;
using Semaphore = DSLCommon.semaphore.ProviderProcess;
using SemaphoreAdd = DSLCommon.semaphore.ProviderADD;
using SemaphoreDictionary = DSLCommon.semaphore.ProviderDictionary;
using ErrorHandling = DSLCommon.ErrorHandling;
using BackupStorage;
using System.Threading;

namespace SQLStorage
{

    public partial class Storage : DigitalStorageBase
    {
        /// <summary>
        /// Returns one list per key value. Each list holds "1" if a document matches keyField:value
        /// or "0" if none does, followed by one value per requested field. Field values are added
        /// only when a document matched and fieldList is not null, so a miss yields just ["0"].
        /// Errors go to HandleError, and if that returns, the lists built so far are returned.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<List<string>> GetDocumentFieldValues(string guidSession, string keyField, List<string> keyValueList, List<string> fieldList)
        {
            var result = new List<List<string>>();
            List<IndexTerm> documentInfo = null;

            try
            {
                ObSession Session = SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                foreach (var keyValue in keyValueList)
                {
                    var item = new List<string>();

                    // The keyword is quoted as a phrase. For keyField Folio and value 12 it
                    // becomes "Folio:12", quotes included.
                    string keyword = string.Format("\"{0}:{1}\"", keyField, keyValue);

                    var searchParam = new SearchDocumentMultiReturnParameter()
                    {
                        IndexName = Session.ControlTagSaci.GuidDSL,
                        Keyword = keyword,
                        SortKeyword = null,
                        SortReverse = false
                    };

                    // CompanyGuid is set to the index guid so the repository below is built for
                    // that index.
                    Session.CompanyGuid = Session.ControlTagSaci.GuidDSL;
                    var rows = new QueryViewerRowsRepository(Session.CompanyGuid).GetResult<SearchDocumentMultiReturnParameter>(searchParam);
                    var keywordParser = new ParamKeywordParser();
                    if (rows.rows.Count == 0)
                    {
                        item.Add("0");
                        documentInfo = null;
                    }
                    else
                    {
                        item.Add("1");
                        // Only the first matching row is read when several documents match.
                        documentInfo = JsonConvert.DeserializeObject<List<IndexTerm>>(rows.rows[0].ToString());
                    }
                    if (fieldList != null && documentInfo != null)
                    {
                        // The document's Type_Otro term is passed to parserField with each field
                        // name, so the term name looked up can depend on the document type.
                        string type = documentInfo.Find(t => t.Name == "Type_Otro")?.Value;
                        foreach (var field in fieldList)
                        {
                            string value = "";
                            if (documentInfo != null && documentInfo.Count >= 1)
                            {
                                var fieldInfo = documentInfo.Find(t => t.Name == keywordParser.parserField(field, type));
                                if (fieldInfo != null && fieldInfo.Value != null)
                                {
                                    value = fieldInfo.Value;
                                }
                            }
                            // A missing or null term still adds an empty string, so each list
                            // keeps exactly one slot per requested field after the flag.
                            item.Add(value);
                        }
                    }

                    result.Add(item);
                }
            }
            catch (Exception exc)
            {
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return result;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> GetDocFieldsInPeriod(string guidSession, string fieldName, string query, int fromDoc, int toDoc )
        {
            var result = new List<string>();

            QueryViewerRows queryDocResult = null;

            try
            {
                var loSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // The shared _queryViewRowsRepository field is replaced on each call.
                _queryViewRowsRepository = new QueryViewerRowsRepository(loSession.ControlTagSaci.GuidDSL);

                if (fromDoc < 0 || toDoc < 0) {
                    // With a zero-size page, only totalHits is read from the result.
                    var searchParam = new SearchDocumentMultipleValuesParameter()
                    {
                        IndexName = loSession.ControlTagSaci.GuidDSL,
                        Keyword = query,
                        SortKeyword = "",
                        SortReverse = true,
                        PagingParam = new Paging(0, 0),
                        IndexSortDataTypeParam = SortFieldType.Text,   // Ordenamiento Alfabético
                        MultipleValuesReturn = true
                    };
                    queryDocResult = _queryViewRowsRepository.GetResult<SearchDocumentMultipleValuesParameter>(searchParam);
                    result.Add(queryDocResult.totalHits.ToString());
                    return result;
                } else { 
                var searchParam = new SearchDocumentMultipleValuesParameter()
                {
                    IndexName = loSession.ControlTagSaci.GuidDSL,
                    Keyword = query,
                    SortKeyword = null,
                    SortReverse = false,
                    PagingParam = new Paging(fromDoc, (toDoc < Int32.MaxValue ? toDoc + 1 : toDoc)),
                    IndexSortDataTypeParam = SortFieldType.Text,   // Ordenamiento Alfabético
                    MultipleValuesReturn = true
                };

                queryDocResult = _queryViewRowsRepository.GetResult<SearchDocumentMultipleValuesParameter>(searchParam);
                    // A window with no rows returns an empty list.
                    if (queryDocResult.rows.Count == 0) {
                        return result;
                    } else {
                        // The name "usuarioresponsable" is mapped to the stored term name
                        // UserResponsibleApp. Other names must match a term name exactly.
                        if (fieldName == "usuarioresponsable")
                            fieldName = "UserResponsibleApp";
                        foreach (var row in queryDocResult.rows) {
                            List<IndexTerm> documentInfo =
                                                 JsonConvert.DeserializeObject<List<IndexTerm>>(row);

                            if (documentInfo != null && documentInfo.Count >= 1) {
                                var fieldInfo = documentInfo.Find(t => t.Name == fieldName);
                                if (fieldInfo != null && fieldInfo.Value != null && fieldInfo.Value.Trim() != "") {
                                    bool exists = false;
                                    foreach (string lValue in result) {
                                        // Duplicates are found with a current-culture comparison
                                        // that ignores case and diacritics. So "José" and "jose"
                                        // count as one value, and the spelling seen first is kept.
                                        if (string.Compare(lValue, fieldInfo.Value, 
                                               CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace ) == 0) {
                                            exists = true;
                                            break;
                                        }
                                    }
                                    if (! exists)
                                        result.Add(fieldInfo.Value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return result;
        }

        /// <summary>
        /// For each requested field, returns the value shared by all matching documents, or "" when
        /// the documents disagree or none has a value. Each field starts as null, meaning nothing
        /// seen yet, and the first non-blank value is taken. A later value that differs, ignoring
        /// case and diacritics, sets the field to "", and it stays "".
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fieldList , string query )
        {
            var result = new List<MetadataField>();
            // The result slots are built before the try, so the caller gets one entry per
            // requested field even when the search fails.
            foreach(string lField in fieldList) {
                string llField = lField ;
                if (llField == "usuarioresponsable")
                    llField = "UserResponsibleApp";
                result.Add (new MetadataField { FieldName = llField, FieldValue = null });
            }

            try
            {
                ObSession loSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                // Paging(0, Int32.MaxValue) asks for every matching row, not a window.
                SearchDocumentMultiReturnParameter searchParam = new SearchDocumentMultipleValuesParameter()
                {
                    IndexName = loSession.ControlTagSaci.GuidDSL,
                    Keyword = query,
                    SortKeyword = null,
                    SortReverse = false,
                    PagingParam = new Paging(0, Int32.MaxValue),
                };
                _queryViewRowsRepository = new QueryViewerRowsRepository(loSession.ControlTagSaci.GuidDSL);

                var queryDocResult = _queryViewRowsRepository.GetResult<SearchDocumentMultiReturnParameter>(searchParam);
                if (queryDocResult.rows.Count == 0)
                {
                    // When nothing matches, every field reports "".
                    foreach (var row in result)
                        row.FieldValue = "";
                    return result;
                }

                foreach (var row in queryDocResult.rows)
                {
                    List<IndexTerm> documentInfo =
                         JsonConvert.DeserializeObject<List<IndexTerm>>(row);
                    if (documentInfo != null && documentInfo.Count >= 1)
                    {

                        foreach (MetadataField lSearchField in result)
                        {
                            var fieldInfo = documentInfo.Find(t => t.Name == lSearchField.FieldName);
                            if (fieldInfo != null && fieldInfo.Value != null && fieldInfo.Value.Trim() != "")
                            {
                                // Example: values "A", "a" and "B" in three documents give "A"
                                // after the first, keep "A" after the second (equal ignoring
                                // case), and give "" after the third. The check for a non-empty
                                // value stops a field already set to "" from being compared again.
                                if (lSearchField.FieldValue == null)
                                {
                                    if (fieldInfo.Value != null && fieldInfo.Value != "")
                                        lSearchField.FieldValue = fieldInfo.Value;
                                }
                                else if (lSearchField.FieldValue != "" &&
                                    string.Compare(lSearchField.FieldValue, fieldInfo.Value,
                                    CultureInfo.CurrentCulture,
                                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) != 0) {
                                    lSearchField.FieldValue = "";
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            // GEN00037715 - Dev 4.0.0.14 Si al terminar el ciclo el valor es null colocar ""
            foreach (var row in result)
                if (row.FieldValue == null)
                    row.FieldValue = "";


            // The loop above turns every null into "", also after an error that HandleError
            // absorbs, so no field is returned as null.
            return result;
        }

        /// <summary>
        /// Builds a SearchInsideDocumentParameter from the configured index location and the index
        /// name, then returns the text repository's results as a list.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> SearchTextDocument(string indexName, string keyword, 
            SearcherParamType searcherParamType)
        {
            var result = new List<string>();
            string indexLocation = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            var searchParam = new SearchInsideDocumentParameter()
            {
                PathIndex = indexLocation,
                IndexName = indexName,   
            };

            try
            {
               result = _textDocumentRepository.GetResults<SearchInsideDocumentParameter>(searchParam).ToList();

            }
            catch (Exception exc)
            {
                // Unlike most methods here, a failure is rethrown to the caller as a server-fault
                // CustomSoapException.
                throw CustomSoapException.RaiseException(exc.Source, exc.Message, CustomSoapException.FaultCode.Server, exc);
            }

            return result;
        }

        // GEN00033098
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void Create(string guid)
        {
            // Creates index guid through whatever _createIndexRepository currently holds, logging
            // before and after. Errors are written to the error log and rethrown.
            try
            {
                var param = new CreateIndexParameter()
                {
                    Guid = guid
                };

                Logger.Write(new LogEntry("Create " + guid, "General", 1, 1, TraceEventType.Information, "DigitalStorage"));

                // CreateIndex replaces this shared field with a repository bound to the session's
                // company, and later calls here use that repository.
                _createIndexRepository.GetResult<CreateIndexParameter>(param);

                Logger.Write(new LogEntry("Se creo el index " + guid, "General", 1, 1, TraceEventType.Information, "DigitalStorage"));
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, MethodInfo.GetCurrentMethod().Name);
                throw ex;
            }
        }

        /// <summary>
        /// Loads the session and builds a CreateIndexRepository for the session's company index. It
        /// then asks that repository to create index guid.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void CreateIndex(string guidSession, string guid,
            string optionalDestinyDirectory)
        {
            try
            {
                var loSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                string indexLocation = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

                var param = new CreateIndexParameter()
                {
                    Guid = guid
                };
                Logger.Write(new LogEntry("CreateIndex", "General", 1, 1, TraceEventType.Information, "DigitalStorage"));

                // Replaces the shared _createIndexRepository, so a later Create uses this
                // company's repository.
                _createIndexRepository = new CreateIndexRepository(loSession.ControlTagSaci.GuidDSL);
                _createIndexRepository.GetResult<CreateIndexParameter>(param);

                Logger.Write(new LogEntry("Se creo el index " + guid + " (CreateIndex)", "Exception", 1, 1, TraceEventType.Information, "DigitalStorage"));

            }
            catch (Exception exc)
            {
                // Errors print a console line and go to HandleError instead of being rethrown.
                Console.WriteLine("Ocurrió un error al crear el indice {0}", guid);
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void ReindexInTask(string index)
        {
        }


        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override int GetIndexVersion(string index)
        {
            // Sets the instance-wide _guidEmpresa to this index as a side effect.
            _guidEmpresa = index;
            try
            {
                var param = new MetadataIndexParameter()
                {
                    Index = index
                };

                _indexMetadataRepository = new IndexMetadataRepository();
                var result = _indexMetadataRepository.GetResult<MetadataIndexParameter>(param);

                int intResult = (int.Parse(result.version.Replace(".", "")));

                return intResult;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// True only for a non-empty index whose version is known (not 0) and below
        /// INDEXVERSION_UPDATED_1030. An unreadable version gives 0 and so reports no update
        /// needed.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool NeedsIndexUpdateVersion(string index)
        {
            if ( index != null && index != "" ) {
                int lVersionInt = 0;
                lVersionInt = GetIndexVersion(index);

                if (lVersionInt != 0 && lVersionInt < INDEXVERSION_UPDATED_1030) {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Raises an index's stored version to INDEXVERSION_UPDATED_1030 when it is known and
        /// lower. The update is made only while the process dictionary reports status 1 for the
        /// index. The work runs in a task that is started and waited on at once, so the call blocks
        /// until the update ends.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void IndexUpdateVersion(string index)
        {
            if ( index != null && index != "" ) {
                int lVersionInt = 0;
                IndexMetadata indexMetadata = new IndexMetadata();
                string indexLocation = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                lVersionInt = GetIndexVersion(index);


                try  {
                    var taskUpdateVersion = new Task(() => {

                        if (lVersionInt != 0 && lVersionInt < INDEXVERSION_UPDATED_1030 ) {

                            // Any status other than 1 leaves the version unchanged without raising
                            // an error.
                            if ( SemaphoreDictionary.validateStatusProcesses(index) == 1 ) {
                                lVersionInt = INDEXVERSION_UPDATED_1030;
                                var param = new MetadataIndexParameter();
                                param.Index = index;

                                // The version is stored as a plain integer string with no dots.
                                // GetIndexVersion reads it back as the same number.
                                indexMetadata.version = lVersionInt.ToString();
                                indexMetadata.guid = index;
                                indexMetadata.alias = null;
                                indexMetadata.synchronized = null;
                                indexMetadata.timeStamp = null;
                            
                                _storedProcOps = new StoredProcOperations("");
                                // Turns a stored-procedure failure reported through this event
                                // into an exception carrying its message.
                                _storedProcOps.OnStoredProcFailEvenHandler += new EventHandler<DigitalStorageRepository.StoredProc.StoredProcFailEventArgs>((sender, args) => {
                                    throw new Exception(args.StoredProcException.Message);
                                });
                            
                                _storedProcOps.Update<IndexMetadata>(indexMetadata);
                            }
                        }
                    });
                    taskUpdateVersion.Start();
                    // Wait rethrows a failure from inside the task as an AggregateException. The
                    // catch below logs it and passes it on to the caller.
                    taskUpdateVersion.Wait();

                } catch (Exception exc)
                {
                    DSLErrorHandler.WriteError(exc, MethodInfo.GetCurrentMethod().Name);
                    // Rethrow to allow the calling method to get the exception
                    throw exc;
                }
            }
        }

        /// <summary>
        /// Returns this index's entry in the ';'-separated process status dictionary. It returns ""
        /// for a null or empty index, a missing entry, or an entry containing "|0|0|0|".
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetProcessStatus(string index)
        {
            string lStatus = "";
            if (index != null && index != "")
            {
                try {
                    // The match is a substring test, and the first entry that contains the index
                    // text is taken.
                    lStatus = Array.Find(
                        SemaphoreDictionary.getStatusDictionaryProcess().Split(';'),
                        s => s.Contains(index));

                    // GEN00037715 Si el lStatus viene Vacio o Con valores 0 Devolver Vacio.
                    if (lStatus == null || lStatus.Contains("|0|0|0|"))
                        return "";
                }
                catch ( Exception ex) {
                    // If reading fails, a status of the same pipe-separated shape is built
                    // instead. For index abc it is "abc|0|0|0|Actualización del
                    // Indice|ACTUALIZACION|" followed by the message and ";".
                    return index + "|0|0|0|Actualización del Indice|ACTUALIZACION|" + ex.Message + ";";
                }
            }
            return lStatus;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string getReindexStatus()
        {
            // Returns the whole reindex status dictionary string, unfiltered.
            return IndexDiccionary.getStatusDictionaryRegIndex();
        }
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool IndexExists(string index)
        {
            // Asks a new IndexRepository for the index's info. The result is true only when the
            // returned metadata is not null. Errors print a message, go to HandleError and give
            // false.
            try
            {
                _indexRepository = new IndexRepository(index);

                var param = new IndexInfoParameter()
                {
                    Index = index
                };

                IndexInfoReturn result = _indexRepository.GetResult<IndexInfoParameter>(param);

                if (result.metadata == null)
                    return false;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Ocurrió un error al obtener información del índice");
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Verifica la existencia del indice en la base de datos Sql Server
        /// </summary>
        /// <param name="index">GUID de la empresa de la cual se desea el status</param>
        /// <returns>True cuando existe el indice</returns>
        public override bool IndexExistsSQL(string index)
        {
            // Runs spGetCurrentStorage with the index name through IndexMergeRepository. Only a
            // result of exactly 1 counts as existing, and any error gives false.
            try
            {
                
                _indexRepository = new IndexRepository(index);

                Dictionary<string, string> lParams = new Dictionary<string, string>(); ;
                lParams.Add("indexName", index);
                lParams.Add("spName", "spGetCurrentStorage");               

                IndexMergeRepository lIndexMergeRepository = new IndexMergeRepository();

                if ( lIndexMergeRepository.GetResult<Dictionary<string, string>>(lParams) == 1)
               {
                    return true;
                }
                else
                    return false;

            }
            catch (Exception exc)
            {
                Console.WriteLine("Ocurrió un error al obtener información del índice");
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
                return false;
            }

        }

        /// <summary>
        /// Same check as IndexExists, but it passes the index string to GetResult directly instead
        /// of an IndexInfoParameter. Null metadata or an error gives false.
        /// </summary>
        public bool localIndexExists(string index) {
            try
            {
                _indexRepository = new IndexRepository(index);

                bool result = _indexRepository.GetResult< string>(index).metadata == null ;

                if (result)
                    return false;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Ocurrió un error al obtener información del índice");
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
                return false;
            }

            return true;
        }


        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool canProcessIndex(string aIndex, int aTypeProcess) {
            bool llResult = false;
            try {
                // aTypeProcess counts from 1: the value minus one is parsed as a number into
                // ProviderProcess. For example, 3 becomes "2", the ProviderProcess value 2.
                string llAux = Convert.ToString(aTypeProcess - 1);
                Semaphore llMode = (Semaphore)Enum.Parse(typeof(Semaphore), llAux);
                // canProcessProviderException signals refusal by throwing, so only an exception
                // turns the result false.
                SemaphoreDictionary.canProcessProviderException(aIndex, llMode, SemaphoreAdd.LESSTHAN);
                llResult = true;
            } catch ( Exception llError ) {
                DSLErrorHandler.HandleError(llError, MethodInfo.GetCurrentMethod().Name);
            }
            return llResult;
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool Reindex(string index)
        {
            // Only writes the zero-filled status "0|0|0|||" for this index into the reindex
            // dictionary, and always returns true.
            IndexDiccionary.setValueDictionaryRegIndex(index, "0|0|0|||");

            return true   ;
        }

        /// <summary>
        /// Returns a new process guid immediately, while the merge of indexSource into
        /// indexDestination runs on a background task. Progress and errors are reported through the
        /// indexSource entry of the process dictionary under that guid, and through SPUpdProgress.
        /// The checks before the task runs return the same guid after writing an error status when
        /// they fail.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string IndexMerger(string guidSession, string indexSource, 
            string indexDestination, bool includeMetadata)
        {
            string result = string.Empty;
            string guidMigratiom = string.Empty;
            string guidUpdateSchema = string.Empty;

            try
            {
                // This guid serves as the process id in every status write and merge
                // stored-procedure call of this merge.
                result = Guid.NewGuid().ToString();
                // Se crea para poder autenticar cuando se limpia la base de datos destino 
                guidMigratiom = Guid.NewGuid().ToString();
                // Separate guids identify the metadata migration, whose progress is polled with
                // getProgressMigrate, and the schema update.
                guidUpdateSchema = Guid.NewGuid().ToString();

                // Validar que no se pueda hacer la transferencia en un estado que no corresponda
                // Validar que el indice no este en el proceso de reindexado
                try {
                    // Throws when indexSource is in a state that does not allow a merge. The
                    // status is then written with the exception message, and the task is never
                    // started.
                    SemaphoreDictionary.canProcessProviderException(indexSource, Semaphore.MERGE, result);
                } catch (Exception exc) {
                    ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, exc.Message, this);
                    // Error statuses follow the pattern "0|0|0|||" followed by the message. The
                    // starting status written before the task is "|0|0|1|".
                    SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + exc.Message, Semaphore.MERGE, result);
                    return result;
                }

                // Control para ejecución de spMergeCheckToContinue (para evitar dos procesos simultáneos)
                if (execMergeSP("spMergeCheckToContinue") != 1)
                {
                    // Registrar a La Posible Causa
                    ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, 
                        "No se permite más de un proceso de merge a la vez. Existe uno en ejecución", this);
                    // Marcar como error el proceso
                    SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + "No se permite más de un proceso de merge a la vez. Existe uno en ejecución",
                       Semaphore.MERGE, result);
                    return result;
                }

                // Get IndexLocationPath
                string indexDirectory = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

                // Validar que este logueado para Restaurar el backup
                var loSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                // Antes de iniciar la operación, se cambia el estatus del indice a SAVE_MIGRATION
                SemaphoreDictionary.setValueDictionaryProcess(indexSource, "|" + "0" + "|" + "0" + "|" + "1" + "|",
                    Semaphore.MERGE, result);


                // The steps run in order, and each failure writes an error status and returns, so
                // no later step runs. The order is: destination backup, optional metadata
                // migration, schema checks, spMergeNew, five merge procedures, content move,
                // spMergeEnd, then the final zeroed status.
                Task MergeProcess = new Task(() =>
                {
                    // The destination is backed up into a "respaldos" folder under the index
                    // location before anything changes. A backup failure stops the merge and is
                    // recorded under BACKUPSTORAGE.
                    try
                    {
                        // Hacemos el backup de la DB destino antes de iniciar el proceso
                        new BackupStorage.BackupStorage().backupProcess(indexDestination,
                            result,
                            Path.Combine(indexDirectory, "respaldos"), true, true);


                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, exc.Message
                            , this);
                        SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + exc.Message,
                       Semaphore.BACKUPSTORAGE, result);
                        return;
                    }

                    // Verifica si el proceso de migración incluye los metadatos en la base de datos
                    if (includeMetadata)
                    {
                        try
                        {
                            // Connection strings for both companies are set up before the
                            // migration repository is created.
                            new IWCSQLStorage.Storage();
                            ConnectionRepository ConnectionRepo = new ConnectionRepository();
                            ConnectionRepo.initConnStrCompany(indexSource);
                            ConnectionRepo.initConnStrCompany(indexDestination);

                            MigrateRepository Migrate = new MigrateRepository(indexSource);
                            Migrate.startMigrateRestore(indexDirectory, indexSource, guidMigratiom, true);

                            int migrateState = 0;
                            // Polls migration progress repeatedly, with no pause, until it reaches
                            // 100. A value of -1 ends the merge with an error status.
                            while ((migrateState = Migrate.getProgressMigrate(guidMigratiom)) < 100)
                            {
                                if (migrateState == -1)
                                {
                                    ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, "Error en el proceso de migración", 
                                        this);

                                    SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + "Error en el el proceso de migración",
                                    Semaphore.MERGE, result);
                                    return;
                                }
                            }
                            // Procedimiento almacenado para actualizar progreso ejecutado al final
                            // del proceso de migración.

                            execMergeSP(result, "SPUpdProgress", 20, "Migración por merge") ;

                        }
                        catch (Exception exc)
                        {
                            ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, exc.Message
                                , this);
                            SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + exc.Message,
                        Semaphore.SCHEMAS, result);
                            return;
                        }

                    }

                    //Validar que en el sistema destino se tengan los últimos esquemas de bases de datos
                    var lvSchemaDestDB = new SchemaRepository(indexDestination);
                    // The destination must already report current schemas. It is never updated
                    // here, only the source is.
                    if (!lvSchemaDestDB.isLastVersionSchemas(indexDestination))
                    {
                        ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name,
                            "La base de datos destino no contiene los últimos esquemas de base de datos", this);
                        SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + "La base de datos destino no contiene los últimos esquemas de base de datos",
                            Semaphore.MERGE, result);
                        return;
                    }

                    //Se valida si existen nuevos esquemas para actualizar en la base de datos fuente y se actualiza el check
                    //en caso contrario se debe actualizar la fuente
                    if (!lvSchemaDestDB.isLastVersionSchemas(indexSource))
                    {
                        try
                        {
                            // updateSchemaDB looks up databases by its guid argument, so this
                            // updates the source schemas even though the repository was built for
                            // the destination.
                            if (!lvSchemaDestDB.updateSchemaDB(indexSource, guidUpdateSchema, false))
                            {
                                ErrorHandling.LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name,
                                    "Error al actualizar esquemas de la base de datos fuente", this);
                                SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + "Error al actualizar esquemas de la base de datos fuente",
                                    Semaphore.SCHEMAS, result);
                                execMergeSP(result, "SPUpdProgress", -1, "Error") ;
                                return;
                            }
                            // Procedimiento almacenado para actualizar progreso 
                            execMergeSP(result, "SPUpdProgress", 20, "Actualización de esquemas por merge");
                        } catch (Exception exc)
                        {
                            ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, exc.Message, this);
                            SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + exc.Message, 
                                                                            Semaphore.SCHEMAS, result);
                            return;
                        }
                    }


                    #region Migracion de datos fuente a destino

                    // PASO 1
                    if (execMergeSP(result, "spMergeNew", guidMigratiom, indexSource, indexDestination) == 0)
                    {
                        // A 0 from spMergeNew stops the merge before any merge procedure has run,
                        // and no restore is attempted.
                        SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||"
                            + "Falló la ejecución del Stored Procedure spMergeNew",
                            Semaphore.MERGE, result);
                        execMergeSP(result, "SPUpdProgress", -1, "Error");
                        return;
                    }

                    // PASO 2
                    var spList = new List<string>();

                    // These five procedures run in this fixed order, each with indexSource and the
                    // process guid.
                    spList.Add("spMergeGetDocuments");
                    spList.Add("spMergeApplyBussinesRules");
                    spList.Add("spMergeAddNewDocs");
                    spList.Add("spMergeOverWriteDocs");
                    spList.Add("spMergeAppendExp");

                    foreach (var sp in spList)
                    {


                        // A 0 from any of them first restores the destination from the backup
                        // taken at the start. It then records the failed procedure's name in the
                        // status and reports -1 progress.
                        if (execMergeSP(indexSource, result, sp) == 0)
                        {
                            restoreOnMergeError(indexDestination, indexDirectory, result) ;

                            // Registrar posible Causa de problema
                            ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name,
                                "Falló la ejecución del Stored Procedure " + sp, this);
                            // Status Error
                            SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||"
                                + "Falló la ejecución del Stored Procedure " + sp,
                                Semaphore.MERGE, result);
                            execMergeSP(result, "SPUpdProgress", -1, "Error");
                            return;
                        }
                    }

                    // PASO 3 - Mover los documentos del directorio fuente den el File system al directorio destino en el File System

                    IMergeContent merge = new MergeContent();
                    // A failed content move records an error status and -1 progress and stops
                    // before spMergeEnd. The destination is not restored from backup at this
                    // point.
                    if (!merge.moveContentDoc(indexDestination, indexSource, result, StorageType.SumDirs) )
                    {
                        ErrorHandling.LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "Error al mover los documentos del fuente al destino",
                            this);
                        SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + "Error al mover los documentos del fuente al destino",
                            Semaphore.MERGE, result);
                        execMergeSP(result, "SPUpdProgress", -1, "Error");
                        return;
                    }
                    // PASO 4
                    // Este paso deja el proceso con la fuente con la info migrada y listo, ya prácticamente limpio
                    execMergeSP(indexSource, result, "spMergeEnd");
                    #endregion
                    // PASO FINAL - Terminar el proceso del MERGE

                    SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||",
                        Semaphore.MERGE, result);
                });
                // This runs only when the task faults with an exception that the step handlers did
                // not catch. It records the inner exception's message and -1 progress. Steps that
                // handle their error and return do not fault the task.
                MergeProcess.ContinueWith(t =>
                {
                    SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + t.Exception.InnerException.Message,
                        Semaphore.MERGE, result);
                    execMergeSP(result, "SPUpdProgress", -1, "Error");
                }, TaskContinuationOptions.OnlyOnFaulted);
                // The task is started and not awaited, so the guid is returned while the merge is
                // still running.
                MergeProcess.Start();;
            }
            catch (Exception exc)
            {
                // Errors in the synchronous part, such as loading the session, are logged, written
                // to the status and passed to HandleError. If HandleError returns, the guid is
                // still returned.
                ErrorHandling.LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, exc.Message, this);
                SemaphoreDictionary.setValueDictionaryProcess(indexSource, "0" + "|" + "0" + "|" + "0" + "|||" + exc.Message,
                    Semaphore.MERGE, result);
                // Write log to DSLErrorHandler
                DSLErrorHandler.HandleError(exc, MethodInfo.GetCurrentMethod().Name);
            }

            return result;
        }


    }
}
