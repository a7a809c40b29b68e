/*
 * Associates documents with application references, removes metadata and references, and stores
 * per-document status records. The reference methods share one pattern: load or receive the
 * session, call the semaphore check for the company and a fresh process GUID, do the work through
 * repositories or stored procedures, then write a pipe-separated status string to the process
 * dictionary. On failure they record a status carrying the exception message and pass the
 * exception to DSLErrorHandler.HandleError. SetReferencesInBulk can also resolve document GUIDs
 * through an index search first, and it publishes progress after each stored reference. The status
 * methods construct DocumentStatus values and persist or read them through
 * DocumentStatusRepository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSLCommon;
using DSLCommon.Entities;
using DSLCommon.semaphore;
using StorageBaseEntities;
using SaciEntities.Sessions.Etc;
using SaciEntities.Security;
using Newtonsoft.Json;
using SQLStorage.Repository.Metadata;
using SQLStorage.Repository.StoredProc;
using SQLStorage.Repository.Index;
using SQLStorage.Repository.Document;
using DigitalStorageRepository.Parameters.Index;
using DigitalStorageRepository.Parameters.Metadata;
using StorageInterface;

namespace SQLStorage
{
    public partial class Storage : DigitalStorageBase
    {
        #region IDSHandler Members

        /// <summary>
        /// Per-item failures (lookup misses, stored-procedure errors) are logged and that item is
        /// skipped, so the loop continues. Only failures outside the item loop, such as the
        /// semaphore check or reading configuration, reach the outer catch and produce the error
        /// status.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetReferencesInBulk(ObSession obSession, List<MetadataDocumentRefs> references, string term, string processGuid)
        {
            // Controla el semaforo
            string limit = "";

            // These locals hold the progress fields that are joined into the pipe-separated info
            // string after each stored reference.
            string actual = "";

            string percentage = "";

            string concept = "";

            string typeProcess = "";

            string info = "";

            try
            {
                string indexLocationPath =
                    this._config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

                  // Runs before any reference is written; an exception raised here skips the whole
                  // loop and goes to the outer catch.
                  DSLCommon.semaphore.ProviderDictionary.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);
               


                int actualCount = 0;

                foreach (MetadataDocumentRefs metadarefs in references)
                {
                    StorageBaseEntities.DocumentMetaData DocumentMetadata = new StorageBaseEntities.DocumentMetaData(obSession.ControlTagSaci.GuidDSL);

                    if (DocumentMetadata != null)
                    {
                        try
                        {
                            // With a non-empty term, each reference's Guid is treated as a value
                            // of that index field and is replaced by the GuidDocument found in the
                            // index. With a null or empty term, the Guid is used as given.
                            if (term != null && !term.Equals(""))
                            {
                                // Only "guid" and "uuid" are mapped; any other term is used as the
                                // field name unchanged. Because term is overwritten, later
                                // iterations see the mapped name, which the switch leaves as it
                                // is.
                                switch (term)
                                {
                                    case "guid":
                                        term = "GuidDocument";
                                        break;
                                    case "uuid":
                                        term = "UUID";
                                        break;
                                }

                                _queryViewRowsRepository = new QueryViewerRowsRepository(obSession.ControlTagSaci.GuidDSL);

                                // Example: term "uuid" and Guid "abc" give the keyword "UUID:abc".
                                var searchParameters = new SearchDocumentMultiReturnParameter()
                                {
                                    IndexName = obSession.ControlTagSaci.GuidDSL,
                                    Keyword = term + ":" + metadarefs.Guid,
                                    SortKeyword = "",
                                    SortReverse = false
                                };

                                var view = _queryViewRowsRepository.GetResult<SearchDocumentMultiReturnParameter>(searchParameters);
                                // No match raises error 12102. The inner catch logs it and the
                                // reference is not stored or counted.
                                if (view.rows.Count == 0)
                                    throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12102").SaciMessage, "12102", new Exception("12102"));

                                // Every returned row overwrites metadarefs.Guid, so with several
                                // matches the last row wins. A row without a GuidDocument term
                                // sets Guid to null, because FirstOrDefault returns null.
                                foreach (string doc in view.rows)
                                {

                                    List<IndexTerm> terms = JsonConvert.DeserializeObject<List<IndexTerm>>(doc);

                                    var guid = string.Empty;
                                    if (terms != null)
                                    {
                                        guid = terms.Where(s => s.Name.Equals("GuidDocument")).Select(f => f.Value).FirstOrDefault();
                                        metadarefs.Guid = guid;
                                    }

                                }

                            }

                            // guidRelacionado and guidDocument both take the resolved document
                            // GUID, and guidPertence takes the reference's own GUID.
                            var entity = new DocumentRefGeneric()
                            {
                                guidRelacionado = metadarefs.Guid,
                                guidPertence = metadarefs.Reference.Guid,
                                guidDocument = metadarefs.Guid,
                                applicationType = metadarefs.Reference.ApplicationType.ToString(),
                                comment = metadarefs.Reference.Comment
                            };

                            // A new StoredProcOperations is created for each item, so this handler
                            // is attached to that instance only. If the fail event fires during
                            // Create, the handler throws error 12109.
                            this._storedProcOps = new StoredProcOperations(obSession.ControlTagSaci.GuidDSL);
                            this._storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                            {
                                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage,
                                    "12109", new Exception("12109"));
                            };
                            this._storedProcOps.Create(entity);

                            // Counts only references that reached this point; skipped items do not
                            // advance the progress.
                            actualCount++;

                            if (!string.IsNullOrEmpty(processGuid))
                            {
                                string key = obSession.ControlTagSaci.GuidDSL + ":" + processGuid;

                                limit = references.Count.ToString();

                                actual = actualCount.ToString();

                                // Truncating percentage. Example: 3 of 7 gives (int)(0.4286 × 100)
                                // = 42, producing info "7|3|42|Asociando términos|ASOCIACION|".
                                percentage = ((int)(((double)actualCount / (double)references.Count) * 100)).ToString();

                                concept = "Asociando términos";

                                typeProcess = "ASOCIACION";

                                info = limit + "|" + actual + "|" + percentage + "|" + concept + "|" + typeProcess + "|";

                                // Progress is published only when the caller supplied a
                                // processGuid.
                                ProviderDictionary.setValueDictionaryProcess(obSession.ControlTagSaci.GuidDSL, info, DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);

                            }
                        }
                        catch (Exception e)
                        {
                            DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        }
                    }

                }

                // Written after the loop, even when some items failed and were only logged.
                ProviderDictionary.setValueDictionaryProcess(obSession.ControlTagSaci.GuidDSL, "0|0|0|||", DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);

            }
            catch (Exception e)
            {

                string key = obSession.ControlTagSaci.GuidDSL + ":" + processGuid;


                string errorInfo = e.Message;

                // Strips characters that would break the status format: '|' is the field
                // separator, and ':' and ';' are also replaced. Example: "a|b:c;d" becomes "a
                // b.c,d".
                errorInfo = errorInfo.Replace('|', ' ');
                errorInfo = errorInfo.Replace(':', '.');
                errorInfo = errorInfo.Replace(';', ',');


                // The error status starts with "1" and carries the cleaned message in the last
                // field.
                ProviderDictionary.setValueDictionaryProcess(obSession.ControlTagSaci.GuidDSL, "1|0|0|||" + errorInfo, DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);

                DSLErrorHandler.HandleError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Associates each document of the list with its application reference
        /// </summary>
        /// <param name="guidSession">string.-Guid of session</param>
        /// <param name="references">List of documents with the reference to associate</param>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetReferences(string guidSession, List<MetadataDocumentRefs> references)
        {
            // Each call gets its own process GUID for the semaphore and status entries, so callers
            // cannot follow progress.
            string processGuid = Guid.NewGuid().ToString();

            string guidCompany = string.Empty;

            try
            {
                // With a null or empty session GUID, nothing is stored and no status is written.
                if (!string.IsNullOrEmpty(guidSession))
                {
                    //-------------Loads Session------------------
                    ObSession Session = this.SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                    guidCompany = Session.ControlTagSaci.GuidDSL;
                    ProviderDictionary.canProcessProviderException(guidCompany, DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);
                    


                    // Unlike the bulk variant, this loop has no per-item catch. The first failure
                    // ends the loop, leaving earlier references stored and later ones unprocessed.
                    // guidDocument is not set on these entities.
                    foreach (var mref in references)
                    {
                        var entity = new DocumentRefGeneric()
                        {
                            guidRelacionado = mref.Guid,
                            guidPertence = mref.Reference.Guid,
                            applicationType = mref.Reference.ApplicationType.ToString(),
                            comment = mref.Reference.Comment
                        };
                        // A fresh StoredProcOperations is created per reference; its fail handler
                        // throws error 12109 if the event fires during Create.
                        _storedProcOps = new StoredProcOperations(Session.ControlTagSaci.GuidDSL);
                        _storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                        {
                            throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage,
                                "12109", new Exception("12109"));
                        };
                        _storedProcOps.Create(entity);
                    }
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);

                }
            }
            catch (Exception e)
            {
                // guidCompany is still empty here if the session failed to load, so the status is
                // keyed by an empty company.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + e.Message, DSLCommon.semaphore.ProviderProcess.PROCESS_DATA, processGuid);

                DSLErrorHandler.HandleError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void RemoveMetadataApps(string guidSession, List<string> guidDocuments, MetadataAppType type)
        {
            // Each document is processed by a separate call, with its own process GUID, session
            // load and semaphore check.
            foreach (var d in guidDocuments)
            {
                RemoveMetadataApp(guidSession, d, type);
            }
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]

        public override void RemoveMetadataApp(string guidSession, string guidDocument, MetadataAppType type)
        {
            string processGuid = Guid.NewGuid().ToString();
            string guidCompany = string.Empty;
            try
            {
                // Called before the session is loaded; its return value is discarded. Any
                // exception it raises reaches the catch while guidCompany is still empty.
                DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                //-------------Loads Session------------------
                ObSession Session = this.SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                guidCompany = Session.ControlTagSaci.GuidDSL;
                Guid.NewGuid();
                // This path uses the REMOVE_DATA process slot, not PROCESS_DATA.
                DSLCommon.semaphore.ProviderDictionary.canProcessProviderException(guidCompany, DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);

                var repository = new UpdMetadataRepository(Session.ControlTagSaci.GuidDSL);
                var parameter = new MetadataAppParameter()
                {
                    GuidDocument = guidDocument,
                    MetadataType = type
                };

                // The update repository receives the document GUID and metadata type; its result
                // is not used.
                repository.GetResult(parameter);

                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);
            }
            catch (Exception e)
            {
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + e.Message, DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);

                DSLErrorHandler.HandleError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void RemoveAllReferencesByApplication(string guidSession, MetadataDocumentRefApplicationType appType)
        {
            // Removes the given application's references from every document whose index records
            // that application type.
            string processGuid = Guid.NewGuid().ToString();
            string guidCompany = string.Empty;
            try
            {
                //-------------Loads Session------------------
                ObSession Session = this.SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                guidCompany = Session.ControlTagSaci.GuidDSL;
                DSLCommon.semaphore.ProviderDictionary.canProcessProviderException(guidCompany, DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);

                // This query gets every document that has references for the app that the user is trying to remove.
                string query = "\"" + "appTypeReference:" + appType.ToString() + "\"";
                // Each row is passed to GetMetadata, so rows are expected in the form that method
                // reads.
                foreach (var doc in SearchDocumentAll(Session.ControlTagSaci.GuidDSL, query).rows)
                {
                    // Per-document failures are logged and the loop moves on, so one bad document
                    // does not stop the rest.
                    try
                    {

                        StorageBaseEntities.DocumentMetaData DocumentMetadata = new StorageBaseEntities.DocumentMetaData(Session.ControlTagSaci.GuidDSL);
                        // Load, remove, then save: SetMetadata writes back the metadata loaded by
                        // GetMetadata after the removal.
                        DocumentMetadata.GetMetadata(doc);
                        DocumentMetadata.RemoveReferenceByAppType(new MetadataDocumentRef() { ApplicationType = appType });
                        DocumentMetadata.SetMetadata();
                    }
                    catch (Exception e)
                    {
                        DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }

                }

                DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);
            }
            catch (Exception e)
            {
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + e.Message, DSLCommon.semaphore.ProviderProcess.REMOVE_DATA, processGuid);

                DSLErrorHandler.HandleError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        #region DocumentStatus
        /// <summary>
        /// Persists an error status for one document. GuidDocument must parse as a GUID, because
        /// Guid.Parse throws on its default empty value. With a null ex, the record has no error
        /// code or message.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SaveUpdateDocumentStatusError(DSLCommon.ExceptionDSL ex, string GuidCompany = "", string GuidDocument = "", string type = "")
        {

            StorageBaseEntities.DocumentStatus status;
            status = new StorageBaseEntities.DocumentStatus();
            status.DocumentGuid = Guid.Parse(GuidDocument);
            if (ex != null)
            {
                status.iError = ex.CodeError;
                status.ErrorMessage = ex.Message;
            }
            DocumentStatusRepository repStatus = new DocumentStatusRepository(GuidCompany);
            // type is passed through to the repository's Add.
            repStatus.Add<StorageBaseEntities.DocumentStatus>(status, type);
        }
        /// <summary>
        /// obtiene un mensaje de eror de proceso de ste
        /// </summary>
        /// <param name="GuidCompany"></param>
        /// <param name="GuidDocument"></param>
        /// <returns></returns>
        /// 
        public override StorageBaseEntities.DocumentStatus GetDocumentStatusError(string GuidCompany = "", string GuidDocument = "")
        {
           // The local object is used only to parse the GUID; it is then replaced by whatever the
           // repository returns for that GUID.
           StorageBaseEntities.DocumentStatus status;
            status = new StorageBaseEntities.DocumentStatus();
            status.DocumentGuid = Guid.Parse(GuidDocument);
            status = new DocumentStatusRepository(GuidCompany).GetResult(new DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter { GuidDoc = status.DocumentGuid });
            return status;
        }
        /// <summary>
        /// Builds an in-memory status with a random document GUID, error code "0" and an empty
        /// message. Nothing is persisted.
        /// </summary>
        public override StorageBaseEntities.DocumentStatus GetDocumentStatusEmpty()
        {
            StorageBaseEntities.DocumentStatus status;
            status = new StorageBaseEntities.DocumentStatus();
            status.DocumentGuid = Guid.NewGuid();
            status.iError = "0";
            status.ErrorMessage = "";
            return status;
        }
        
        /// <summary>
        /// Stores the caller's status unchanged, unlike SaveUpdateDocumentStatusError, which builds
        /// it from an exception.
        /// </summary>
        public override void SaveUpdateDocumentStatus(string guidCompany, StorageBaseEntities.DocumentStatus status, string type = "")
        {
            DocumentStatusRepository repStatus = new DocumentStatusRepository(guidCompany);
            repStatus.Add<StorageBaseEntities.DocumentStatus>(status, type);
        }
        #endregion
    }
}
