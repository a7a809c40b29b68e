/*
 * Implements the index metadata, index security, index locking and backup/restore status
 * operations of the Storage partial class on top of stored-procedure and repository objects. Most
 * operations come in a plain form and a session form; the session form first resolves or checks
 * the session through SessionLoad or SessionLoaded and otherwise does the same work. Each write
 * builds a fresh StoredProcOperations into the shared _storedProcOps field and registers a failure
 * handler that throws, so a stored-procedure failure reported through the event becomes an
 * exception. The plain writers log such errors with WriteError and rethrow, while the session
 * forms and the status and user queries pass them to HandleError instead. Reads build a new
 * repository on every call and keep no state between calls.
 */
namespace SQLStorage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using SQLStorage.Repository.Index;
    using SQLStorage.Repository.StoredProc;
    using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
    using StorageBaseEntities;
    using StorageInterface;
    using DigitalStorageRepository.Parameters.Index;
    using DigitalStorageRepository.StoredProc;
    using System.Data;
    using SaciReferences.ConfigurationServices;
    using SaciReferences;
    using SQLStorage.Repository;
    using BackupStorage;
    using MergeContentManager;
    using Newtonsoft.Json;
    using RestoreStorage;
    using SaciEntities.Security;
    using SaciEntities.Sessions.Etc;
    using System.Net.NetworkInformation;
    using SaciLog;
    using DSLCommon;

    public partial class Storage : DigitalStorageBase
    {
        /// <summary>
        /// Derives a process status from two sources: the progress stored in the process monitor
        /// for guidProcess, and the matching entry in the semaphore status dictionary, whose error
        /// field turns the call into an error with code 12206.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override DSLCommon.ProcessStatus GetBackupRestoreStatus(string guidSession, string guidProcess, double progress)
        {
            string strMsg = string.Empty;
            // Stays at the enum default if a failure happens before the progress check below, and
            // that default is what the final return gives back.
            DSLCommon.ProcessStatus processStatus = default(DSLCommon.ProcessStatus);

            progress = 0;

            try
            {
                Logger.Write(new LogEntry("" + MethodBase.GetCurrentMethod().Name + " - " + "Inicia el proceso para obtener estatus", "Trace", 2, 1, TraceEventType.Start, "Storage"));

                // The session is loaded before the monitor is queried, so an invalid session fails
                // here and no status is computed.
                SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                IWCSQLStorage.Repository.StoredProcOperations storedProcGlobal =
                    new IWCSQLStorage.Repository.StoredProcOperations("");

                dynamic objProcessMonitor = storedProcGlobal.GetProcessMonitorInt(guidProcess);
                //Revisamos que la propiedad del porcentaje no sea nula (en caso de que sea nula el valor es 0).
                progress = storedProcGlobal.isPropertyExist(objProcessMonitor, "progress") && objProcessMonitor.progress != null ? Convert.ToDouble(objProcessMonitor.progress) : 0;
                // Only a progress of exactly 100 counts as finished; for example 99.9 or 100.5
                // both yield Processing.
                processStatus = progress == 100 ? DSLCommon.ProcessStatus.Completed : DSLCommon.ProcessStatus.Processing;
                
                // The dictionary is one string of entries separated by ';'; when it is only ";" a
                // single empty entry is used, so a non-empty guidProcess matches nothing and st
                // stays null.
                string statusProcesses = DSLCommon.semaphore.ProviderDictionary.getStatusDictionaryProcess();
                string st = (!statusProcesses.Equals(";") ? statusProcesses.Split(';') : new[] { string.Empty })
                            .Where(x => x.Contains(guidProcess))
                            .Select(j => j)
                            .FirstOrDefault();
                // A matching entry is split on '|'; with no match the empty array skips the error
                // check.
                string[] resultado = st != null ? st.Split(('|')) : new string[] { };
                // Only an entry with exactly seven fields and a non-empty seventh field is treated
                // as failed; for example "a|b|c|d|e|f|disk full" gives resultado[6] = "disk full",
                // while a six-field entry is ignored.
                if (resultado.Length == 7 && !resultado[6].Equals(""))
                {
                    string error = resultado[6];
                    // Because it is thrown inside the try, this exception goes to HandleError
                    // below instead of leaving the method directly; the text of the seventh field
                    // is appended to the message for code 12206.
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12206").SaciMessage + error, "12206", new Exception("12206"));
                }

                Logger.Write(new LogEntry("" + MethodBase.GetCurrentMethod().Name + " - " + "Termina el proceso para obtener estatus", "Trace", 2, 1, TraceEventType.Stop, "Storage"));
                return processStatus;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }

            // Reached only through the catch, returning whatever status was computed before the
            // failure.
            return processStatus;
        }

        /// <summary>
        /// Looks up the metadata of the index given by guid through a new IndexMetadataRepository,
        /// with no session check; the result is whatever GetResult returns for that parameter.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override StorageBaseEntities.IndexMetadata GetMetadataIndex(string guid)
        {
            string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            IndexMetadata result = null;

            MetadataIndexParameter parameters = new MetadataIndexParameter
            {
                Index = guid
            };

            IndexMetadataRepository indexMetadataRepository = new IndexMetadataRepository();
            
            result = indexMetadataRepository.GetResult(parameters);

            return result;
        }

        /// <summary>
        /// Same lookup as GetMetadataIndex, preceded by SessionLoaded rather than SessionLoad, so
        /// the session is checked before any repository work.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override StorageBaseEntities.IndexMetadata GetMetadataIndexSession(string guidSession, string guid)
        {
            SessionLoaded(guidSession, MethodBase.GetCurrentMethod());
            
            string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            IndexMetadata result = null;

            MetadataIndexParameter parameters = new MetadataIndexParameter
            {
                Index = guid
            };

            IndexMetadataRepository indexMetadataRepository = new IndexMetadataRepository();
            
            result = indexMetadataRepository.GetResult(parameters);
            
            return result;
        }

        /// <summary>
        /// Stores the metadata with the stored-procedure layer and then asks CreateIndexRepository
        /// to create the index for indexMetadata.guid; both helpers are kept in instance fields and
        /// replaced on every call.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetMetadataIndex(StorageBaseEntities.IndexMetadata indexMetadata)
        {
            try
            {
                Logger.Write(new LogEntry("SetIndexMetadata", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                _storedProcOps = new StoredProcOperations("");
                // The handler throws inside the event, so a reported stored-procedure failure ends
                // the update and reaches the catch below with only the original message kept.
                _storedProcOps.OnStoredProcFailEvenHandler += delegate(object sender, StoredProcFailEventArgs args)
                {
                    throw new Exception(args.StoredProcException.Message);
                };

                // The metadata update runs first, so index creation starts only after it succeeds;
                // a failed update leaves the index uncreated.
                _storedProcOps.Update(indexMetadata);

                _createIndexRepository = new CreateIndexRepository("");
                _createIndexRepository.GetResult(indexMetadata.guid);

                Logger.Write(new LogEntry("Se incluyó metadata para el index " + indexMetadata.guid, "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));
                Logger.Write(new LogEntry("SetIndexMetadata", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

            }
            catch (Exception ex)
            {
                // The error is written and then thrown again, so callers of this plain form see
                // the failure.
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
        }

        /// <summary>
        /// Session form of SetMetadataIndex: the stored-procedure layer is built with the session's
        /// GuidDSL, and the index created is chosen from the session or the metadata.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetMetadataIndexSession(string guidSession, StorageBaseEntities.IndexMetadata indexMetadata)
        {
            try
            {
                ObSession obSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                Logger.Write(new LogEntry("SetMetadataIndexSession", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                _storedProcOps = new StoredProcOperations(obSession.ControlTagSaci.GuidDSL);
                _storedProcOps.OnStoredProcFailEvenHandler += delegate(object sender, StoredProcFailEventArgs args)
                {
                    throw new Exception(args.StoredProcException.Message);
                };
                _storedProcOps.Update(indexMetadata);

                // Prefers the session's GuidDSL and falls back to the metadata guid only when
                // GuidDSL is the empty string; for example an empty GuidDSL with
                // indexMetadata.guid "X" creates index "X".
                string guidDsl = !obSession.ControlTagSaci.GuidDSL.Equals(string.Empty) ? obSession.ControlTagSaci.GuidDSL : indexMetadata.guid;

                _createIndexRepository = new CreateIndexRepository(string.Empty);
                _createIndexRepository.GetResult(guidDsl);
                Logger.Write(new LogEntry("SetMetadataIndexSession", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));
            }
            catch (Exception ex)
            {
                // Errors are printed and passed to HandleError; this method does not rethrow them
                // itself.
                Console.WriteLine("Ocurrió un error al asignar metadata del índice");
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
     
        /// <summary>
        /// Collects the distinct responsible-user values from documents in a recent time window,
        /// paging through GetDocFieldsInPeriod until a page comes back empty, then trims,
        /// de-duplicates, sorts and optionally truncates the list.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> GetUsuariosResponsables(string guidSession,int limite)
        {
            List<string> userResults = new List<string>();
            List<string> valIndexText = new List<string>();
            List<string> results = new List<string>();
            int start = 0, end = 999;

            string dias = _config.GetValue("DigitalStorage", "AppSettings", "DiasBusquedaResponsable");
            int numDias = 90;
            // TryParse sets numDias to 0 when it fails, so the default of 90 days is restored for
            // a missing or non-numeric setting.
            if (!Int32.TryParse(dias, out numDias))
            {
                numDias = 90;
            }
            try
            {
                string strFormatoRango = "\"timeStamp:[{0} TO {1}]\" ";
                // The window runs from midnight numDias days before today up to the current
                // moment, both written as DateTime ticks; for example with 90 days it starts at
                // today's midnight minus 90 days.
                string rango = string.Format(
                    strFormatoRango
                    , DateTime.Today.AddDays(numDias * -1).Ticks
                    , DateTime.Now.Ticks);

                // The time range clause is placed in front of the usuarioresponsable clause to
                // form a single query string.
                string query = rango +"\"NOT usuarioresponsable:[0 TO z{]*\"" ;
                
                do
                {
                    results = GetDocFieldsInPeriod(guidSession, "usuarioresponsable"
                        , query
                        , start
                        , end);
                    // Pages are requested as 0 to 999, then 1000 to 1999 and so on; the loop ends
                    // at the first empty page, so one more query than there are data pages is
                    // always made.
                    start = start + 1000;
                    end = end + 1000;

                    valIndexText.AddRange(results);
                } while (results.Count() > 0);
                // Values are trimmed before comparison, so " Ana" and "ana" count as one user;
                // among case variants the first one seen is kept.
                userResults = valIndexText.Select(x => x.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                // The sort uses the default string comparer, not the case-insensitive comparer
                // used for de-duplication.
                userResults.Sort();
                
                // Truncates only when limite is positive and smaller than the count; for example
                // with 5 users limite 3 keeps the first 3, limite 5 or 0 keeps all 5.
                if (limite > 0 && limite <= userResults.Count() - 1)
                {
                    userResults = userResults.GetRange(0, limite);
                }
                
            }
            catch (Exception ex)
            {
                // If the failure happens before the de-duplication step, the empty list created at
                // the start is what gets returned.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return userResults;
        }

        /// <summary>
        /// Resolves the session to its GuidDSL and unlocks that index; errors are printed and
        /// handed to HandleError.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void UnLockedBySession(string guidSession)
        {
            try
            {
                UnLocked(SessionLoad(guidSession, MethodBase.GetCurrentMethod()).ControlTagSaci.GuidDSL);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ocurrió un error al desbloquear el índice");
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Resolves the session to its GuidDSL and locks that index, with the same error handling
        /// as UnLockedBySession.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void LockedBySession(string guidSession)
        {
            try
            {
                Locked(SessionLoad(guidSession, MethodBase.GetCurrentMethod()).ControlTagSaci.GuidDSL);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ocurrió un error al bloquear el índice");
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Registers a security member on an index by running the stored-procedure Create and then
        /// Update for the same entity, then logs the member's user name as owner.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetSecurityIndex(StorageBaseEntities.IndexSecurityMember indexSecurity)
        {
            string ownerString = "";
            
            try
            {
                string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                Logger.Write(new LogEntry("", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                _storedProcOps = new StoredProcOperations("");
                _storedProcOps.OnStoredProcFailEvenHandler += delegate(object sender, StoredProcFailEventArgs args)
                {
                    throw new Exception(args.StoredProcException.Message);
                };
                
                // Create always runs before Update; a failure in Create throws through the
                // handler, so Update is skipped.
                _storedProcOps.Create(indexSecurity);
                Logger.Write(new LogEntry("", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null)); 
                _storedProcOps.Update(indexSecurity);

                // Only the first tag of type userName is used for the owner; with no such tag, or
                // null MemberTags, the log shows an empty owner, but indexSecurity.member itself
                // must not be null.
                if (indexSecurity.member.MemberTags != null)
                {
                    foreach (StorageBaseEntities.MemberTag memberTags in indexSecurity.member.MemberTags)
                    {
                        if (memberTags.type == MemberTagType.userName)
                        {
                            ownerString = memberTags.text;
                            break;
                        }
                    }
                }

                Logger.Write(new LogEntry("Se asignó el owner \"" + ownerString + "\" al index " + indexSecurity.index, "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));
            }
            catch (Exception ex)
            {
                // The error is written and rethrown, so the plain form reports failures to its
                // caller.
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
        }

        /// <summary>
        /// Session form of SetSecurityIndex: the same Create then Update and owner lookup, preceded
        /// by SessionLoad and ending in HandleError on failure instead of a rethrow here.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void SetSecurityIndexMetadata(string guidSession, StorageBaseEntities.IndexSecurityMember indexSecurity)
        {
            string ownerString = "";
            
            try
            {
                SessionLoad(guidSession, MethodBase.GetCurrentMethod());

                string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                Logger.Write(new LogEntry("", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                _storedProcOps = new StoredProcOperations("");
                _storedProcOps.OnStoredProcFailEvenHandler += delegate(object sender, StoredProcFailEventArgs args)
                {
                    throw new Exception(args.StoredProcException.Message);
                };
                 
                _storedProcOps.Create(indexSecurity);
                Logger.Write(new LogEntry("", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                _storedProcOps.Update(indexSecurity);

                if (indexSecurity.member.MemberTags != null)
                {
                    foreach (StorageBaseEntities.MemberTag memberTags in indexSecurity.member.MemberTags)
                    {
                        if (memberTags.type == MemberTagType.userName)
                        {
                            ownerString = memberTags.text;
                            break;
                        }
                    }
                }

                Logger.Write(new LogEntry("Se asignó el owner \"" + ownerString + "\" al index " + indexSecurity.index + " (SetSecurityIndexMetadata)", "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ocurrió un error al asignar información del índice");
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Returns the security members of the given index, building the repository with the same
        /// index value that is then passed to GetResults, and materializing the sequence into a
        /// list.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<StorageBaseEntities.IndexSecurityMember> GetSecurityIndex(string index)
        {
            string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            
            IndexSecurityMemberRepository indexSecurityMemberRepo = new IndexSecurityMemberRepository(index);

            return indexSecurityMemberRepo.GetResults(index).ToList();
        }

        /// <summary>
        /// Same query as GetSecurityIndex, preceded by SessionLoaded so the session is checked
        /// first.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<StorageBaseEntities.IndexSecurityMember> GetSecurityIndexSession(string guidSession, string index)
        {
            SessionLoaded(guidSession, MethodBase.GetCurrentMethod());

            string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            IndexSecurityMemberRepository indexSecurityMemberRepo = new IndexSecurityMemberRepository(index);

            return indexSecurityMemberRepo.GetResults(index).ToList();
        }

        /// <summary>
        /// Removes a security member from an index through the stored-procedure Delete and logs the
        /// removed member's guid.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void DelSecurityIndex(StorageBaseEntities.IndexSecurityMember indexSecurity)
        {
            try
            {
                _storedProcOps = new StoredProcOperations("");

                // Unlike the other handlers, this one throws the stored-procedure exception
                // itself, so its original type and details reach the catch below.
                _storedProcOps.OnStoredProcFailEvenHandler += delegate(object s, StoredProcFailEventArgs a)
                {
                    throw a.StoredProcException;
                };
               
                Logger.Write(new LogEntry("DelSecurityIndex", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));
                _storedProcOps.Delete(indexSecurity);
                 
                Logger.Write(new LogEntry("DelSecurityIndex", "General", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                // Written only after Delete returns without an exception.
                Logger.Write(new LogEntry("Se eliminó el owner \"" + indexSecurity.member.guid + "\" del index " + indexSecurity.index, "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
        }

        /// <summary>
        /// Session form of DelSecurityIndex: loads the session, then delegates the whole deletion
        /// to the plain method.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void DelSecurityIndexMetadata(string guidSession, StorageBaseEntities.IndexSecurityMember indexSecurity)
        {
            try
            {
                SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // DelSecurityIndex rethrows its errors, so a failed delete lands in this method's
                // catch and skips the log line below.
                DelSecurityIndex(indexSecurity);

                Logger.Write(new LogEntry("Se eliminó el owner \"" + indexSecurity.member.guid + "\" del index " + indexSecurity.index + " (DelSecurityIndexMetadata)", "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));

            }
            catch (Exception ex)
            {
                Console.WriteLine("Ocurrió un error al eliminar la metadata del índice");
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
