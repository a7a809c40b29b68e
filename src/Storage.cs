/*
 * Provides per-tenant read access to stored documents, their status, references and XML content,
 * plus registration of public certificates. Public methods that take a session GUID first call
 * SessionLoad. SessionLoad reads the [Feature] attribute of the calling method, authorizes it
 * against the session, and returns a session whose ControlTagSaci.GuidDSL names the tenant. That
 * tenant GUID is then used to build a repository, or a ContentManager query, for that tenant. The
 * WOSession variants and GetXMLString take the tenant GUID directly and skip the session and
 * authorization step. Failures are passed to DSLErrorHandler.HandleError; if it returns, each
 * method returns the default value it set at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using System.Reflection;

using DSLCommon;

using IWCSQLStorage.Repository;

using SaciEntities.Security;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;

using StorageInterface;


using SaciReferences.ConfigurationServices;
using SaciReferences.SecurityService;
using SaciReferences.SessionsServices;

using SQLStorage.Repository.Index;

using SQLStorage.Repository.Metadata;

using IWCSQLStorage.Repository.Parameters;
using SQLStorage.Repository.Certificado;
using ContentManager;
using DocumentType = ContentManager.DocumentType;


using SQLStorage.Repository;
using System.Net.Sockets;
using StorageBaseEntities;
using SQLStorage.Repository.Comprobante;
using SQLStorage.Repository.Acuse;

using SQLStorage.Repository.Document;
using ContentManager.Entities;

using System.Runtime.ExceptionServices;
using System.Transactions;

using System.Data.SqlClient;
using DigitalStorageRepository.Parameters.Document;

using Newtonsoft;
using Newtonsoft.Json;

using SQLStorage.Repository.StoredProc;
using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
using UtilsExtensions;
using SQLStorage.Repository.Declaracion;
using DigitalStorageRepository.Parameters.Certificado;

namespace SQLStorage
{
    public partial class Storage : DigitalStorageBase
    {
        /// <summary>
        /// Among the shown methods, _config is read only by SetPublicCertificate, and
        /// _sessionService backs SessionLoad and SessionLoaded. Both clients are created once in
        /// the constructor and reused by every call on this instance.
        /// </summary>
        private ConfigurationClient _config;
        private ISessionServices _sessionService;
        /// <summary>
        /// Created in the constructor, where initConnStrSpecial is called on it. The XML readers
        /// instead build their own ConnectionRepository on each call and call initConnStrCompany
        /// with the tenant GUID.
        /// </summary>
        private ConnectionRepository _connRepo;
        private string _guidEmpresa;

        private const int INDEXVERSION_UPDATED_1030 = 1030;
        private const string INDEXVERSION_UPDATED_STR_1030 = "1.0.3.0";

        /// <summary>
        /// These repositories are first built in the constructor, most with an empty tenant GUID.
        /// Several methods overwrite a field with an instance bound to the caller's tenant, so
        /// afterwards the field holds the instance from the most recent such call on this object.
        /// </summary>
        private QueryViewerRowsRepository _queryViewRowsRepository;
        private TextDocumentRepository _textDocumentRepository;
        private MetadaRepository _metadataRepository;
        private CertificadoPublicoRepository _certificadoPublicoRepository;
        private CertificadoInfoRepository _certificadoInfoRepository;
        private CertificadoRepository _certificadoRepository;
        private CreateIndexRepository _createIndexRepository;
        private ReIndexRepository _reIndexRepository;
        private IndexMetadataRepository _indexMetadataRepository;
        private IndexRepository _indexRepository;
        private LockDocumentCertificateRepository _lockDocumentCertificateRepository;
        private Repository.Documento.Documento _DocumentoRepository;
        private DocumentStatusRepository _documentStatusRepository;
        private DocumentCFDIRepository _documentCFDIRepository;
        private DocumentCFDRepository _documentCFDRepository;
        private AcuseCFDIRepository _acuseCFDIRepository;
        private DocumentActualStatusRepository _documentActualStatusRepository;
        private IndexInfoRepository _indexInfoRepository;
        private IndexTagRepository _indexTagRepository;
        private IndexDocumentAssociatedRepository _indexDocumentAssocietedRepository;
        private IndexDocumentRefRepository _indexDocumentRefRepository;
        private CRUDIndexRepository _crudIndexRepository;
        private DocumentRefRepository _documentRefRepository;
        private MetadataDocumentRefRepository _metadataDocumentRefRepository;
        private DocumentStringRepository _documentStringRepository;
        private HeaderPublicCertRepository _hedaderPublicCertRepository;

        /// <summary>
        /// SetPublicCertificate replaces this field with a new instance on each call, so its event
        /// handlers are attached to a fresh object rather than piling up on one shared instance.
        /// </summary>
        private StoredProcOperations _storedProcOps;
        private DeclaracionRepository _declaracionRepository;

        #region Multi-Tenancy
        /// <summary>
        /// Carga la session basandose en el Guid de la session recibido
        /// </summary>
        /// <param name="guidSession">Guid de la session existente</param>
        /// <returns>ObjSession</returns>
        /// 
        private ObSession SessionLoad(string guidSession, MethodBase currentMethod)
        {
            // Returns the deserialized ObSession for a session GUID after checking that the
            // session may use the feature declared on currentMethod. Callers pass
            // MethodInfo.GetCurrentMethod(), so the public method itself must carry a [Feature]
            // attribute.
            var session = new ObSession();
            try
            {
                // The session service returns the value stored under the key "ObSession" for this
                // session GUID, and SessionHandler.GetSession turns that value into the ObSession
                // object.
                session = new DSLCommon.Utilities.SessionHandler().GetSession(_sessionService.GetValueObSession(new Session { guid = guidSession }, "ObSession"));
                // GetCustomAttributes is called with inherit set to true on the method passed in.
                // new Guid throws if the string returned for the attribute is not in GUID form,
                // and that failure also ends as code 12401.
                string   guidFeature = GuidFeatureAttribute.Get(currentMethod.GetCustomAttributes(typeof(FeatureAttribute), true));
                // Authorization runs only after the session has been read, so an existing session
                // without rights to this feature still fails here.
                new SecurityServicesClient().Authorize(guidSession, new Guid(guidFeature));
            }
            catch (Exception ex)
            {
                // Every failure in the block, whether lookup, deserialization or authorization, is
                // rethrown as ExceptionDSL code 12401. The message joins the dictionary text and
                // the original message as "text : original", and the inner exception carries
                // "12401 : original".
                throw new DSLCommon.ExceptionDSL(string.Format("{0} : {1}",
                       DSLCommon.DSLErrorHandler.DSLErrorConvert("12401").SaciMessage, ex.Message)
                       , "12401", new Exception("12401 : " + ex.Message));
            }
            return session;
        }

        /// <summary>
        /// Carga la session basandose en el guid de la session recibida
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <returns>ObjSession</returns>
        private Session SessionLoaded(string guidSession, MethodBase currentMethod)
        {
            // Performs the same feature authorization as SessionLoad but returns the plain Session
            // from _sessionService.GetSession instead of the deserialized ObSession. Failures map
            // to the same 12401 ExceptionDSL.
            Session session = null;
            try
            {
                //Llamada al servicio de sesiones.
                session = _sessionService.GetSession(new Session { guid = guidSession });
                string guidFeature = GuidFeatureAttribute.Get(currentMethod.GetCustomAttributes(typeof(FeatureAttribute), true));
                new SecurityServicesClient().Authorize(guidSession, new Guid(guidFeature));
            }
            catch (Exception ex)
            {
                throw new DSLCommon.ExceptionDSL(string.Format("{0} : {1}",
                    DSLCommon.DSLErrorHandler.DSLErrorConvert("12401").SaciMessage, ex.Message)
                    , "12401", new Exception("12401 : " + ex.Message));
            }
            return session;
        }

        /// <summary>
        /// Turns a pipe-separated list of error codes into a pipe-separated list of their
        /// dictionary messages, keeping the order of the input.
        /// </summary>
        public string GetErrorMessageFromArray(string listError)
        {
            StringBuilder SB = new StringBuilder();
            try
            {
                if (listError != string.Empty)
                {
                    // Empty entries are dropped, so leading, trailing or doubled pipes add
                    // nothing: "A||B|" yields the two entries A and B.
                    List<string> errorsList = listError.Split('|').Where(w=>w != string.Empty).ToList();

                        foreach (string errorResource in errorsList)                      
                          {                                                   

                            DSLErrorDictionary errorEntry = DSLErrorHandler.DSLErrorConvert(errorResource);

                            // When the dictionary has no message for a code, the code itself is
                            // kept, so unknown codes still appear in the output.
                            string res = errorEntry.SaciMessage != string.Empty ? errorEntry.SaciMessage : errorResource;
                            // Each item is prefixed with a pipe, so the result starts with "|".
                            // For codes A and B with messages mA and mB the return is "|mA|mB",
                            // and an empty input returns an empty string.
                            SB.Append("|" + res);
                        }
                           
                    }                
            }

            catch (Exception ex)
            {
            }

            // The catch block is empty, so a failure part way returns whatever was appended so
            // far. A null input passes the empty-string check, fails in Split, and returns an
            // empty string.
            return SB.ToString();
        }

        #endregion
        /// <summary>
        /// Creates the session and configuration clients and every repository field, mostly with an
        /// empty tenant GUID; methods that need a tenant build their own bound instances later.
        /// </summary>
        public Storage()
        {
            _sessionService = new SessionServicesClient();
            _config = new ConfigurationClient();

            _queryViewRowsRepository = new QueryViewerRowsRepository("");
            _textDocumentRepository = new TextDocumentRepository();
            _metadataRepository = new MetadaRepository("");
            _certificadoPublicoRepository = new CertificadoPublicoRepository("");
            _lockDocumentCertificateRepository = new LockDocumentCertificateRepository();
            _documentStatusRepository = new DocumentStatusRepository("");
            _documentCFDIRepository = new DocumentCFDIRepository("");
            _documentCFDRepository = new DocumentCFDRepository("");
            _acuseCFDIRepository = new AcuseCFDIRepository();
            _documentActualStatusRepository = new DocumentActualStatusRepository("");
            _indexInfoRepository = new IndexInfoRepository("");
            _indexTagRepository = new IndexTagRepository();
            _indexDocumentAssocietedRepository = new IndexDocumentAssociatedRepository();
            _indexDocumentRefRepository = new IndexDocumentRefRepository();
            _crudIndexRepository = new CRUDIndexRepository("");
            _documentRefRepository = new DocumentRefRepository("");
            _metadataDocumentRefRepository = new MetadataDocumentRefRepository("");
            _documentStringRepository = new DocumentStringRepository("");
            _hedaderPublicCertRepository = new HeaderPublicCertRepository("");
            _createIndexRepository = new CreateIndexRepository("");
            _reIndexRepository = new ReIndexRepository();
            _indexMetadataRepository = new IndexMetadataRepository();
            _indexRepository = new IndexRepository("");
            _storedProcOps = new StoredProcOperations("");
            _certificadoInfoRepository = new CertificadoInfoRepository();
            _certificadoRepository = new CertificadoRepository();

            // initConnStrSpecial runs once, after all repositories exist; the company connection
            // for a tenant is set up later inside the individual XML methods.
            _connRepo = new ConnectionRepository();
            _connRepo.initConnStrSpecial();
        }

        #region Document

        /// <summary>
        /// Permite consultar el estatus actual de un documento
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidDocument">GUID del documento al cual se le consultará el estatus</param>
        /// <returns>ActualStatus</returns>
        /// 

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override DSLCommon.ActualStatus GetActualDocumentStatus(string guidSession, string guidDocument)
        {
            // Reads the current status row of a document for the caller's tenant and cleans the
            // error fields before returning.
            ActualStatus actualStatusDS = new ActualStatus();
            try
            {
                // GuidHandler.GetGuid runs before the session is loaded, so any failure it raises
                // comes before the session service is contacted.
                Guid GuidDocument = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                // The DocumentStatusDS built from the document Guid and the tenant GUID is the
                // object passed to GetResult below.
                DocumentStatusDS par = new DocumentStatusDS(GuidDocument, Session.ControlTagSaci.GuidDSL);
                DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter docParms =
                    new DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter();

                docParms.GuidDoc = GuidDocument;
                docParms.Session = Session;

                // The field is replaced by a repository bound to the caller's tenant GUID; the
                // constructor's instance with an empty GUID is not used for this query.
                _documentActualStatusRepository = new DocumentActualStatusRepository(Session.ControlTagSaci.GuidDSL);
                actualStatusDS = _documentActualStatusRepository.GetResult<DocumentStatusDS>(par);

                // The stored code is looked up in the error dictionary and replaced by the entry's
                // AdminPAQCode property, or by an empty string when that property is null. The raw
                // stored code is therefore never returned as it was read.
                actualStatusDS.CodeError = DSLErrorHandler.DSLErrorConvert(actualStatusDS.CodeError).AdminPAQCode != null ?
                    DSLErrorHandler.DSLErrorConvert(actualStatusDS.CodeError).AdminPAQCode : string.Empty;
                // A null Error becomes an empty string, so callers never receive null in either
                // error field after a successful read.
                actualStatusDS.Error = actualStatusDS.Error != null ? actualStatusDS.Error : string.Empty;
            }
            catch (Exception ex)
            {
                // Any failure, including 12401 from SessionLoad, goes to HandleError with this
                // method's name. If HandleError returns, the caller gets the status object as it
                // stood, which is the empty one from the start when the failure came before
                // GetResult.
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return actualStatusDS;
        }

        /// <summary>
        /// Permite obtener la referencia a los documentos asociados a un documento
        /// </summary> 
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidReference">GUID del documento al cual se le obtendran los documentos asociados</param>
        /// <returns>List<DocumentRef></returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DSLCommon.DocumentRef> GetAssociatedDocuments(string guidSession, string guidReference)
        {
            // Authorization happens here through SessionLoad. The query itself is delegated to
            // GetAssociatedDocumentsWOSession with the session's tenant GUID, so both methods run
            // the same query for the same tenant and reference.
            List<DSLCommon.DocumentRef> documentRef = new List<DSLCommon.DocumentRef>();
            try
            {
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                documentRef = GetAssociatedDocumentsWOSession(Session.ControlTagSaci.GuidDSL, guidReference);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return documentRef;
        }

        /// <summary>
        /// Permite obtener la referencia a los documentos asociados a un documento sin necesidad de una sesión.
        /// </summary> 
        /// <param name="guidDSL">GUID de control de tenencia.</param>
        /// <param name="guidReference">GUID del documento al cual se le obtendran los documentos asociados.</param>
        /// <returns>List DocumentRef.</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DSLCommon.DocumentRef> GetAssociatedDocumentsWOSession(string guidDSL, string guidReference)
        {
            // Takes the tenant GUID directly and performs no session or feature check, so any
            // authorization must be done by the caller. An empty list is returned when an error is
            // handled.
            List<DSLCommon.DocumentRef> documentRef = new List<DSLCommon.DocumentRef>();
            try
            {
                // Only GuidRelacionado is set here. IsAssociated and GetAssociatedDocumentsRPC
                // also set GuidPertenece to the same reference, while GetAssociatedDocumentsCount
                // uses this same single-field filter.
                DigitalStorageRepository.Parameters.Document.DocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.DocumentRefParameter
                {
                    GuidRelacionado = guidReference
                };

                _documentRefRepository = new DocumentRefRepository(guidDSL);

                documentRef = _documentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.DocumentRefParameter>(Param).ToList();
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return documentRef;
        }

        /// <summary>
        /// Permite obtener el status de un documento
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidDocument">GUID del documento para obtener el status</param>
        /// <returns>MetadataEstatus</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override MetadataEstatus GetDocumentStatus(string guidSession, string guidDocument)
        {
            // NONE is returned only when a failure is handled before the status is read.
            MetadataEstatus status = MetadataEstatus.NONE;
            try
            {
                Guid guidDoc = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                // A local repository is used instead of the _documentStatusRepository field, so
                // this method leaves the field untouched.
                DocumentStatusRepository documentStatusRepository = new DocumentStatusRepository(Session.ControlTagSaci.GuidDSL);
                DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter docParms = new DigitalStorageRepository.Parameters.Document.DocumentStatusDSParameter
                {
                    GuidDoc = guidDoc,
                    Session = Session
                };

                // The numeric status is cast straight to MetadataEstatus, and C# does not check
                // enum casts, so a stored number with no matching member comes back as an unnamed
                // enum value.
                status = (MetadataEstatus)documentStatusRepository.GetResult(docParms).Status.Value;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            return status;
        }

        /// <summary>
        /// Permite obtener el estado del documento
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidDocument">GUID de la session</param>
        /// <returns>string</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetStatusDocument(string guidSession, string guidDocument)
        {
            return "";
        }

        /// <summary>
        /// Permite obtener el XML de un documento deseado
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidDocument">GUID de un documento</param>
        /// <returns>string</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetXMLDocument(string guidSession, string guidDocument)
        {
            // Reads a document's stored content as text in four steps: authorize the session,
            // resolve the document type for the tenant, fetch the content through ContentManager,
            // and read the first returned stream. An empty string is returned when an error is
            // handled.
            string xml = string.Empty;
            Stream XMLStream = null;
            try
            {
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                string guidDSL = Session.ControlTagSaci.GuidDSL;

                ContentManager.ContentManager cm = new ContentManager.ContentManager();
                List<ContentManager.Entities.DocumentSearch> docSearches = new List<ContentManager.Entities.DocumentSearch>();

                // The tenant's company connection string is set up first, ahead of the
                // DocumentRepository query, the same order used in the other two XML readers.
                new ConnectionRepository().initConnStrCompany(guidDSL);
                OutPutParameter docType = new DocumentRepository(guidDSL).GetDocumentType(guidDocument);
                // getBDDocumentType maps the stored type value to the name of a DBDocumentType
                // member; an empty result is treated the same as a missing type.
                string strDocType = DSLCommon.SQLStorage.SqlConnector.getBDDocumentType(docType.Value.ToString());

                // A missing type or an empty mapped name ends in ExceptionDSL 12107, which the
                // catch below hands to HandleError.
                if (docType.Value != null && !strDocType.Equals(""))
                {
                    // Parse ignores case, so the mapped name only has to match a DBDocumentType
                    // member up to letter case; a name with no match throws ArgumentException.
                    DBDocumentType dBDocType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), strDocType, true);

                    docSearches.Add(new ContentManager.Entities.DocumentSearch()
                    {
                        guidDocument = guidDocument,
                        dbDocumentType = dBDocType
                    });

                    // An empty result is also reported as 12107, so a known type with no stored
                    // content looks the same to the caller as an unknown document.
                    var blobs = cm.getContentDocs(guidDSL, docSearches);
                    if (blobs.Count() > 0)
                    {
                        XMLStream = blobs.FirstOrDefault().content;
                        // The stream is rewound so ReadToEnd starts at the first byte, whatever
                        // position the content manager left it at.
                        XMLStream.Position = 0;

                        // Disposing the StreamReader also disposes XMLStream. The finally block
                        // disposes it again, which covers a stream that was assigned but never
                        // wrapped, for example when setting Position throws.
                        using (StreamReader stream = new StreamReader(XMLStream))
                        {
                            xml = stream.ReadToEnd();
                        }
                    }
                    else
                    {
                        throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                            "12107",
                            new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                    }
                }
                else
                {
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                    "12107",
                    new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                if (XMLStream != null)
                    XMLStream.Dispose();
            }

            return xml;
        }

        /// <summary>
        /// Permite obtener el XML de un documento deseado sin necesidad de una sesion.
        /// </summary>
        /// <param name="guidDSL">GUID de control de tenencia.</param>
        /// <param name="guidDocument">GUID de un documento.</param>
        /// <returns>String.</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetXMLDocumentWOSession(string guidDSL, string guidDocument)
        {
            // Follows the same steps as GetXMLDocument but takes the tenant GUID directly, with no
            // session load or feature check.
            string xml = string.Empty;
            Stream XMLStream = null;
            try
            {
                ContentManager.ContentManager cm = new ContentManager.ContentManager();
                List<ContentManager.Entities.DocumentSearch> docSearches = new List<ContentManager.Entities.DocumentSearch>();

                new ConnectionRepository().initConnStrCompany(guidDSL);
                OutPutParameter docType = new DocumentRepository(guidDSL).GetDocumentType(guidDocument);
                string strDocType = DSLCommon.SQLStorage.SqlConnector.getBDDocumentType(docType.Value.ToString());

                if (docType.Value != null && !strDocType.Equals(""))
                {
                    // This parse is case-sensitive on the upper-cased stored value, so the value
                    // must name a DocumentType member written in capitals. Otherwise
                    // ArgumentException stops the read before the content lookup.
                    DocumentType documentType = (DocumentType)Enum.Parse(typeof(DocumentType), docType.Value.ToString().ToUpper());
                    DBDocumentType dBDocType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), strDocType, true);

                    docSearches.Add(new ContentManager.Entities.DocumentSearch()
                    {
                        guidDocument = guidDocument,
                        dbDocumentType = dBDocType
                    });

                    var blobs = cm.getContentDocs(guidDSL, docSearches);
                    if(blobs.Count() > 0)
                    {
                        XMLStream = blobs.FirstOrDefault().content;
                        XMLStream.Position = 0;

                        using (StreamReader stream = new StreamReader(XMLStream))
                        {
                            xml = stream.ReadToEnd();
                        } 
                    }
                    else
                    {
                        throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                            "12107",
                            new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                    }  
                }
                else
                {
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                    "12107",
                    new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                if (XMLStream != null)
                    XMLStream.Dispose();
            }

            return xml;
        }

        /// <summary>
        /// Permite obtener el documento txt
        /// </summary>
        /// <param name="guidDSL">GUID de control de tenencia</param>
        /// <param name="guidDocument">GUID del documento</param>
        /// <returns>string</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string GetXMLString(string guidDSL, string guidDocument)
        {
            // Follows the same flow as GetXMLDocumentWOSession without the DocumentType parse, and
            // calls GuidHandler on the document string first. The raw string, not the parsed Guid,
            // is what reaches the repository and the content manager.
            string xml = string.Empty;
            Stream XMLStream = null;
            try
            {
                Guid guidDoc = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);

                ContentManager.ContentManager cm = new ContentManager.ContentManager();
                List<ContentManager.Entities.DocumentSearch> docSearches = new List<ContentManager.Entities.DocumentSearch>();

                new ConnectionRepository().initConnStrCompany(guidDSL);
                OutPutParameter docType = new DocumentRepository(guidDSL).GetDocumentType(guidDocument);
                string strDocType = DSLCommon.SQLStorage.SqlConnector.getBDDocumentType(docType.Value.ToString());

                if (docType.Value != null && !strDocType.Equals(""))
                {
                    DBDocumentType dBDocType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), strDocType, true);

                    docSearches.Add(new ContentManager.Entities.DocumentSearch()
                    {
                        guidDocument = guidDocument,
                        dbDocumentType = dBDocType
                    });

                    var blobs = cm.getContentDocs(guidDSL, docSearches);
                    if (blobs.Count() > 0)
                    {
                        XMLStream = blobs.FirstOrDefault().content;
                        XMLStream.Position = 0;

                        using (StreamReader stream = new StreamReader(XMLStream))
                        {
                            xml = stream.ReadToEnd();
                        }
                    }
                    else
                    {
                        throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                            "12107",
                            new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                    }
                }
                else
                {
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage,
                    "12107",
                    new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12107").SaciMessage));
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                if (XMLStream != null)
                    XMLStream.Dispose();
            }

            return xml;
        }

        #endregion

        #region Certificate

        /// <summary>
        /// Permite obtener un objeto RecordCSDStatus
        /// </summary>
        /// <param name="SerialNumber">Número de serie de un certificado</param>
        /// <returns>RecordCSDStatus</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override RecordCSDStatus GetFullCSDStatus(string SerialNumber)
        {
            // Returns the result of the static DocumentPublicCertificate.GetFullCSDStatus for the
            // serial number. No session is loaded and nothing is caught here, so its exceptions
            // reach the caller.
            Guid guidMasterDocument = Guid.NewGuid();
            return StorageBaseEntities.DocumentPublicCertificate.GetFullCSDStatus(SerialNumber);
        }

        /// <summary>
        /// Stores a public certificate through a stored procedure and returns the ExecutionResult
        /// reported by the success event. Null or empty input fails with 12009, and null is
        /// returned when an error is handled.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string SetPublicCertificate(string certificate)
        {
            Guid guidMasterDocument = Guid.NewGuid();
            StorageBaseEntities.DocumentPublicCertificate indexMasterDocument = null;
            string serial = string.Empty;

            // This read sits outside the try block, so an exception from the configuration client
            // reaches the caller without going through HandleError.
            string recurso = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            try
            {
                if (!string.IsNullOrEmpty(certificate))
                {
                    CertificadoPublico cpub = new CertificadoPublico()
                    {
                        LlavePublica = certificate
                    };

                    indexMasterDocument = new StorageBaseEntities.DocumentPublicCertificate("PublicCertificate", guidMasterDocument, cpub);
                    // A new instance is created on each call, so the two lambdas below are the
                    // only handlers attached to it.
                    _storedProcOps = new StoredProcOperations("");
                    // If the fail event is raised on this thread during Create, this exception
                    // leaves Create and reaches the catch below as code 12009.
                    _storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
                    {
                        throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12009").SaciMessage,
                                "12009",
                                new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
                    };

                    // The lambda captures serial, so the value written here is what the return
                    // statement after Create sees.
                    _storedProcOps.OnStoredProcSuccessEventHandler += (sender, args) =>
                    {
                        serial = args.ExecutionResult;
                    };

                    // The same GUID passed to the entity constructor is set on it again before
                    // Create is called.
                    indexMasterDocument.GuidDocument = guidMasterDocument;
                    _storedProcOps.Create(indexMasterDocument);

                    // serial holds the ExecutionResult only if the success event fired during
                    // Create; otherwise the empty string set at the start is returned.
                    return serial;
                }
                else
                {
                    // Null or empty certificate text is rejected with code 12009, the same code as
                    // a failed stored procedure, so callers cannot tell the two cases apart by
                    // code.
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12009").SaciMessage,
                                "12009",
                                new Exception(DSLCommon.DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            // Reached only after HandleError returns from a handled failure, so in that case
            // callers get null rather than an empty string.
            return null;
        }
        #endregion

        #region Status

        /// <summary>
        /// Permite obtener el tipo de documento
        /// </summary>
        /// <param name="guidSession">Guid de la session</param>
        /// <param name="guidDocument">Guid del documento a obtener</param>
        /// <returns>MetadataType</returns>
        /// 
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override MetadataType GetDocumentType(string guidSession, string guidDocument)
        {
            // Authorizes the session, then takes the type from the document's metadata. None is
            // returned only when an error is handled.
            MetadataType type = MetadataType.None;
            try
            {
                Guid GuidDocument = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                // GetMetadata receives the original session GUID and the document GUID as
                // Guid.ToString renders it, in lower-case hyphenated form, so other input
                // spellings are normalized first.
                DSLCommon.Metadata metadata = GetMetadata(guidSession, GuidDocument.ToString());

                if (metadata != null)
                {
                    type = metadata.Type;
                }
                else
                {
                    // Missing metadata is reported as code 12102, and the inner exception carries
                    // only the code text.
                    throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12102").SaciMessage,
                    "12102", new Exception("12102"));
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return type;
        }

        /// <summary>
        /// Verifica si hay documentos asociados a un documento en un servicio repositorio
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidReference">GUID del documento para verificar sus asociaciones</param>
        /// <returns>bool</returns>
        /// 
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override bool IsAssociated(string guidSession, string guidReference)
        {
            // Returns true when at least one reference row matches the reference GUID in both
            // GuidPertenece and GuidRelacionado. Returns false when none match or when an error is
            // handled.
            bool iAssociated = false;
            try
            {
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                 DigitalStorageRepository.Parameters.Document.DocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.DocumentRefParameter
                 {
                    GuidPertenece = guidReference,
                    GuidRelacionado = guidReference
                };

                _documentRefRepository = new DocumentRefRepository(Session.ControlTagSaci.GuidDSL);
                // Only the count is compared with zero; the rows themselves are discarded.
                if (_documentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.DocumentRefParameter>(Param).Count() > 0)
                {
                    iAssociated = true;
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }
            return iAssociated;
        }

        /// <summary>
        /// Permite obtener la cantidad de referencias que posee un documento
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidReference">GUID del documento al cual se le obtendrá la cantidad de asociaciones</param>
        /// <returns>int</returns>
        /// 
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override int GetAssociatedDocumentsCount(string guidSession, string guidReference)
        {
            // Counts rows with the same single-field filter as GetAssociatedDocumentsWOSession.
            // Returns 0 when none match or when an error is handled.
            int countAssociated = 0;
            try
            {
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                DigitalStorageRepository.Parameters.Document.DocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.DocumentRefParameter
                {
                    GuidRelacionado = guidReference
                };

                _documentRefRepository = new DocumentRefRepository(Session.ControlTagSaci.GuidDSL);
                countAssociated = _documentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.DocumentRefParameter>(Param).Count();
              }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return countAssociated;
        }

        /// <summary>
        /// Permite obtener el listado de los documentos relacionados
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidReference">GUID del documento el cual se consultará de los documentos relacionados</param>
        /// <returns>List<DocumentRef></returns>
        /// 
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DSLCommon.DocumentRef> GetAssociatedDocumentsRPC(string guidSession, string guidReference)
        {
            // Uses the same two-field filter as IsAssociated, so it returns the rows behind that
            // method's answer. The parameter is built before SessionLoad runs, but the repository
            // is created only with the session's tenant GUID.
            List<DSLCommon.DocumentRef> documentRef = new List<DSLCommon.DocumentRef>();
            try
            {
                DigitalStorageRepository.Parameters.Document.DocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.DocumentRefParameter
                {
                    GuidPertenece = guidReference,
                    GuidRelacionado = guidReference
                };
                _documentRefRepository = new DocumentRefRepository(SessionLoad(guidSession, MethodInfo.GetCurrentMethod()).ControlTagSaci.GuidDSL);
                documentRef = _documentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.DocumentRefParameter>(Param).ToList();
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodInfo.GetCurrentMethod().Name);
            }

            return documentRef;
        }

        /// <summary>
        /// Permite obtener un listado de las referencias que tiene un documento
        /// </summary>
        /// <param name="guidSession">GUID de la session</param>
        /// <param name="guidDocument">GUID del documento al cual se le consultarán las referencias</param>
        /// <returns>List<MetadataDocumentRef></returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DSLCommon.MetadataDocumentRef> GetDocumentRefs(string guidSession, string guidDocument)
        {
            // Lists the metadata references of a document for the caller's tenant. GuidHandler
            // runs on the input first, and the original string is what goes into GuidDocumento.
            List<DSLCommon.MetadataDocumentRef> docRefs = new List<DSLCommon.MetadataDocumentRef>();

            try
            {
                Guid GuidDocument = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                var Session = SessionLoad(guidSession, MethodInfo.GetCurrentMethod());
                DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter
                {
                    GuidDocumento = guidDocument
                };

                _metadataDocumentRefRepository = new MetadataDocumentRefRepository(Session.ControlTagSaci.GuidDSL);
                docRefs = _metadataDocumentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter>(Param).ToList();
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }

            return docRefs;
        }

        /// <summary>
        /// Permite obtener un listado de las referencias que tiene un documento sin necesidad de una sesión.
        /// </summary>
        /// <param name="indexGuid">GUID de control de tenencia</param>
        /// <param name="guidDocument">GUID del documento al cual se le consultarán las referencias</param>
        /// <returns>List<MetadataDocumentRef></returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override List<DSLCommon.MetadataDocumentRef> GetDocumentRefsWOSession(string indexGuid, string guidDocument)
        {
            // Runs the same query as GetDocumentRefs, with indexGuid used directly as the tenant
            // GUID for the repository and no session or feature check.
            List<DSLCommon.MetadataDocumentRef> docRefs = new List<DSLCommon.MetadataDocumentRef>();

            try
            {
                Guid GuidDocument = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter Param = new DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter
                {
                    GuidDocumento = guidDocument
                };

                _metadataDocumentRefRepository = new MetadataDocumentRefRepository(indexGuid);
                docRefs = _metadataDocumentRefRepository.GetResults<DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter>(Param).ToList();
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }

            return docRefs;
        }
        #endregion
    }
}
