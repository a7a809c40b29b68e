/*
 * Saves certificates, documents, metadata, index records and security members by turning each
 * incoming object into a call to a named SQL stored procedure. Create, Update and Delete each read
 * the runtime type name of their argument and use it to choose a stored procedure name from the
 * application settings. They then build a list of SqlParameter values from the object's fields and
 * pass the list to one DataContext, along with a database label. The constructor builds that
 * DataContext once, using the company identifier, and every later call on the instance reuses it.
 * The outcome is not returned: each method reports it through the base class's OnStoredProcSuccess
 * or OnStoredProcFail notification.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using DigitalStorageRepository.StoredProc;
using SQLStorage.Repository.SQLQM;
using DigitalStorageRepository.Parameters.StoredProc;
using DigitalStorageRepository.Parameters.Document;
using DSLCommon.Entities;


namespace SQLStorage.Repository.StoredProc
{
    /// <summary>
    /// Overrides the repository-level StoredProcOperations with a version that targets SQL Server
    /// through System.Data.SqlClient parameters.
    /// </summary>
    public class StoredProcOperations : DigitalStorageRepository.StoredProc.StoredProcOperations
    {
        /// <summary>
        /// Built once per instance, so the company identifier set in the constructor applies to
        /// every stored procedure this object runs.
        /// </summary>
        DataContext _dataContext;

        /// <summary>
        /// The company identifier is copied onto the context before any operation runs. Callers
        /// that omit it get the default value.
        /// </summary>
        public StoredProcOperations(string GuidEmpresa = "")
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        /// <summary>
        /// Chooses a branch by comparing the argument's full runtime type name against fixed
        /// strings. A subclass or any other type matches no case: nothing is executed, and the
        /// success notification still fires with an empty result.
        /// </summary>
        public override void Create<T>(T parameter)
        {
            String _executionResult = string.Empty;
            List<IDataParameter> _parameters = new List<IDataParameter>();
            string _storedProc = string.Empty;

            try
            {
                // GetType().ToString() returns the namespace-qualified name. For example, a
                // DocumentRefGeneric argument yields "DSLCommon.Entities.DocumentRefGeneric", and
                // a List<object> yields "System.Collections.Generic.List`1[System.Object]", which
                // is the exact text the cases below compare against.
                String _type = parameter.GetType().ToString();

                switch (_type)
                {
                    // The certificate details written here do not come from the argument's own
                    // properties. They come from the result of ValidateDocument, so validation
                    // must succeed before any parameter is built.
                    case "StorageBaseEntities.DocumentPublicCertificate":
                        _storedProc = ConfigurationManager.AppSettings["Certificate.InsUpd"].ToString();
                        StorageBaseEntities.DocumentPublicCertificate _publicCertificateParameter = parameter as StorageBaseEntities.DocumentPublicCertificate;

                        // If validation throws, or if the returned object has no
                        // CertificadoPublico or CertificateInf, the exception is caught below and
                        // reported as a failure, and no stored procedure runs.
                        var _respuestaMetodo = _publicCertificateParameter.ValidateDocument();
			            var _certificateInfo = _respuestaMetodo.CertificadoPublico.CertificateInf;

                        _parameters.Add(new SqlParameter("@GuidDocument", _publicCertificateParameter.GuidDocument));
                        _parameters.Add(new SqlParameter("@LlavePublica", _respuestaMetodo.CertificadoPublico.LlavePublica));
                        _parameters.Add(new SqlParameter("@NumeroSerie", _certificateInfo.SerialNumber));
                        _parameters.Add(new SqlParameter("@FechaInicial", _certificateInfo.NotBefore));
                        _parameters.Add(new SqlParameter("@FechaFinal", _certificateInfo.NotAfter));
                        _parameters.Add(new SqlParameter("@SubjectName", _certificateInfo.SubjectName));
                        _parameters.Add(new SqlParameter("@IssuerName", _certificateInfo.IssuerName));
                        _parameters.Add(new SqlParameter("@IsTesting", _certificateInfo.IsTestingCertificate));

                        // The call's return value is ignored here. The caller instead receives the
                        // certificate serial number as the execution result.
                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "DB_Directory");
                        
                        // This case and the private-certificate case are the only ones that set a
                        // non-empty ExecutionResult. Every other case reports an empty string.
                        _executionResult = _certificateInfo.SerialNumber;
                        break;

                    // Unlike the public-certificate case, this case sends the private key as well
                    // as a status field, and it uses the stored procedure's own return value as
                    // the result.
                    case "DSLCommon.Certificado":
                        _storedProc = ConfigurationManager.AppSettings["PrivateCertificate.InsUpd"].ToString();
                        DSLCommon.Certificado _privateKeyParameter = parameter as DSLCommon.Certificado;

                        // new Guid(string) throws a FormatException when GuidCertificate is not a
                        // well-formed GUID. The catch block turns that into a failure notification
                        // before anything is executed.
                        _parameters.Add(new SqlParameter("@GuidDocument", new Guid(_privateKeyParameter.CertificateInf.GuidCertificate)));
                        _parameters.Add(new SqlParameter("@LlavePublica", _privateKeyParameter.LlavePublica));
                        _parameters.Add(new SqlParameter("@LlavePrivada", _privateKeyParameter.LlavePrivada));
                        _parameters.Add(new SqlParameter("@NumeroSerie", _privateKeyParameter.CertificateInf.SerialNumber));
                        _parameters.Add(new SqlParameter("@FechaInicial", _privateKeyParameter.CertificateInf.NotBefore));
                        _parameters.Add(new SqlParameter("@FechaFinal", _privateKeyParameter.CertificateInf.NotAfter));
                        _parameters.Add(new SqlParameter("@SubjectName", _privateKeyParameter.CertificateInf.SubjectName));
                        _parameters.Add(new SqlParameter("@IssuerName", _privateKeyParameter.CertificateInf.IssuerName));
                        _parameters.Add(new SqlParameter("@ActualCSDStatus", _privateKeyParameter.CertificateInf.ActualCSDStatus));
                        // Sent as the text "true" or "false". The public-certificate case sends
                        // the same flag as a bool.
                        _parameters.Add(new SqlParameter("@IsTesting", _privateKeyParameter.CertificateInf.IsTestingCertificate ? "true" : "false"));

                        // Whatever string ExecuteStoredProc returns becomes the ExecutionResult
                        // passed to the success handlers.
                        _executionResult = _dataContext.ExecuteStoredProc(_storedProc, _parameters, "");
                        break;

                    // A plain string argument is treated as a whole XML document and sent as one
                    // parameter to the same procedure that the Metadata case uses.
                    case "System.String":
                        _storedProc = ConfigurationManager.AppSettings["Document.InsUpd"].ToString();
                        String _xmlFile = parameter as String;

                        _parameters.Add(new SqlParameter("@pXmlFile", _xmlFile));

                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "");
                        break;

                    // Uses the same "Document.InsUpd" setting as the string case but sends a
                    // different, much longer parameter list. The two paths therefore rely on the
                    // configured procedure accepting either shape.
                    case "DSLCommon.Metadata":
                        _storedProc = ConfigurationManager.AppSettings["Document.InsUpd"].ToString();
                        DSLCommon.Metadata _metadataParameter = parameter as DSLCommon.Metadata;

                        _parameters.Add(new SqlParameter("@Type", _metadataParameter.Type));
                        _parameters.Add(new SqlParameter("@Path", _metadataParameter.Path));
                        _parameters.Add(new SqlParameter("@Hash", _metadataParameter.Hash));
                        _parameters.Add(new SqlParameter("@Status", _metadataParameter.Status));
                        _parameters.Add(new SqlParameter("@ApplicationType", _metadataParameter.MetadataApp));
                        // Fields that Metadata does not carry are sent as empty strings rather
                        // than left out, so every named parameter is always present in the call.
                        _parameters.Add(new SqlParameter("@MetadataEstatusApp", ""));
                        _parameters.Add(new SqlParameter("@UserResponsibleApp", ""));
                        _parameters.Add(new SqlParameter("@ReferenceApp", _metadataParameter.Reference));
                        _parameters.Add(new SqlParameter("@NotesApp", ""));
                        _parameters.Add(new SqlParameter("@TimeStamp", _metadataParameter.TimeStamp));
                        _parameters.Add(new SqlParameter("@ProcessApp", ""));
                        _parameters.Add(new SqlParameter("@NoPaymentStatusapp", ""));
                        _parameters.Add(new SqlParameter("@ClaveDescripcion", ""));
                        _parameters.Add(new SqlParameter("@SourceFile", ""));

                        _parameters.Add(new SqlParameter("@Type_Otro", ""));
                        // Type is sent twice: once as @Type and again as @Type_Ext.
                        _parameters.Add(new SqlParameter("@Type_Ext", _metadataParameter.Type));
                        _parameters.Add(new SqlParameter("@IdTipoDocumento", ""));
                        _parameters.Add(new SqlParameter("@StartPeriodDate", ""));
                        _parameters.Add(new SqlParameter("@EndPeriodDate", ""));
                        _parameters.Add(new SqlParameter("@Period", ""));
                        _parameters.Add(new SqlParameter("@Year", ""));
                        _parameters.Add(new SqlParameter("@TotalPayRoll", ""));
                        _parameters.Add(new SqlParameter("@SalaryType", ""));
                        _parameters.Add(new SqlParameter("@EmisionDate", ""));

                        // The document GUID is added after the fixed block of empty values.
                        // SqlParameters are matched by name, not position, so their order here
                        // does not affect binding.
                        _parameters.Add(new SqlParameter("@Guid", _metadataParameter.GuidDocument));
                        _parameters.Add(new SqlParameter("@AggregationType", ""));
                        _parameters.Add(new SqlParameter("@Comment", ""));

                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "");
                        break;
                    
                    // Inserts one member's read and write permissions for an index. The
                    // application and member type enums are sent as their names via ToString().
                    case "StorageBaseEntities.IndexSecurityMember":
                        _storedProc = ConfigurationManager.AppSettings["IndexSecurityMember.Ins"].ToString();
                        StorageBaseEntities.IndexSecurityMember _eInIndexSecurityMemberParameter = parameter as StorageBaseEntities.IndexSecurityMember;

                        _parameters.Add(new SqlParameter("@GuidOwner", _eInIndexSecurityMemberParameter.member.guid));
                        _parameters.Add(new SqlParameter("@GuidCompany", _eInIndexSecurityMemberParameter.index));
                        _parameters.Add(new SqlParameter("@ApplicationType", _eInIndexSecurityMemberParameter.application.ToString()));
                        _parameters.Add(new SqlParameter("@MemberType", _eInIndexSecurityMemberParameter.member.type.ToString()));
                        _parameters.Add(new SqlParameter("@Read", _eInIndexSecurityMemberParameter.read));
                        _parameters.Add(new SqlParameter("@Write", _eInIndexSecurityMemberParameter.write));
                        
                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "DB_Directory");
                        break;

                    // Expects a list whose first element is the IndexMetadata and whose last
                    // element is the company session. Any items in between are ignored.
                    case "System.Collections.Generic.List`1[System.Object]":
                        _storedProc = ConfigurationManager.AppSettings["IndexMetadata.Ins"].ToString();
                        List<Object> _parametersIndex = parameter as List<Object>;
                        StorageBaseEntities.IndexMetadata _eInIndexMetadataParameter = null;
                        SaciEntities.Sessions.Etc.ObSession _companySessionParameter = null;

                        // An empty list leaves the switch without any database call, and the
                        // success notification still follows.
                        if (!_parametersIndex.Any())
                            break;

                        // The "as" casts give null when an element has a different type. The first
                        // dereference below then throws, and that exception is reported through
                        // the fail notification.
                        _eInIndexMetadataParameter = _parametersIndex.FirstOrDefault() as StorageBaseEntities.IndexMetadata;
                        _companySessionParameter = _parametersIndex.LastOrDefault() as SaciEntities.Sessions.Etc.ObSession;

                        // Derives four table names from the index GUID. For example, a guid of
                        // d4e5f6a7-1b2c-4d3e-8f90-a1b2c3d4e5f6 produces
                        // "document_d4e5f6a7-1b2c-4d3e-8f90-a1b2c3d4e5f6_metadata", and likewise
                        // for the content and "other_" tables.
                        String _DocumentsMetadataTableName = string.Format("document_{0}_metadata", _eInIndexMetadataParameter.guid);
                        String _DocumentsContentTableName = string.Format("document_{0}_content", _eInIndexMetadataParameter.guid);
                        String _OthersMetadataTableName = string.Format("other_{0}_metadata", _eInIndexMetadataParameter.guid);
                        String _OthersContentTableName = string.Format("other_{0}_content", _eInIndexMetadataParameter.guid);

                        _parameters.Add(new SqlParameter("@GuidCompany", _eInIndexMetadataParameter.guid));
                        _parameters.Add(new SqlParameter("@Version", _eInIndexMetadataParameter.version));
                        _parameters.Add(new SqlParameter("@NombreEmpresa", _companySessionParameter.Company));
                        _parameters.Add(new SqlParameter("@DB_DocumentsMetadata", _DocumentsMetadataTableName));
                        _parameters.Add(new SqlParameter("@DB_DocumentsContent", _DocumentsContentTableName));
                        _parameters.Add(new SqlParameter("@DB_OthersMetadata", _OthersMetadataTableName));
                        _parameters.Add(new SqlParameter("@DB_OthersContent", _OthersContentTableName));
                        // Synchronisation, accessibility and time stamp are passed as stored on
                        // the IndexMetadata. Update, by contrast, replaces the synchronisation
                        // value with the current time.
                        _parameters.Add(new SqlParameter("@Syncronized", _eInIndexMetadataParameter.synchronized));
                        _parameters.Add(new SqlParameter("@Accesibility", _eInIndexMetadataParameter.accessibility));
                        _parameters.Add(new SqlParameter("@TimeStamp", _eInIndexMetadataParameter.timeStamp));
                        _parameters.Add(new SqlParameter("@Alias", _eInIndexMetadataParameter.alias));
                        _parameters.Add(new SqlParameter("@RFC", ""));
                        _parameters.Add(new SqlParameter("@CompanyPath", _companySessionParameter.CompanyPath));
                        _parameters.Add(new SqlParameter("@GuidOwner", _companySessionParameter.Guid));

                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "DB_Directory");
                        break;

                    // The GUID argument names the company whose schema is created. This procedure
                    // is run against the "MASTER" label instead of "DB_Directory".
                    case "System.Guid":
                        _storedProc = ConfigurationManager.AppSettings["StoredProcCreateSchema"].ToString();
                        // A missing setting makes AppSettings return null, so ToString() throws. A
                        // non-numeric value makes Convert.ToInt32 throw. In both cases the failure
                        // is reported and no schema call is made.
                        int _maxSizeIndexDBParameter = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeDB"].ToString());
                        int _maxSizeIndexLogDBParameter = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeLogDB"].ToString());
                        // Going through object is needed because a generic T cannot be cast to
                        // Guid directly. This boxes the value and then unboxes it.
                        Guid _companyGuid = (Guid)(Object)parameter;

                        // The GUID is sent as its string form here, whereas Update passes the
                        // index's guid field unchanged.
                        _parameters.Add(new SqlParameter("@GuidCompany", _companyGuid.ToString()));
                        _parameters.Add(new SqlParameter("@MaxSizeDBMB", _maxSizeIndexDBParameter));
                        _parameters.Add(new SqlParameter("@MaxSizeLogDB", _maxSizeIndexLogDBParameter));

                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "MASTER");
                        break;
                   
                    // Links two documents. The time stamp is taken from the local clock at call
                    // time, not from the argument.
                    case "DSLCommon.Entities.DocumentRefGeneric":
                        _storedProc = ConfigurationManager.AppSettings["Reference.InsUpd"].ToString();
                        DocumentRefGeneric _documentReferenceParameter = parameter as DocumentRefGeneric;
                        
                        _parameters.Add(new SqlParameter("@Guid_Relacionado", _documentReferenceParameter.guidRelacionado));
                        _parameters.Add(new SqlParameter("@Guid_Pertenece", _documentReferenceParameter.guidPertence));
                        _parameters.Add(new SqlParameter("@ApplicationType", _documentReferenceParameter.applicationType));
                        _parameters.Add(new SqlParameter("@Comment", _documentReferenceParameter.comment));
                        _parameters.Add(new SqlParameter("@TimeStamp", DateTime.Now));
                        _parameters.Add(new SqlParameter("@ForceExp", _documentReferenceParameter.forceSetReference));
                        _parameters.Add(new SqlParameter("@TypeExpForce", _documentReferenceParameter.forceTypeExp));

                        // This overload of ExecuteStoredProc takes a DatabaseType value where the
                        // other cases pass a label string.
                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, DatabaseType.OTHER);
                        break;                    
                }

                // This runs inside the try block, so an exception thrown by a success handler is
                // caught and reported again through the fail notification.
                OnStoredProcSuccess(this, new StoredProcSuccessEventArgs()
                {
                    ExecutionResult = _executionResult
                });
            }
            catch (Exception _exception)
            {
                // Every exception from lookup, parameter building or execution ends here. It is
                // handed to the fail handlers and not rethrown, so callers see errors only through
                // that notification.
                OnStoredProcFail(this, new StoredProcFailEventArgs()
                {
                    StoredProcException = _exception
                });
            }
        }

        /// <summary>
        /// Uses the same type-name dispatch as Create. The IndexMetadata case makes two database
        /// calls in a fixed order, and a type that matches no case still produces a success
        /// notification with an empty result.
        /// </summary>
        public override void Update<T>(T parameter)
        {
            String _executionResult = string.Empty;
            List<IDataParameter> _parameters = new List<IDataParameter>();
            string _storedProc = string.Empty;

            try
            {
                String _type = parameter.GetType().ToString();

                switch (_type)
                {
                    // Rewrites the index record in the directory and then runs the schema
                    // procedure for the same company. If the first call throws, the schema call is
                    // skipped.
                    case "StorageBaseEntities.IndexMetadata":
                        _storedProc = ConfigurationManager.AppSettings["IndexMetadata.Ins"].ToString();
                        StorageBaseEntities.IndexMetadata _parameterIndex = parameter as StorageBaseEntities.IndexMetadata;
                        // Formatted as a 24-hour local time with seconds and no fraction, so the
                        // synchronisation value is sent as text rather than as a DateTime.
                        DateTime _currentTime = DateTime.Now;
                        string _DateFormat = "yyyy-MM-dd HH:mm:ss";
                        string _SyncronizedTime = _currentTime.ToString(_DateFormat);

                        _parameters.Add(new SqlParameter("@GuidCompany", _parameterIndex.guid));
                        _parameters.Add(new SqlParameter("@Version", _parameterIndex.version));
                        _parameters.Add(new SqlParameter("@Syncronized", _SyncronizedTime));
                        _parameters.Add(new SqlParameter("@Accesibility", _parameterIndex.accessibility.ToString()));
                        _parameters.Add(new SqlParameter("@Alias", _parameterIndex.alias));
                        _parameters.Add(new SqlParameter("@TimeStamp", _parameterIndex.timeStamp));

                        // Uses the same naming pattern as Create for the four tables, so an
                        // updated index keeps pointing at the tables derived from its GUID.
                        _parameters.Add(new SqlParameter("@DB_DocumentsMetadata", string.Format("document_{0}_metadata", _parameterIndex.guid)));
                        _parameters.Add(new SqlParameter("@DB_DocumentsContent", string.Format("document_{0}_content", _parameterIndex.guid)));
                        _parameters.Add(new SqlParameter("@DB_OthersMetadata", string.Format("other_{0}_metadata", _parameterIndex.guid)));
                        _parameters.Add(new SqlParameter("@DB_OthersContent", string.Format("other_{0}_content", _parameterIndex.guid)));

                        // The first call goes to the directory. Its parameter list is not reused,
                        // because the schema procedure expects a different set of names.
                        _dataContext.ExecuteStoredProc(_storedProc, _parameters, "DB_Directory");

                        // Unlike the other lookups, this one has no ToString() call, so a missing
                        // setting gives a null procedure name instead of an immediate exception.
                        _storedProc = ConfigurationManager.AppSettings["StoredProcCreateSchema"];
                        int _maxSizeIndexDBParameter = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeDB"].ToString());
                        int _maxSizeIndexLogDBParameter = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeLogDB"].ToString());

                        List<IDataParameter> _parameterCreateSchema = new List<IDataParameter>();
                        // A fresh list is built so that none of the directory parameters above are
                        // sent to the schema procedure.
                        _parameterCreateSchema.Add(new SqlParameter("@GuidCompany", _parameterIndex.guid));
                        _parameterCreateSchema.Add(new SqlParameter("@MaxSizeDBMB", _maxSizeIndexDBParameter));
                        _parameterCreateSchema.Add(new SqlParameter("@MaxSizeLogDB", _maxSizeIndexLogDBParameter));

                        _dataContext.ExecuteStoredProc(_storedProc, _parameterCreateSchema, "MASTER");
                        break;

                    // Sends only the index GUID and the member's RFC tag text, using the setting
                    // named "IndexMetadata.Ins".
                    case "StorageBaseEntities.IndexSecurityMember":
                        _storedProc = ConfigurationManager.AppSettings["IndexMetadata.Ins"].ToString();
                        StorageBaseEntities.IndexSecurityMember _parameterUpdateSecurityMember = parameter as StorageBaseEntities.IndexSecurityMember;

                        // A member with no tags leads to no database call, and the success
                        // notification is still raised.
                        if (_parameterUpdateSecurityMember.member.MemberTags.Count() > 0)
                        {
                            // Takes the text of the first tag whose type is RFC. If no tag has
                            // that type, the result is null.
                            String _PersonRFC = _parameterUpdateSecurityMember.member.MemberTags
                            .Where(x => x.type == StorageBaseEntities.MemberTagType.RFC)
                            .Select(j => j.text).FirstOrDefault();

                            // Without an RFC tag nothing is executed, so an update can report
                            // success even though it wrote nothing.
                            if (_PersonRFC != null)
                            {
                                _parameters.Add(new SqlParameter("@GuidCompany", _parameterUpdateSecurityMember.index));
                                _parameters.Add(new SqlParameter("@RFC", _PersonRFC));

                                _dataContext.ExecuteStoredProc(_storedProc, _parameters, "DB_Directory");
                            }
                        }
                        break;
                }

                // ExecutionResult is never assigned in Update, so success handlers always receive
                // an empty string.
                OnStoredProcSuccess(this, new StoredProcSuccessEventArgs()
                {
                    ExecutionResult = _executionResult
                });
            }
            catch (Exception _exception)
            {
                OnStoredProcFail(this, new StoredProcFailEventArgs()
                {
                    StoredProcException = _exception
                });
            }
        }

        /// <summary>
        /// Unlike Create and Update, the cases only choose the procedure, the parameters and the
        /// database label. A single ExecuteStoredProc call after the switch then runs whichever was
        /// chosen.
        /// </summary>
        public override void Delete<T>(T parameter)
        {
            List<IDataParameter> _parameters = new List<IDataParameter>();
            string _storedProc = string.Empty;
            String _executionResult = string.Empty;
            // Keeps its empty starting value for the reference and CFDI cases, and that empty
            // value is what gets passed as the label below.
            String _dataBaseTypeString = string.Empty;

            try
            {
                String _type = parameter.GetType().ToString();

                switch (_type)
                {
                    // Removes a document reference identified by the document, the related
                    // document and the application type. No label is set for this case.
                    case "DigitalStorageRepository.Parameters.Document.DocumentRefParameter":
                        _storedProc = ConfigurationManager.AppSettings["Reference.Delete"].ToString();
                        
                        DocumentRefParameter _referenceParameter = parameter as DocumentRefParameter;
                        _parameters.Add(new SqlParameter("@pGuidDocument", _referenceParameter.GuidDocumento));
                        _parameters.Add(new SqlParameter("@RelatedGuidDocuments", _referenceParameter.GuidPertenece));
                        _parameters.Add(new SqlParameter("@ApplicationType", _referenceParameter.ApplicationType));

                        break;

                    // A string argument is read as a company GUID in text form, and the whole
                    // index is deleted from the directory.
                    case "System.String":
                        _storedProc = ConfigurationManager.AppSettings["Index.Delete"].ToString();

                        _parameters.Add(new SqlParameter("@GuidCompany", parameter.ToString()));

                        // Both the index and security-member deletions are sent to "DB_Directory";
                        // the other cases leave the label empty.
                        _dataBaseTypeString = "DB_Directory";

                        break;

                    case "StorageBaseEntities.IndexSecurityMember":
                        _storedProc = ConfigurationManager.AppSettings["SecurityMember.Delete"].ToString();
                        StorageBaseEntities.IndexSecurityMember _parameterDeleteSecurityMember = parameter as StorageBaseEntities.IndexSecurityMember;

                        _parameters.Add(new SqlParameter("@GuidOwner", _parameterDeleteSecurityMember.member.guid));
                        _parameters.Add(new SqlParameter("@GuidCompany", _parameterDeleteSecurityMember.index));

                        _dataBaseTypeString = "DB_Directory";

                        break;

                    // Removes a CFDI document by its GUID. The extra flag is always sent as 1.
                    case "DigitalStorageRepository.Parameters.StoredProc.DeleteDocumentCFDIParameter":

                        _storedProc = ConfigurationManager.AppSettings["DocumentoCFDI.Delete"].ToString();
                        DeleteDocumentCFDIParameter _deleteCFDIDocumentParameter = parameter as DeleteDocumentCFDIParameter;

                        _parameters.Add(new SqlParameter("@puGuidDocument", _deleteCFDIDocumentParameter.GuidDocumento));
                        // Sent as the integer 1 rather than a bool.
                        _parameters.Add(new SqlParameter("@pbDeleteDocument", 1));

                        _dataBaseTypeString = "";

                        break;
                }

                // Runs after the switch for every type, including one that matched no case. In
                // that situation the procedure name and the parameter list are still at their
                // initial empty values.
                _dataContext.ExecuteStoredProc(_storedProc, _parameters, _dataBaseTypeString);

                // Raised only once ExecuteStoredProc has returned without throwing. The result
                // string is always empty in Delete.
                OnStoredProcSuccess(this, new StoredProcSuccessEventArgs()
                {
                    ExecutionResult = _executionResult
                });
            }
            catch (Exception _exception)
            {
                OnStoredProcFail(this, new StoredProcFailEventArgs()
                {
                    StoredProcException = _exception
                });
            }
        }
    }
}
