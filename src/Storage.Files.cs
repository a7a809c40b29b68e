/*
 * Implements document and index operations for a storage backend. Documents can be deleted by a
 * "name:value" keyword, or indexed from a file, from a base64 metadata payload, or from a whole
 * directory. Indexes can also be locked, unlocked, deleted, backed up and restored. For metadata
 * payloads, the Type attribute is read from the XML and its leading letters pick a DocumentType.
 * The content is then written through ContentManager, and the record goes to a repository or
 * stored procedure. Directory indexing is queued by IndexDirectory and done by
 * IndexDirectory_worker. Backup and restore return a process GUID at once, run on a background
 * Task and record failures in ProviderDictionary under that GUID.
 */
using System.Data;

namespace SQLStorage
{
    using SaciReferences;
    using StorageInterface;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using SQLStorage.Repository.Index;
    using SQLStorage.Repository.StoredProc;
    using System.Threading.Tasks;
    using StorageBaseEntities;
    using Index = StorageBaseEntities.Index;
    using SaciReferences.ConfigurationServices;
    using DSLCommon;
    using DSLCommon.ErrorHandling;
    using DSLCommon.semaphore;
    using ContentManager;
    using DocumentType = ContentManager.DocumentType;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using SaciEntities.Sessions.Etc;
    using IWCSQLStorage.Repository;
    using IWCSQLStorage.Repository.Parameters;
    using DigitalStorageRepository.Parameters.Index;
    using DigitalStorageRepository.Parameters.StoredProc;
    using SaciEntities.Security;
    using SaciLog;

