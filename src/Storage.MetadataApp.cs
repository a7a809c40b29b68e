/*
 * Reads and writes per-document application metadata, payroll extras and document references for
 * the SQL storage, as one part of the partial Storage class. Session variants load the session
 * with SessionLoad and take the company DSL guid from ControlTagSaci.GuidDSL; the WOSession
 * variants take that guid straight from the caller. Writes that report through ProviderDictionary
 * first call canProcessProviderException with a queuing key, then record a pipe-separated status
 * laid out as references|imported|percentage|status|process|message, ending with "0|0|0|||" on
 * success or that prefix plus the exception text on failure. Errors go to DSLErrorHandler, after
 * which most methods fall back to a default result. Several methods overwrite shared repository
 * fields (_metadataRepository, _storedProcOps, _queryViewRowsRepository) on each call.
 */
namespace SQLStorage
{
    #region Refs

    using DigitalStorageRepository.Parameters.Metadata;
    using DSLCommon;
    using DSLCommon.Entities;
    using DSLCommon.Utilities;
    using DSLCommon.semaphore;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using SaciEntities.Security;
    using SaciEntities.Sessions.Etc;
    using SaciLog;
    using SQLStorage.Entities;
    using MetadataDocument = SQLStorage.Entities.MetadataDocument;
    using SQLStorage.Repository.Declaracion;
    using SQLStorage.Repository.Index;
    using SQLStorage.Repository.Metadata;
    using SQLStorage.Repository.Parameters;
    using SQLStorage.Repository.StoredProc;
    using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
    using StorageBaseEntities;
    using StorageInterface;
    using System;
    using Convert = System.Convert;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using UtilsExtensions;
    using DigitalStorageRepository.Parameters.Index;
    using IWCSQLStorage.Repository;
    #endregion
    /// <summary>
    /// SQL based digital storage
    /// </summary>
    public partial class Storage : DigitalStorageBase
    {
        /// <summary>
        /// Get metadata payroll
        /// </summary>
        /// <param name="guidSession">Session Id</param>
        /// <param name="guidDocument">Document guid</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override AdditionalNominas GetMetadataAppNominas(string guidSession, string guidDocument)
        {
            // Starts as an empty object whose Period is 0; that zero is the marker checked at the
            // end, so if no row sets Period, or an error is handled before it is set, the caller
            // gets null instead of this object.
            AdditionalNominas additionalNominas = new AdditionalNominas();
            try
            {
                // SessionLoad resolves the session; the company index to search is then taken from
                // its ControlTagSaci.GuidDSL rather than from a parameter.
                ObSession ob = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // The keyword is quoted as one term, e.g. guidDocument abc-123 becomes
                // "guid:abc-123" with the double quotes included, so the search matches that
                // document guid.
                string keywordfilter = "\"guid:" + guidDocument.ToString() + "\"";

                // Built as a SearchDocumentMultipleValuesParameter but held and passed as
                // SearchDocumentMultiReturnParameter, the type GetResult is called with; it
                // searches the company's own index with no sort keyword and paging of (0, 50).
                SearchDocumentMultiReturnParameter SearchParams = new SearchDocumentMultipleValuesParameter
                {
                    IndexName = ob.ControlTagSaci.GuidDSL,
                    Keyword = keywordfilter,
                    SortKeyword = "",
                    SortReverse = false,
                    PagingParam = new Paging(0, 50)
                };

                // Overwrites the loaded session's CompanyGuid with the DSL guid before the query
                // runs, the same assignment GetMetadata makes.
                ob.CompanyGuid = ob.ControlTagSaci.GuidDSL;


                // Each entry in rows is a JSON string holding a list of IndexTerm name/value pairs
                // for one matching document.
                var adicionalesNominas = new QueryViewerRowsRepository(ob.ControlTagSaci.GuidDSL).GetResult<SearchDocumentMultiReturnParameter>(SearchParams);
                // Every row is applied to the same result object, so when several rows match,
                // later rows overwrite fields set by earlier ones and the last value of each name
                // wins.
                foreach (string adicionalNomina in adicionalesNominas.rows)
                {
                    // DeserializeObject returns null for a JSON null row, which the else branch
                    // below handles; malformed JSON throws and goes to the catch.
                    List<IndexTerm> listOfAdd = JsonConvert.DeserializeObject<List<IndexTerm>>(adicionalNomina);
                    if (listOfAdd != null)
                    {
                        foreach (IndexTerm prop in listOfAdd)
                        {
                            // Names not listed in the switch are ignored; names are matched
                            // exactly, including case, as with "TotalPayRoll".
                            switch (prop.Name)
                            {
                                case "StartPeriodDate":
                                    // Ticks are stored as a decimal string and an empty value is
                                    // mapped to "0", giving DateTime.MinValue. For example Value
                                    // "0" or "" both give ticks 0, while a non-numeric value makes
                                    // Convert.ToInt64 throw FormatException and ends the whole
                                    // read in the catch.
                                    long tickST = Convert.ToInt64(prop.Value == "" ? "0" : prop.Value);
                                    DateTime st = new DateTime(tickST);
                                    additionalNominas.StartPeriodDate = st;
                                    break;
                                case "EndPeriodDate":
                                    // Same tick conversion as StartPeriodDate, with the same
                                    // empty-to-zero rule.
                                    var tickED = Convert.ToInt64(prop.Value == "" ? "0" : prop.Value);
                                    DateTime ed = new DateTime(tickED);
                                    additionalNominas.EndPeriodDate = ed;
                                    break;
                                case "Period":
                                    // A Period of 0, whether stored or from an empty value, makes
                                    // the method return null at the end even if other fields were
                                    // filled.
                                    additionalNominas.Period = Convert.ToInt32(prop.Value == "" ? "0" : prop.Value);
                                    break;
                                case "Year":
                                    additionalNominas.Year = Convert.ToInt32(prop.Value == "" ? "0" : prop.Value);
                                    break;
                                case "TotalPayRoll":
                                    additionalNominas.TotalPayroll = Convert.ToDouble(prop.Value == "" ? "0" : prop.Value);
                                    break;
                                case "SalaryType":
                                    // Copied as stored, with no empty-to-zero mapping.
                                    additionalNominas.SalaryType = prop.Value;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Error 12108 is raised for a row that deserializes to null; it is thrown
                        // inside the try, so it reaches the catch below like any other failure.
                        throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12108").SaciMessage, "12108", new Exception("12108"));
                    }
                }
            }
            catch (Exception ex)
            {
                // If HandleError returns instead of throwing, control continues to the Period
                // check with whatever fields were set before the failure.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }

            if(additionalNominas.Period == 0)
            {
                return null;
            }
                return additionalNominas;

        }

        /// <summary>
        /// Get document metada data and format it with applications
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="guidDocument">File guid</param>
        /// <returns>Metadata</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override Metadata GetMetadata(string guidSession, string guidDocument)
        {
            // Returned only when HandleError returns after an exception; on success the result
            // comes from MetadataDocument instead.
            Metadata metadataRetrieved = new Metadata();
            try
            {

                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // CompanyGuid is set from the DSL guid so that the connection setup and the
                // MetadataDocument below both use the session's company.
                obSession.CompanyGuid = obSession.ControlTagSaci.GuidDSL;
                // The company connection string is initialized before MetadataDocument is created,
                // so the query runs against that company's database.
                new ConnectionRepository().initConnStrCompany(obSession.CompanyGuid);

                MetadataDocument metadataDocument = new MetadataDocument(obSession.CompanyGuid);
                return metadataDocument.GetMetadata(guidDocument);
            }
            catch(Exception ex)
            {
                // The failure is logged as Critical with the method name and exception message
                // joined by "|" before being handed to the error handler.
                SaciLog.Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "|" + ex.Message, "Exception", 0, 1, TraceEventType.Critical, "Storage", null));
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return metadataRetrieved;
        }

        /// <summary>
        /// Get document metada data and format it with applications  without session 
        /// </summary>
        /// <param name="guidDSL">guidDSL id</param>
        /// <param name="guidDocument">File guid</param>
        /// <returns>Metadata</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override Metadata GetMetadataWOSession(string guidDSL, string guidDocument)
        {
            // Returned only when an exception is handled without being rethrown.
            Metadata metadataRetrieved = new Metadata();
            try
            {

                // No session is loaded; the caller's guidDSL selects the company directly.
                MetadataDocument metadataDocument = new MetadataDocument(guidDSL);
                return metadataDocument.GetMetadata(guidDocument);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return metadataRetrieved;
        }



        /// <summary>
        /// Get metada by guid
        /// </summary>
        /// <param name="guidDSL">guidDSL id</param>
        /// <param name="guidDocument">File guid</param>
        /// <param name="type">App type</param>
        /// <returns>App data</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetMetadataAppWOSession(string guidDSL, string guidDocument, MetadataAppType type)
        {
            try
            {
                // The connection string for guidDSL is set up before the repository is built, so
                // the repository reads from that company's database.
                new ConnectionRepository().initConnStrCompany(guidDSL);
                // Assigns the shared _metadataRepository field, replacing whatever an earlier call
                // on this instance left there.
                _metadataRepository = new SQLStorage.Repository.Metadata.MetadaRepository(guidDSL);
                // The parameter carries only the app type and document guid; Value is left unset
                // because this is a read.
                MetadataAppParameter metadataParam = new MetadataAppParameter
                {
                    MetadataType = type,
                    GuidDocument = guidDocument
                };
                return _metadataRepository.GetResult(metadataParam);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }

            // Empty string is the failure result when HandleError returns.
            return string.Empty;
        }

        /// <summary>
        /// Set declaration data for a document
        /// </summary>
        /// <param name="DSLGuid">guidDSL id</param>
        /// <param name="GUIDDocuent">File guid</param>
        /// <param name="additionalMetadata">Declaration data</param>
        public override void setDoctoDigitalAditional(string DSLGuid,string GUIDDocuent, AdditionalDoctoDigital additionalMetadata)
        {
                // There is no try/catch in this method, so any failure from the repository or from
                // reading additionalMetadata propagates to the caller. The shared
                // _declaracionRepository field is replaced for the given DSL guid.
                _declaracionRepository = new SQLStorage.Repository.Declaracion.DeclaracionRepository(DSLGuid);
                InputDataDeclaracion _InputDataDeclaracion = new InputDataDeclaracion();
                _InputDataDeclaracion.guidDocument = GUIDDocuent;
                _InputDataDeclaracion.EmisionDateDeclaracion = additionalMetadata.EmisionDate;
                // An empty acknowledgment guid is stored as null, so "" and null are both saved as
                // null while any other value passes through unchanged; the XML acknowledgment on
                // the next line follows the same rule.
                _InputDataDeclaracion.pdfAcknowledgmentGuid = additionalMetadata.PdfAcknowledgmentGuid == string.Empty ? null : additionalMetadata.PdfAcknowledgmentGuid;
                _InputDataDeclaracion.xmlAcknowledgmentGuid = additionalMetadata.XmlAcknowledgmentGuid == string.Empty ? null : additionalMetadata.XmlAcknowledgmentGuid;
                _InputDataDeclaracion.operacionNum = additionalMetadata.OperationNum;
                _InputDataDeclaracion.periodDesc = additionalMetadata.PeriodDesc;
                _InputDataDeclaracion.fileName = additionalMetadata.FileName;
                // The declaration row is written in one call after all fields are copied.
                _declaracionRepository.createDeclaracion(_InputDataDeclaracion);
        }

        /// <summary>
        /// Get metada by guid
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="guidDocument">File guid</param>
        /// <param name="type">App type</param>
        /// <returns>App data</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetMetadataApp(string guidSession, string guidDocument, MetadataAppType type)
        {
            // Starts empty so that an exception handled without rethrow yields an empty string.
            string appReturn = string.Empty;
            try
            {
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // Connection setup for the session's company comes before the repository is
                // constructed, as in GetMetadataAppWOSession.
                new ConnectionRepository().initConnStrCompany(obSession.ControlTagSaci.GuidDSL);
                _metadataRepository = new MetadaRepository(obSession.ControlTagSaci.GuidDSL);
                MetadataAppParameter metadataParam = new MetadataAppParameter
                {
                    MetadataType = type,
                    GuidDocument = guidDocument
                };
                // A null from GetResult is turned into an empty string below, so the value this
                // method returns is never null.
                appReturn = _metadataRepository.GetResult(metadataParam);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            if (appReturn != null)
            {
                return appReturn;
            }
            return string.Empty;
        }

        /// <summary>
        /// Set App Nominas metadata
        /// </summary>
        /// <param name="guidSession">Session guid</param>
        /// <param name="guidDocument">document guid</param>
        /// <param name="value">metadata payroll</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetMetadataAppNominas(string guidSession, string guidDocument, AdditionalNominas value)
        {
            try
            {
                // A null value makes the call a no-op: no session is loaded and nothing is
                // written.
                if (value != null)
                {
                    ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                    // The update repository is bound to the session's company DSL guid.
                    UpdNomAditionalMetadata nomAditionalMetadata = new UpdNomAditionalMetadata(obSession.ControlTagSaci.GuidDSL);
                    // Only the document guid, the two period dates, Period, TotalPayroll and Year
                    // are copied into the write object; SalaryType, which GetMetadataAppNominas
                    // reads back, is not among them.
                    AdditionalNominasWDocGuid aditionalNominas = new AdditionalNominasWDocGuid
                    {
                        GuidDocument = guidDocument,
                        EndPeriodDate = value.EndPeriodDate,
                        StartPeriodDate = value.StartPeriodDate,
                        Period = value.Period,
                        TotalPayroll = value.TotalPayroll,
                        Year = value.Year
                    };
                    // GetResult is the call that performs the update.
                    nomAditionalMetadata.GetResult(aditionalNominas);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set metadata applications
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="apps">App obj</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetMetadataApps(string guidSession, List<MetadataAppObj> apps)
        {
            try
            {
                // Each item goes through SetMetadataApp with its own document guid, app type and
                // value, so every item loads the session again and gets its own queuing key and
                // status entries. A null list throws here and is sent to the handler.
                foreach (MetadataAppObj app in apps)
                {
                    // SetMetadataApp handles its own exceptions, so whether one failed item stops
                    // the rest depends on whether HandleError rethrows.
                    this.SetMetadataApp(guidSession, app.GuidDocument, app.DataApp.AppType, app.DataApp.Value);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set App metadata
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="guidDocument">File guid</param>
        /// <param name="type">App type</param>
        /// <param name="value">metadata</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetMetadataApp(string guidSession, string guidDocument, MetadataAppType type, string value)
        {
            // A fresh queuing key per call identifies this operation's entry in ProviderDictionary
            // for both the check and the final status.
            Guid queuingGuid = Guid.NewGuid();
            // Starts empty so the catch can still write a status if the failure happens before the
            // session's company is known.
            string guidCompany = string.Empty;
            try
            {
                // Null or empty values are skipped entirely: no session load and no status entry.
                if (!string.IsNullOrEmpty(value))
                {
                    GuidHandler.GetGuid(guidDocument);

                    ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                    guidCompany = obSession.ControlTagSaci.GuidDSL;
                    // canProcessProviderException is called with this company, the
                    // SetAdditionalData process and the queuing key before any update, and the
                    // status for the same key is written after the update or in the catch.
                    ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.SetAdditionalData, queuingGuid.ToString(), ProviderADD.None, null);
                    UpdMetadataRepository updateMetadataRepository = new UpdMetadataRepository(obSession.ControlTagSaci.GuidDSL);
                    MetadataAppParameter metadataParam = new MetadataAppParameter
                    {
                        GuidDocument = guidDocument,
                        MetadataType = type,
                        Value = value
                    };


                    updateMetadataRepository.GetResult(metadataParam);

                    // Success is recorded as "0|0|0|||": zero counts, empty status and process
                    // fields and an empty message slot.
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", ProviderProcess.SetAdditionalData, queuingGuid.ToString());
                }
            }
            catch (Exception ex)
            {
                // On failure the same prefix is written with the exception message in the last
                // field, e.g. "0|0|0|||Timeout" for a message "Timeout".
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.SetAdditionalData, queuingGuid.ToString());
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set App metadata
        /// </summary>
        /// <param name="guidDSL">guidDSL id</param>
        /// <param name="guidDocument">File guid</param>
        /// <param name="type">App type</param>
        /// <param name="value">metadata</param>
        public override void SetMetadataAppWOSession(string guidDSL, string guidDocument, MetadataAppType type, string value)
        {
            // Works like SetMetadataApp, but the company key is the caller's guidDSL, so no
            // session is loaded and the catch always has the company to write under.
            Guid queuingGuid = Guid.NewGuid();
            try
            {
                // Empty values are ignored with no status written.
                if (!string.IsNullOrEmpty(value))
                {
                    GuidHandler.GetGuid(guidDocument);

                    ProviderDictionary.canProcessProviderException(guidDSL, ProviderProcess.SetAdditionalData, queuingGuid.ToString(), ProviderADD.None, null);
                    UpdMetadataRepository updateMetadataRepository = new UpdMetadataRepository(guidDSL);
                    MetadataAppParameter metadataParam = new MetadataAppParameter
                    {
                        GuidDocument = guidDocument,
                        MetadataType = type,
                        Value = value
                    };
                    updateMetadataRepository.GetResult(metadataParam);

                    ProviderDictionary.setValueDictionaryProcess(guidDSL, "0|0|0|||", ProviderProcess.SetAdditionalData, queuingGuid.ToString());
                }
            }
            catch (Exception ex)
            {
                ProviderDictionary.setValueDictionaryProcess(guidDSL, "0|0|0|||" + ex.Message, ProviderProcess.SetAdditionalData, queuingGuid.ToString());
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set Reference for given document
        /// </summary>
        /// <param name="guidDSL">guidDSL id</param>
        /// <param name="guidDocument">Document id</param>
        /// <param name="reference">Reference a set</param>
        /// <param name="forceSetReference">Force the reference</param>
        public override void SetReferenceWOSession(string guidDSL, string guidDocument, MetadataDocumentRef reference, int forceSetReference = 0)
        {
            // The queuing key is kept as a string since every ProviderDictionary call here takes
            // it in that form.
            string queuingGuid = Guid.NewGuid().ToString();
            string guidCompany = string.Empty;
            try
            {
                // A null or empty document guid ends the call with no status written and no
                // exception.
                if (!string.IsNullOrEmpty(guidDocument))
                {
                    // The parsed guid is needed as a Guid for DocumentMetaData, while the
                    // reference row keeps the string form.
                    Guid guidDoc = GuidHandler.GetGuid(guidDocument);
                    guidCompany = guidDSL;
                    ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.SetReferenceProvider, queuingGuid, ProviderADD.None, null);

                    // DocumentMetaData is built from the document guid and company before the
                    // reference is created.
                    DocumentMetaData documentMetadata = new DocumentMetaData(guidDoc, guidDSL);
                    if (documentMetadata != null)
                    {

                        DocumentRefGeneric documentReference;

                        // Only a value of exactly 1 adds forceTypeExp "ValidationResult"; any
                        // other value, including 0 and 2, takes the else branch, though the value
                        // itself is still passed in forceSetReference.
                        if (forceSetReference == 1)
                        {
                            // The caller's reference guid becomes guidRelacionado and the document
                            // being updated becomes guidPertence; ApplicationType is stored by its
                            // enum name through ToString.
                            documentReference = new DocumentRefGeneric
                            {
                                guidRelacionado = reference.Guid,
                                guidPertence = guidDocument,
                                applicationType = reference.ApplicationType.ToString(),
                                comment = reference.Comment,
                                forceSetReference = forceSetReference,
                                forceTypeExp = "ValidationResult"
                            };
                        }
                        else
                        {
                            documentReference = new DocumentRefGeneric
                            {
                                guidRelacionado = reference.Guid,
                                guidPertence = guidDocument,
                                applicationType = reference.ApplicationType.ToString(),
                                comment = reference.Comment,
                                forceSetReference = forceSetReference
                            };
                        }




                        // A new StoredProcOperations replaces the shared field, so the failure
                        // handler below is the only one attached to this instance.
                        this._storedProcOps = new StoredProcOperations(guidDSL);
                        // A stored-procedure failure reported through this event is turned into
                        // error 12109; if the event is raised during Create, the exception leaves
                        // Create and reaches the catch below, skipping the success status.
                        _storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                        {
                            throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109"));
                        };

                        _storedProcOps.Create(documentReference);
                        ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", ProviderProcess.SetReferenceProvider, queuingGuid);
                    }
                    else
                    {
                        string msg = "0|0|0|||Error - 12109";
                        ProviderDictionary.setValueDictionaryProcess(guidCompany, msg, ProviderProcess.SetReferenceProvider, queuingGuid);
                        throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a 12109 thrown from the event handler, overwrites the
                // status for this queuing key with the message appended.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.SetReferenceProvider, queuingGuid);
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set Reference for given document
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="guidDocument">Document id</param>
        /// <param name="reference">Reference a set</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetReference(string guidSession, string guidDocument, MetadataDocumentRef reference)
        {
            // Same flow as SetReferenceWOSession without the force options, with the company taken
            // from the session.
            string queuingGuid = Guid.NewGuid().ToString();
            string guidCompany = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(guidDocument))
                {
                    // The document guid is parsed before the session is loaded, so a failure there
                    // happens while guidCompany is still empty.
                    Guid guidDoc = GuidHandler.GetGuid(guidDocument);
                    ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                    guidCompany = obSession.ControlTagSaci.GuidDSL;
                    ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.SetReferenceProvider, queuingGuid, ProviderADD.None, null);

                    DocumentMetaData documentMetadata = new DocumentMetaData(guidDoc, obSession.ControlTagSaci.GuidDSL);
                    if (documentMetadata != null)
                    {
                        // The mapping matches SetReferenceWOSession: the reference guid is
                        // guidRelacionado and this document is guidPertence. No forceSetReference
                        // is set.
                        DocumentRefGeneric documentReference = new DocumentRefGeneric
                        {
                            guidRelacionado = reference.Guid,
                            guidPertence = guidDocument,
                            applicationType = reference.ApplicationType.ToString(),
                            comment = reference.Comment
                        };
                        // A fresh instance per call, with one 12109 handler attached.
                        this._storedProcOps = new StoredProcOperations(obSession.ControlTagSaci.GuidDSL);
                        _storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                        {
                            throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109"));
                        };
                        _storedProcOps.Create(documentReference);
                        ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", ProviderProcess.SetReferenceProvider, queuingGuid);
                    }
                    else
                    {
                        string msg = "0|0|0|||Error - 12109";
                        ProviderDictionary.setValueDictionaryProcess(guidCompany, msg, ProviderProcess.SetReferenceProvider, queuingGuid);
                        throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Writes the failure status under this call's queuing key.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.SetReferenceProvider, queuingGuid);
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Set Reference by asociated term
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="references">Document references</param>
        /// <param name="term">asociated term</param>
        /// <returns>Process guid</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string SetReferencesByTerm(string guidSession, List<MetadataDocumentRefs> references, string term)
        {
            // A null or empty session guid returns "" without loading anything or starting work.
            if (!string.IsNullOrEmpty(guidSession))
            {
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                // This key is passed to SetReferencesInBulk as its process key and returned to the
                // caller, who can use it to look up the status entry.
                Guid queuingGuid = Guid.NewGuid();
                string guidCompany = obSession.ControlTagSaci.GuidDSL;
                ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.SetReferenceProvider, queuingGuid.ToString(), ProviderADD.None, null);
                // references.Count is read before the try, so a null list throws here and is not
                // caught by this method.
                string szReferences = references.Count.ToString();
                string szImportedRefs = "0";
                string szPercentage = "0";
                string szStatus = "Asociando";
                string szProcess = "ASOCIACION";

                // The initial status has five fields plus a trailing separator, e.g. 4 references
                // gives "4|0|0|Asociando|ASOCIACION|".
                string statusValues = szReferences + "|" + szImportedRefs + "|" + szPercentage + "|" + szStatus + "|" + szProcess + "|";
                ProviderDictionary.setValueDictionaryProcess(guidCompany, statusValues, ProviderProcess.SetReferenceProvider, queuingGuid.ToString());
                //Internal call
                try
                {
                    // The work runs on a separate task over the loaded session object, so this
                    // method returns the queuing key without waiting for the references to be set.
                    Task tsk = new Task(() => this.SetReferencesInBulk(obSession, 
                        references, term, queuingGuid.ToString()));
                    tsk.Start();
                    // This continuation runs only when the task ends with an exception; it logs
                    // every inner exception after flattening nested aggregates.
                    tsk.ContinueWith(t =>
                    {
                        foreach (Exception e in t.Exception.Flatten().InnerExceptions)
                        {
                            DSLErrorHandler.WriteError(e, MethodBase.GetCurrentMethod().Name);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    // Only failures while creating or starting the task reach this catch; errors
                    // inside the task go to the continuation instead.
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.SetReferenceProvider, queuingGuid.ToString());
                    DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                    throw ex;
                }


                return queuingGuid.ToString();
            }
            return "";
        }

        /// <summary>
        /// Set Reference by asociated term in sync
        /// </summary>
        /// <param name="guidSession">Session id</param>
        /// <param name="references">Document references</param>
        /// <param name="term">asociated term</param>
        /// <returns>Result per document</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<BooleanStatusResult> SetReferencesByTermSync(string guidSession, List<MetadataDocumentRefs> references, string term)
        {
            // Stays empty for an empty session guid; otherwise it gets one entry per document
            // processed, in input order.
            var response = new List<BooleanStatusResult>();
            if (!string.IsNullOrEmpty(guidSession))
            {
                var obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                string guidCompany = obSession.ControlTagSaci.GuidDSL;
                string szReferences = references.Count.ToString();
                string szImportedRefs = "0";
                string szPercentage = "0";
                string szStatus = "Asociando";
                string szProcess = "ASOCIACION";
                //Internal call
                try
                {
                    // The session guid itself is used as the process key here, instead of a new
                    // queuing guid, both for this check and for every status write below.
                    ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.SetReferenceProvider, guidSession, ProviderADD.None, null);

                    string statusValues = szReferences + "|" + szImportedRefs + "|" + szPercentage + "|" + szStatus + "|" + szProcess + "|";

                    // Counts only documents whose reference was created; failed documents are not
                    // counted, so the percentage can stay below 100.
                    int documentCount = 0;
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, statusValues, ProviderProcess.SetReferenceProvider, guidSession);
                    // One StoredProcOperations instance is shared by all documents in the loop.
                    this._storedProcOps = new StoredProcOperations(obSession.ControlTagSaci.GuidDSL);

                    foreach (MetadataDocumentRefs document in references)
                    {
                        // Each document has its own try, so a failure is recorded as a false
                        // result for that document and the loop continues.
                        try
                        {
                            // With no term, document.Guid is used as given; with a term, the
                            // document is first looked up in the index and its guid replaced by
                            // the indexed GuidDocument.
                            if (term != null && term != "")
                            {
                                // The short names "guid" and "uuid" become the index field names
                                // "GuidDocument" and "UUID"; any other term is used as written.
                                // Because term is reassigned, later documents see the mapped name,
                                // which falls to the default case and stays the same.
                                switch (term)
                                {
                                    case "guid":
                                        term = "GuidDocument";
                                        break;
                                    case "uuid":
                                        term = "UUID";
                                        break;
                                    default:
                                        break;
                                }
                                // A new query repository for the company replaces the shared field
                                // for each document.
                                this._queryViewRowsRepository = new QueryViewerRowsRepository(obSession.ControlTagSaci.GuidDSL);
                                // The keyword is term, a colon and the document's value, e.g. term
                                // "uuid" and value "A1" gives "UUID:A1". No paging is set, unlike
                                // the payroll search.
                                SearchDocumentMultiReturnParameter searchParams = new SearchDocumentMultiReturnParameter
                                {
                                    IndexName = obSession.ControlTagSaci.GuidDSL,
                                    Keyword = term + ":" + document.Guid,
                                    SortKeyword = "",
                                    SortReverse = false
                                };

                                var documentIndexedData = _queryViewRowsRepository.GetResult<SearchDocumentMultiReturnParameter>(searchParams);
                                // No matching row raises 12102, which the per-document catch turns
                                // into a false result carrying that message.
                                if (documentIndexedData.rows.Count == 0)
                                    throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12102").SaciMessage, "12102", new Exception("12102"));
                                // Each row's first GuidDocument term replaces document.Guid; with
                                // several rows the last row's value is kept, and a row without
                                // that term leaves the guid unchanged.
                                foreach (string row in documentIndexedData.rows)
                                {

                                    List<IndexTerm> indexTerms = JsonConvert.DeserializeObject<List<IndexTerm>>(row);
                                    if (indexTerms != null)
                                    {
                                        foreach (var indexTerm in indexTerms)
                                        {
                                            if (indexTerm.Name == "GuidDocument")
                                            {
                                                document.Guid = indexTerm.Value;
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                            // Here the mapping runs the other way from SetReference: the looked-up
                            // document is guidRelacionado and document.Reference.Guid is
                            // guidPertence.
                            DocumentRefGeneric documentReference = new DocumentRefGeneric
                            {
                                guidRelacionado = document.Guid,
                                guidPertence = document.Reference.Guid,
                                applicationType = document.Reference.ApplicationType.ToString(),
                                comment = document.Reference.Comment
                            };
                            // Another 12109 handler is subscribed to the shared instance on every
                            // iteration, so after n documents n handlers are attached; the first
                            // to run throws, which ends the invocation for that failure.
                            _storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                            {
                                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage, "12109", new Exception("12109"));
                            };
                            _storedProcOps.Create(documentReference);
                            documentCount++;
                            // The result guid is document.Guid after lookup, so for a term search
                            // it is the indexed GuidDocument rather than the value the caller
                            // sent.
                            response.Add(new BooleanStatusResult
                            {
                                guid = document.Guid,
                                result = true
                            });
                            szReferences = references.Count.ToString();
                            szImportedRefs = documentCount.ToString();
                            // The percentage is truncated, not rounded: for 1 of 3 documents,
                            // 1/3*100 = 33.33 gives "33"; for 3 of 4 it gives "75". The loop runs
                            // only when Count is at least 1, so there is no division by zero.
                            szPercentage = ((int)(((double)documentCount / (double)references.Count) * 100)).ToString();
                            szStatus = "Asociando términos";
                            szProcess = "ASOCIACION";

                            // Progress is written after each successful document, e.g.
                            // "4|3|75|Asociando términos|ASOCIACION|".
                            statusValues = szReferences + "|" + szImportedRefs + "|" + szPercentage + "|" + szStatus + "|" + szProcess + "|";

                            ProviderDictionary.setValueDictionaryProcess(guidCompany, statusValues, ProviderProcess.SetReferenceProvider, guidSession);
                        }
                        catch (Exception ex)
                        {
                            // The failed entry records the guid as it stood when the error
                            // happened, which may already be the looked-up one.
                            response.Add(new BooleanStatusResult
                            {
                                guid = document.Guid,
                                result = false,
                                error = ex.Message
                            });
                        }
                    }

                    // After the loop the status is reset to the success form "0|0|0|||" under the
                    // session key, whatever the per-document outcomes were.
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||", ProviderProcess.SetReferenceProvider, guidSession);
                }
                catch (Exception ex)
                {
                    // The message is cleaned before storage: '|' becomes a space, ':' becomes '.'
                    // and ';' becomes ',', so it cannot add fields to the pipe-separated status;
                    // e.g. "a|b: c" is stored as "a b. c".
                    var errorInfo = ex.Message;
                    errorInfo = errorInfo.Replace('|', ' ');
                    errorInfo = errorInfo.Replace(':', '.');
                    errorInfo = errorInfo.Replace(';', ',');

                    // The first field is 1 here, unlike the 0 written on the other failure paths.
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "1|0|0|||" + errorInfo, ProviderProcess.SetReferenceProvider, guidSession);
                    DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                }


                // Results gathered before an outer failure are still returned when HandleError
                // does not rethrow.
                return response;
            }
            return response;
        }
    }
}