    public partial class Storage : DigitalStorageBase
    {
        /// <summary>
        /// DeleteFile permite eliminar archivao de un índice?
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool DeleteFile(string indexName, string keyword, bool deleleFile)
        {
            // Returns false only when the keyword is null, empty or has no colon. Every exception
            // is logged with the method name and rethrown to the caller.
            try
            {
                string guidDocument = string.Empty;
                if (keyword != null && keyword != "")
                {
                    // The keyword is read as "name:value" and only the second segment is used. For
                    // example, Guid:"abc" splits into Guid and "abc", and Trim('"') leaves abc.
                    // Any segments after a second colon are ignored.
                    string[] key = keyword.Split(':');
                    if (key.Length > 1)
                    {
                        guidDocument = key[1].Trim('"');

                        ConnectionRepository connectionRepository = new ConnectionRepository();
                        // Called with the index name before the repositories below are built, the
                        // same way IndexFile does before its stored procedure call.
                        connectionRepository.initConnStrCompany(indexName);

                        /// Obtiene outpurValues
                        DocumentRepository documentRepository = new DocumentRepository(indexName);
                        // Read before the record delete below; the Type field found here is passed
                        // to deleteContentDoc.
                        List<OutPutParameter> deletedParameters = documentRepository.DeletedOutPutValues(guidDocument);
                        string type = string.Empty;

                        // With no output values, type stays an empty string. A non-empty list
                        // needs an entry whose Field is "Type", or the lookup yields null and the
                        // catch path is taken.
                        if (deletedParameters.Any())
                            type = deletedParameters.Where(f => f.Field == "Type").FirstOrDefault().Value.ToString();

                        // Elimina el registro del documento.
                        DeleteDocumentCFDIParameter deleteParameter = new DeleteDocumentCFDIParameter()
                        {
                            GuidDocumento = guidDocument
                        };
                        _storedProcOps = new SQLStorage.Repository.StoredProc.StoredProcOperations(indexName);
                        // The handler rethrows the stored procedure's exception, so a failed
                        // Delete reaches the catch below instead of only raising an event.
                        _storedProcOps.OnStoredProcFailEvenHandler += (s, a) => { throw a.StoredProcException; };
                        _storedProcOps.Delete(deleteParameter);

                        // Se elimina el contenido del documento del sistema de archivos.
                        ContentManager contentManager = new ContentManager();
                        // Content is removed after the record, so a failure here leaves the record
                        // already deleted.
                        contentManager.deleteContentDoc(indexName, guidDocument, type, false);

                        // Logged at Information level under the "Exception" category, together
                        // with the full keyword.
                        Logger.Write(new LogEntry("Se eliminaron archivos del indice " + indexName + " con la siguiente búsqueda: " + keyword, "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));

                        // Reached only after both the record delete and the content delete
                        // returned without throwing.
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
        }

        /// <summary>
        /// GetIndexTerms obtiene lista con de palabras clave del índice.
        /// </summary>
        /// <param name="index">Índice.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> GetIndexTerms(string index)
        {
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            return null;
        }

        /// <summary>
        /// GetIndexTerms obtiene lista con valores de un term de un índice.
        /// </summary>
        /// <param name="index">Índice.</param>
        /// <param name="field">Field.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<string> GetIndexTermsValues(string index, string field)
        {
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            return null;
        }

        /// <summary>
        /// Optimize el índice.
        /// </summary>
        /// <param name="index">Nombre del índice a optimizar.</param>
        /// <returns>Resultado de la optimización.</returns>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool Optimize(string index)
        {
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            bool result = false;

            return result;
        }

        /// <summary>
        /// IndexDocument inserta un nuevo documento al índice.
        /// </summary>
        /// <param name="indexName">Nombre del índice.</param>
        /// <param name="fileToIndex">Nombre del archivo con el documento.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override double IndexDocument(string indexName, string fileToIndex)
        {
            // Nothing reassigns this value, so a successful call returns -1. Failures leave by the
            // exception in the catch.
            double result = -1;
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            try
            {
                // The trailing separator makes the prefix check below match whole directory names.
                // For example, with folder "/data/idx/", fileToIndex "../idx2/a.xml" resolves to
                // "/data/idx2/a.xml" and is refused. Without the separator, "/data/idx" would be a
                // prefix of that path.
                string folder = Path.GetFullPath(indexLocationPath.ToString()) + Path.DirectorySeparatorChar;
                string path = Path.GetFullPath(Path.Combine(folder, fileToIndex));
                // Rejects any path that, after GetFullPath resolves "..", lies outside the
                // configured folder.
                if (!path.StartsWith(folder))
                    throw new UnauthorizedAccessException("El archivo " + fileToIndex + " no está en " + indexLocationPath);
                string document = File.ReadAllText(path);

                _crudIndexRepository = new CRUDIndexRepository(indexName);
                // The file name as passed, not the resolved path, is stored with the file's full
                // text.
                _crudIndexRepository.Create(fileToIndex, document);
            }
            catch (Exception ex)
            {
                // Every exception, including the out-of-folder refusal, becomes a
                // CustomSoapException with the Server fault code. Its message is passed as both
                // message arguments.
                throw CustomSoapException.RaiseException(ex.Message, ex.Message, CustomSoapException.FaultCode.Server, ex);
            }
            return result;
        }
        /// <summary>
        /// Actualiza un documento en el indice
        /// </summary>
        /// <param name="indexName">Nombre del índice</param>
        /// <param name="keyword">Guid del documento</param>
        /// <param name="newfileName">Nombre del documento</param>
        /// <param name="newStreamFileBase64">Metadata en base64</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool UpdateFile(string indexName, string keyword, string newfileName, string newStreamFileBase64)
        {
            // This declaration is prepended to the document XML when the XML doesn't already start
            // with it.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

            string newStringFile = Util.DecodeFrom64(newStreamFileBase64);

            // The payload is deserialized into Metadata and also loaded as an XmlDocument, because
            // the Type value is taken from the raw attribute.
            var metadata = Serializer.DeserializeObject<Metadata>(newStringFile);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(newStringFile);

            XmlNodeList elements = doc.GetElementsByTagName("Metadata");
            string type = string.Empty;
            // With several Metadata elements, the last Type wins. With none, type stays empty, and
            // the DocumentType parse at the end of this method throws.
            foreach (XmlElement node in elements)
            {
                type = node.GetAttribute("Type");
                metadata.Type = (MetadataType)Enum.Parse(typeof(MetadataType), type);
            }

            MemoryStream memStream = new MemoryStream();
            // The writer is left undisposed, because disposing a StreamWriter would also close
            // memStream before writeContentDoc reads it.
            StreamWriter writer = new StreamWriter(memStream);

            string documentXml = metadata.Document.InnerXml;

            if (!documentXml.StartsWith(xml))
            {
                documentXml = xml + documentXml;
            }

            writer.Write(documentXml);
            writer.Flush();
            // Rewinds the stream after writing, so writeContentDoc reads from the first byte.
            memStream.Position = 0;

            // Matches the leading run of letters in the type and is then upper-cased. For example,
            // "Binary" becomes "BINARY". A type starting with a non-letter gives an empty match,
            // which Enum.Parse rejects.
            Regex typeRegex = new Regex("([a-zA-Z]*)");
            Match matchType = typeRegex.Match(type);
            DocumentType typeDoc = (DocumentType)Enum.Parse(typeof(DocumentType), matchType.Value.Trim().ToUpper());

            // Current UTC time as "yyyy-MM-dd HH:mm:ss", with no offset, passed to writeContentDoc
            // as the write time.
            DateTime dt = DateTime.Now.ToUniversalTime();
            string dtNow = dt.ToString("yyyy-MM-dd HH:mm:ss");

            IContentManager _contentManager = new ContentManager();
            // Content is stored under the GUID taken from the metadata itself.
            _contentManager.writeContentDoc(indexName, metadata.GuidDocument, newfileName, memStream, typeDoc.ToString(), dtNow);

            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            _crudIndexRepository = new CRUDIndexRepository(indexName);
            // Indexes the full decoded metadata text under the new file name. No catch here, so
            // any failure propagates unchanged.
            _crudIndexRepository.Create(newfileName, newStringFile);

            return true;
        }
        /// <summary>
        /// Inserta un nuevo documento en el índice.
        /// </summary>
        /// <param name="indexName">Nombre del índice.</param>
        /// <param name="fileName">Nombre del archivo.</param>
        /// <param name="streamFileBase64">Metadata en base64.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override double IndexFile(string indexName, string fileName, string streamFileBase64)
        {
            try
            {
                string xmlMetaData = Util.DecodeFrom64(streamFileBase64);
                IContentManager contentManager = new ContentManager();


                string guid;

                var fileGuid = new Guid();
                // A file name that is a GUID keeps it. For example,
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301.xml" reuses that value, while
                // "invoice.xml" gets a fresh Guid.NewGuid().
                if (Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out fileGuid))
                {
                    guid = fileGuid.ToString();
                }
                else
                {
                    guid = Guid.NewGuid().ToString();
                }

                DateTime dt = DateTime.Now.ToUniversalTime();
                string dtNow = dt.ToString("yyyy-MM-dd HH:mm:ss");

                SaciEntities.Sessions.Etc.TimeZone timeZone = new SaciEntities.Sessions.Etc.TimeZone();
                // The metadata is parsed twice: as a Metadata object and as an XmlDocument, whose
                // Metadata element's Type attribute overrides metadata.Type.
                var metadata = Serializer.DeserializeObject<Metadata>(xmlMetaData);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlMetaData);

                XmlNodeList elements = doc.GetElementsByTagName("Metadata");
                string type = string.Empty;

                foreach (XmlElement node in elements)
                {
                    type = node.GetAttribute("Type");
                    metadata.Type = (MetadataType)Enum.Parse(typeof(MetadataType), type);
                }

                MemoryStream memStream = null;

                // Binary documents carry base64 text that is decoded to bytes. Every other type is
                // written as XML text, with the UTF-8 declaration added when it is missing.
                if (metadata.Type == MetadataType.Binary)
                {
                    memStream = new MemoryStream(Convert.FromBase64String(metadata.Document.InnerText));
                }
                else
                {
                    memStream = new MemoryStream();
                    StreamWriter writer = new StreamWriter(memStream);

                    if (metadata.Document.InnerXml.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>"))
                    {
                        writer.Write(metadata.Document.InnerXml);
                    }
                    else
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + metadata.Document.InnerXml);
                    }
                    writer.Flush();
                }
                // Needed for both branches: the writer branch leaves the position at the end of
                // what was written.
                memStream.Position = 0;


                Regex typeRegex = new Regex("([a-zA-Z]*)");
                Match matchType = typeRegex.Match(type);
                DocumentType typeDoc = (DocumentType)Enum.Parse(typeof(DocumentType), matchType.Value.Trim().ToUpper());
                // Binary content keeps the caller's file name; every other type is stored as the
                // GUID plus ".xml".
                string documentName = typeDoc == DocumentType.BINARY ? fileName : guid + ".xml";

                // Serialized after the Type override above, so the stored record carries the
                // attribute's value.
                string serializedMetadata = Serializer.SerializeObject(metadata);
                new ConnectionRepository().initConnStrCompany(indexName);
                // The record is created by stored procedure before the content is written. If
                // writeContentDoc throws, the record already exists.
                new IWCSQLStorage.Repository.StoredProcOperations("").NewDocument(serializedMetadata, indexName, typeDoc);

                contentManager.writeContentDoc(indexName, guid, documentName, memStream, typeDoc.ToString(), dtNow);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Returns 0 on success; exceptions are rethrown from the catch above.
            return 0;
        }

        /// <summary>
        /// Indexa un directorio de documentos metadata, retorna el identificador del proceso.
        /// </summary>
        /// <param name="indexName">Nombre del índice.</param>
        /// <param name="directoryPath">Ruta del directorio.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string IndexDirectory(string indexName, string directoryPath)
        {
            // The queue is named after this method. The value Send returns is given back as the
            // process identifier.
            SaciBus.Implement.Msmq.Queue _Messenger = new SaciBus.Implement.Msmq.Queue(MethodBase.GetCurrentMethod().Name);

            Dictionary<string, object> paramDict = new Dictionary<string, object>();
            // These keys must match the ones IndexDirectory_worker reads back; a missing key there
            // throws KeyNotFoundException.
            paramDict.Add("indexName", indexName);
            paramDict.Add("directoryPath", directoryPath);
            return _Messenger.Send(paramDict).ToString();
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool IndexDirectory_worker(Dictionary<string, object> paramaters)
        {
            string directoryPath = (string)paramaters["directoryPath"];
            string indexName = (string)paramaters["indexName"];

            // Matches ".xml" in any letter case, in the directory and every subdirectory. For
            // example, both "a.XML" and "sub/b.xml" are found.
            string[] list = Directory.GetFiles(directoryPath, "*.XML", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true });

            // Declared outside the loop, so a file without a Metadata element reuses the previous
            // file's type.
            string type = "";
            List<string> docs = new List<string>();
            for (int i = 0; i < list.Length; i++)
            {
                docs.Add(list[i]);
            }

            // Each pass handles docs[0] and removes it at the end. An exception stops the loop,
            // leaving earlier files already stored and the rest unprocessed.
            while (docs.Count > 0)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(docs[0]);

                XmlNodeList elements = doc.GetElementsByTagName("Metadata");
                // The file is read twice: once loaded for the Type attribute, and once as raw text
                // that is deserialized and also stored as the record content.
                var xmlMetaData = File.ReadAllText(docs[0]);

                Metadata metadata = Serializer.DeserializeObject<Metadata>(xmlMetaData);
                foreach (XmlElement node in elements)
                {
                    type = node.GetAttribute("Type").Trim();
                    metadata.Type = (MetadataType)Enum.Parse(typeof(MetadataType), type);
                }

                Repository.Documento.Documento documento = new Repository.Documento.Documento(indexName);
                DSLCommon.Documento doc1 = new Documento()
                {
                    IndexName = indexName,
                    FileContent = xmlMetaData,
                    Type = type
                };
                // The record, holding the raw file text and the type string, is added before the
                // content is written.
                new Repository.Documento.Documento(indexName).Add(doc1);

                MemoryStream memStream = null;

                if (metadata.Type == MetadataType.Binary)
                {
                    memStream = new MemoryStream(Convert.FromBase64String(metadata.Document.InnerText));
                }
                else
                {
                    memStream = new MemoryStream();
                    StreamWriter writer = new StreamWriter(memStream);
                    if (metadata.Document.InnerXml.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>"))
                    {
                        writer.Write(metadata.Document.InnerXml);
                    }
                    else
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + metadata.Document.InnerXml);
                    }
                    writer.Flush();
                }
                // Rewinds the stream so writeContentDoc reads the content from the start.
                memStream.Position = 0;

                IContentManager _contentManager = new ContentManager();

                DateTime dt = DateTime.Now.ToUniversalTime();
                string dtNow = dt.ToString("yyyy-MM-dd HH:mm:ss");

                Regex typeRegex = new Regex("([a-zA-Z]*)");
                Match matchType = typeRegex.Match(type);
                DocumentType typeDoc = (DocumentType)Enum.Parse(typeof(DocumentType), matchType.Value.Trim().ToUpper());
                // Content is stored under the bare file name without its directory, and under the
                // GUID from the file's metadata.
                string fileName = Path.GetFileName(docs[0]);

                _contentManager.writeContentDoc(indexName, metadata.GuidDocument, fileName, memStream, typeDoc.ToString(), dtNow);
                docs.RemoveAt(0);
            }
            // True is returned whenever the loop finishes.
            bool ret = true;
            Console.WriteLine("Execute IndexDirectory_worker=" + ret);
            return ret;
        }

        /// <summary>
        /// IndexDirectory_out regresa los resultados de la indexación a disco.
        /// </summary>
        /// <param name="guid">Guid del directorio.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string IndexDirectory_out(string guid)
        {
            SaciBus.Implement.Msmq.Queue _Messenger = new SaciBus.Implement.Msmq.Queue(MethodBase.GetCurrentMethod().Name);
            // Returns the body of the result message stored under the given guid.
            return _Messenger.GetResultMessage(guid).body;
        }

        /// <summary>
        /// GetIndexInfos obtiene información de los índices.
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override IndexInfo GetIndexInfos()
        {
            // Always asks for the document counts as well.
            return GetIndexInfosNumber(true);
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override IndexInfo GetIndexInfosNumber(bool getDocumentsNumber)
        {
            IndexInfoParameter idp = new IndexInfoParameter();
            idp.Index = "";
            idp.Name = "";
            idp.IncludeDocs = getDocumentsNumber;

            // Uses the _indexInfoRepository field as it is set on this instance; only the flag is
            // passed.
            return _indexInfoRepository.GetResult(getDocumentsNumber);
        }

        /// <summary>
        /// GetIndexInfo obtiene información de un índice.
        /// </summary>
        /// <param name="index">Instancia del índice.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override Index GetIndexInfo(string index)
        {
            IndexInfoParameter idp = new IndexInfoParameter()
            {
                Index = index
            };

            // A new IndexRepository for the named index replaces the field's previous value on
            // every call.
            _indexRepository = new IndexRepository(index);
            return _indexRepository.GetResult(idp);
        }

        /// <summary>
        /// DeleteIndex permite eliminar un índice.
        /// </summary>
        /// <param name="indexName">Índice.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool DeleteIndex(string indexName)
        {
            bool ret = false;
            try
            {
                // Built with an empty name, unlike DeleteFile, which passes the index name. The
                // handler turns a failed stored procedure into an exception for the catch.
                _storedProcOps = new SQLStorage.Repository.StoredProc.StoredProcOperations("");
                _storedProcOps.OnStoredProcFailEvenHandler += (s, a) => { throw a.StoredProcException; };

                // No eliminar si tiene una llave asociada.
                if (GetSecurityIndex(indexName).Count == 0)
                {
                    // Runs only when GetSecurityIndex returns no entries. Otherwise ret stays
                    // false, yet the log line below is still written.
                    _storedProcOps.Delete(indexName);
                    ret = true;
                }
                Logger.Write(new LogEntry("Se eliminó el index " + indexName, "Exception", 1, 1, TraceEventType.Information, "DigitalStorage", null));
                return ret;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
        }


        /// <summary>
        /// Deletes the storage
        /// </summary>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool DeleteStorage(string name, string session)
        {
            // The session argument is not used; the result is DeleteIndex's.
            return DeleteIndex(name);
        }

        /// <summary>
        /// UnLocked abre un índice.
        /// </summary>
        /// <param name="indexName">Nombre del índice.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void UnLocked(string indexName)
        {
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            // The lock target is the index's folder under the configured indexLocationPath.
            string directory = Path.Combine(indexLocationPath.ToString(), indexName);
            // Called through dynamic, so the UnLocked member is resolved only at run time.
            dynamic index = new IndexLock();
            index.UnLocked(directory);
        }

        /// <summary>
        /// Locked cierra el índice.
        /// </summary>
        /// <param name="indexName">Nombre del índice.</param>
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override void Locked(string indexName)
        {
            object indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            string directory = Path.Combine(indexLocationPath.ToString(), indexName);
            // Same folder rule as UnLocked; Locked is also resolved at run time through dynamic.
            dynamic index = new IndexLock();
            index.Locked(directory);
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string BackupIndex(string guidSession, string backUpPath, bool addBakFile, string configFilePath)
        {
            // Created first so that the catch can key its failure record by it, and so that it is
            // the returned value.
            Guid guidProcess = Guid.NewGuid();
            string guidCompany = string.Empty;
            string tmpBackUpDir = string.Empty;
            try
            {
                var session = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                guidCompany = session.ControlTagSaci.GuidDSL;
                // An empty GuidDSL in the session fails with code 12206 before any backup work
                // starts.
                if (string.IsNullOrEmpty(session.ControlTagSaci.GuidDSL))
                {
                    throw new ExceptionDSL(
                        DSLErrorHandler.DSLErrorConvert("12206").SaciMessage + "El guidDsl de la sesión no puede estar vacío",
                        "12206",
                        new Exception("12206"));
                }

                // A null or empty backup path is logged as an error and thrown into the catch,
                // which records the failure under the process GUID.
                if (backUpPath == null || backUpPath.Equals(""))
                {
                    string msg = string.Format("{0} - {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "La ruta del respaldo es invalida");
                    Logger.Write(new LogEntry(msg, "Trace", 1, 1, TraceEventType.Error, "Storage", null));
                    throw new Exception(msg);
                }

                Logger.Write(new LogEntry(
                    MethodBase.GetCurrentMethod().Name + "- Inicia servicio para respaldar",
                    "Trace", 2, 1, TraceEventType.Start, "Storage", null));

                // Checked before the task exists; an exception here goes to the catch and no
                // backup is started.
                ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.BackupIndex, guidProcess.ToString(), ProviderADD.Normal, null);
                BackupStorage.BackupStorage backup = new BackupStorage.BackupStorage();
                var task = new Task(() => backup.backupProcess(guidCompany, guidProcess.ToString(), backUpPath, true, true));
                // The task runs in the background. The method does not wait for it, and exceptions
                // inside it are not seen by the catch below.
                task.Start();
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza servicio para respaldar", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
            }
            catch (Exception ex)
            {
                // Failures are stored under the company and process GUID. The same GUID is then
                // returned from the end of the method, as long as HandleError returns.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.BackupIndex, guidProcess.ToString());
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return guidProcess.ToString();
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string ExtractZip(string guidSession, string pathSource, string restorePath)
        {
            Guid guidProcess = Guid.NewGuid();
            try
            {
                // Errors from SessionLoad go to HandleError; the new GUID is returned either way,
                // as long as HandleError returns.
                var session = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {

                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return guidProcess.ToString();
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string RestoreIndex(string guidSession, string sourceIndexPath)
        {
            Guid guidProcess = Guid.NewGuid();
            string guidCompany = string.Empty;
            // Backups are looked up in a "respaldos" folder under the configured
            // indexLocationPath.
            string destinationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            string pathBackup = Path.Combine(destinationPath, "respaldos");
            string restorePath = string.Empty;
            try
            {
                var obSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                guidCompany = obSession.ControlTagSaci.GuidDSL;
                if (string.IsNullOrEmpty(obSession.ControlTagSaci.GuidDSL))
                {
                    throw new ExceptionDSL(
                        DSLErrorHandler.DSLErrorConvert("12206").SaciMessage + "El guidDsl de la sesión no puede estar vacío",
                        "12206",
                        new Exception("12206"));
                }

                ConnectionRepository connectionRepository = new ConnectionRepository();
                connectionRepository.initConnStrCompany(guidCompany);
                CompanyRepository companyRepository = new CompanyRepository(guidCompany);
                MigrateRepository migrateRepository = new MigrateRepository(guidCompany);

                // Adds ".zip" unless the path already ends with it. For example, "bk1" becomes
                // "bk1.zip", while "bk1.ZIP" becomes "bk1.ZIP.zip", because the check is
                // case-sensitive.
                string fileName = sourceIndexPath.EndsWith(".zip") ? sourceIndexPath : sourceIndexPath + ".zip";
                string backupType = string.Empty;

                try
                {
                    // A read failure records the failure and returns the GUID early, without
                    // calling HandleError.
                    backupType = companyRepository.getBackupType(pathBackup, fileName);
                }
                catch (Exception readFileException)
                {
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + readFileException.Message, ProviderProcess.RestoreIndex, guidProcess.ToString());
                    return guidProcess.ToString();
                }

                string companyFolder = String.Format("tmp_{0}", obSession.ControlTagSaci.GuidDSL);
                string controlDocumentPath = Path.Combine(Path.Combine(Path.Combine(destinationPath, obSession.ControlTagSaci.GuidDSL), companyFolder), "controlDocument.json");

                if (sourceIndexPath == null || sourceIndexPath.Equals(""))
                {
                    string msg = string.Format("{0} - {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "La ruta del respaldo es invalida");
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "La ruta del respaldo es invalida", this);
                    throw new Exception(msg);
                }

                // Compared in lower case. "sql" restores from sourceIndexPath as given, and
                // "lucene" uses the backup folder and the ".zip" file name. Any other value,
                // including empty, starts nothing and sets no record here.
                switch (backupType.ToLower())
                {

                    case "sql":
                        LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para restaurar SQL", this);
                        RestoreStorage.RestoreSQLStorage restore = new RestoreStorage.RestoreSQLStorage();
                        ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.RestoreIndex, guidProcess.ToString(), ProviderADD.Normal, null);
                        // Started at once and not awaited; exceptions inside the task do not reach
                        // the catch below.
                        var task = new Task(() => restore.restoreSQL(guidProcess.ToString(), obSession.ControlTagSaci.GuidDSL, sourceIndexPath, true));
                        task.Start();
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para restaurar SQL", this);
                        break;
                    case "lucene":
                        LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para restaurar Lucene", this);
                        ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.RestoreIndex, guidProcess.ToString(), ProviderADD.Normal, null);
                        SQLStorage.Repository.Restore.RestoreLuceneSQL repoRestore = new SQLStorage.Repository.Restore.RestoreLuceneSQL(obSession.ControlTagSaci.GuidDSL);
                        // StartNew also runs at once and is not awaited, so failures inside the
                        // restore do not reach this catch.
                        Task.Factory.StartNew(() => repoRestore.restore(pathBackup, fileName, guidProcess.ToString()));
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para restaurar Lucene", this);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure before a task starts is recorded under the process GUID and passed
                // to HandleError.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.RestoreIndex, guidProcess.ToString());
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
            }
            return guidProcess.ToString();
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string getBackupType(string guidSession, string sourceIndexPath)
        {
            // Resolves the backup file the same way RestoreIndex does, under indexLocationPath's
            // "respaldos" folder.
            string destinationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            string pathBackup = Path.Combine(destinationPath, "respaldos");
            string backupType = string.Empty;

            string guidCompany = string.Empty;

            // A failure in SessionLoad is not caught here and propagates to the caller.
            var obSession = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
            guidCompany = obSession.ControlTagSaci.GuidDSL;

            ConnectionRepository connectionRepository = new ConnectionRepository();
            connectionRepository.initConnStrCompany(guidCompany);
            CompanyRepository companyRepository = new CompanyRepository(guidCompany);
            MigrateRepository migrateRepository = new MigrateRepository(guidCompany);

            // Applies the same ".zip" suffix rule as RestoreIndex.
            string fileName = sourceIndexPath.EndsWith(".zip") ? sourceIndexPath : sourceIndexPath + ".zip";

            try
            {
                // Any exception while reading is swallowed, so an unreadable file returns an empty
                // string.
                backupType = companyRepository.getBackupType(pathBackup, fileName);
            }
            catch
            {
            }

            return backupType;

        }

    }
}
