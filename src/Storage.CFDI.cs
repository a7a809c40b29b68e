/*
 * Checks and deletes stored CFDI documents, reads a stored comprobante by document guid or by
 * UUID, reads a document's acuse content, and reads, installs and validates certificates. Most
 * methods first call SessionLoad and take the company index name from ControlTagSaci.GuidDSL. They
 * then build a parameter object and pass it to a repository, either one created for that call or
 * one held in a field. Most methods catch failures and pass them to DSLErrorHandler.HandleError,
 * then return the default or partial value built so far, so a caller can receive an empty object
 * instead of an exception. ValidateDeleteDocumentsCFDI returns the guids it accepts followed by
 * one message element, which is not a guid.
 */
using System;
using Convert = System.Convert;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ContentManager;
using ContentManager.Entities;
using DigitalStorageRepository.Parameters;
using DigitalStorageRepository.Parameters.Certificado;
using DigitalStorageRepository.Parameters.Comprobante;
using DigitalStorageRepository.Parameters.Index;
using DSLCommon;
using DSLCommon.CFD;
using DSLCommon.CFDI;
using DSLCommon.SQLStorage;
using DSLCommon.Utilities;
using IWCSQLStorage.Repository;
using Newtonsoft.Json;
using SaciEntities.Security;
using SaciEntities.Sessions.Etc;
using SaciReferences.ConfigurationServices;
using SQLStorage.Repository.Comprobante;
using SQLStorage.Repository.Index;
using SQLStorage.Repository.StoredProc;
using StoredProcOperations = SQLStorage.Repository.StoredProc.StoredProcOperations;
using StorageBaseEntities;
using StorageInterface;
using MetadataAppType = DSLCommon.MetadataAppType;
using MetadataType = DSLCommon.MetadataType;
using SQLStorage.Repository.Certificado;

namespace SQLStorage
{
	public partial class Storage : DigitalStorageBase
	{
		/// <summary>
		/// Delete CFDI documents
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="listado"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override string DeleteDocumentsCFDI(string guidSession, List<string> listado)
		{
			// msg starts as the association-error text and is replaced only inside the loop. An
			// empty listado returns that text unchanged, and so does a throw on the first
			// document, if HandleError returns.
			var msg = "";
			var totalDocs = 0;
			var deletedDocs = 0;
			try
			{
				msg = "El o los comprobantes no se pueden eliminar debido a que se encuentra asociado a documentos y/o pólizas: <br>";
				SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				// Each guid is deleted in list order. totalDocs and deletedDocs advance together
				// around DeleteDocumentCFDI, so after each successful deletion their difference is
				// 0 and msg becomes the success text. An exception from DeleteDocumentCFDI leaves
				// the ForEach at once and skips the remaining guids.
				listado.ForEach(guidDocument =>
				{
					totalDocs++;
					DeleteDocumentCFDI(guidSession, guidDocument);
					deletedDocs++;
					if (totalDocs - deletedDocs > 5)
					{
						msg += " y otros más";
					}
					if (deletedDocs == totalDocs)
					{
						msg = "Los documentos han sido eliminados.";
					}
					else
					{
						msg += "<br> desasocie el comprobante e intente de nuevo.";
					}
				});
				return msg;
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return msg;
		}

		/// <summary>
		/// Returns the documents that can be deleted, followed by a message for the ones that can't
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="listado"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override List<string> ValidateDeleteDocumentsCFDI(string guidSession, List<string> listado)
		{
			// These per-document variables are reset at the top of each loop pass, so values from
			// one guid never carry into the next. msg collects descriptions of the documents that
			// cannot be deleted.
			var msg = "";
			var totalDocs = 0;
			var deletableDocs = 0;
			var canDelete = true;
			var docDescription = string.Empty;
			var folio = string.Empty;
			var serie = string.Empty;
			var uuid = string.Empty;
			var sourceFile = string.Empty;
			var hasPdf = false;
			var docType = MetadataType.File;
			var deletable = new List<string>();
			try
			{
				msg = "El o los comprobantes no se pueden eliminar debido a que se encuentra asociado a documentos y/o pólizas: <br>";
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				sesion.CompanyGuid = sesion.ControlTagSaci.GuidDSL;
				// For each guid, the index row supplies the display fields and the document type,
				// and the associated documents then decide canDelete. A document with no
				// associations besides acuses stays deletable whatever its type.
				foreach (var guidDocument in listado)
				{
					totalDocs++;
					canDelete = true;
					hasPdf = false;
					folio = serie = uuid = sourceFile = string.Empty;
					docType = MetadataType.File;
					var keywordfilter = "\"guid:" + guidDocument + "\"";
					var param = new SearchDocumentParameter
					{
						IndexName = sesion.ControlTagSaci.GuidDSL,
						Keyword = keywordfilter
					};
					sesion.CompanyGuid = sesion.ControlTagSaci.GuidDSL;
					// A query repository is created for each guid. It is reused below for the
					// lookups of associated files.
					var queryViewRowsRepository = new QueryViewerRowsRepository(sesion.CompanyGuid);
					foreach (var row in queryViewRowsRepository.GetResult(param).rows)
					{
						// Each row is a JSON array of IndexTerm, and only the named terms below
						// are read. A later row overwrites values taken from an earlier one, and a
						// row that deserializes to null is skipped.
						var terms = JsonConvert.DeserializeObject<List<IndexTerm>>(row);
						if (terms != null)
						{
							foreach (var term in terms)
							{
								if (term.Name == "Folio")
								{
									folio = term.Value;
								}
								if (term.Name == "Serie")
								{
									serie = term.Value;
								}
								if (term.Name == "UUID" && !string.IsNullOrEmpty(term.Value))
								{
									// The UUID is shortened for the message: "12345678-aaaa-…"
									// becomes "12345678...". A value shorter than 8 characters is
									// kept whole with "..." appended.
									uuid = term.Value.Substring(0, Math.Min(term.Value.Length, 8)) + "...";
								}
								if (term.Name == "archivo origen")
								{
									sourceFile = term.Value;
								}
								if (term.Name == "Type_Ext")
								{
									// Enum.Parse throws on a Type_Ext value that is not a
									// MetadataType name. That ends the whole check through the
									// catch, and the result then holds the guids accepted so far
									// plus the message as built.
									docType = (MetadataType)Enum.Parse(typeof(MetadataType), term.Value);
								}
							}
						}
					}

					// Acuse documents are removed first, so they never count toward the
					// association limits tested below.
					var associated = GetAssociatedDocuments(guidSession, guidDocument);
					associated.RemoveAll(x => x.DocumentType == MetadataType.Acuse);

					// A non-file document linked to exactly one other document is deletable only
					// when that link is a file identified as its PDF. The file is identified
					// either by a description containing "PDF Comprobante" or by the source-file
					// match below.
					if (docType != MetadataType.File && associated.Count() == 1)
					{
						canDelete = false;
						if (MetadataType.File == associated[0].DocumentType)
						{
							if (GetMetadataApp(guidSession, associated[0].GuidDocument, MetadataAppType.Description).IndexOf("PDF Comprobante") >= 0)
							{
								hasPdf = true;
							}
							else
							{
								// Reads the linked file's index terms. The file counts as this
								// document's PDF when its "archivo origen" value without extension
								// equals the document's own source file; for example, sourceFile
								// "A100" matches "A100.pdf". The comparison is case-sensitive, and
								// the break leaves only the term loop, so remaining rows are still
								// scanned.
								var fileFilter = "\"guid:" + associated[0].GuidDocument + "\"";
								SearchDocumentMultiReturnParameter fileParam = new SearchDocumentMultipleValuesParameter
								{
									IndexName = sesion.ControlTagSaci.GuidDSL,
									Keyword = fileFilter,
									SortKeyword = "",
									SortReverse = false
								};
								foreach (var fileRow in queryViewRowsRepository.GetResult(fileParam).rows)
								{
									var fileTerms = JsonConvert.DeserializeObject<List<IndexTerm>>(fileRow);
									if (fileTerms != null)
									{
										foreach (var fileTerm in fileTerms)
										{
											if (fileTerm.Name == "archivo origen" && string.Compare(sourceFile, Path.GetFileNameWithoutExtension(fileTerm.Value)) == 0)
											{
												hasPdf = true;
												break;
											}
										}
									}
								}
							}
						}
						if (MetadataType.Acuse == associated[0].DocumentType || hasPdf)
						{
							canDelete = true;
						}
					}

					// With exactly two links, the same PDF test runs on whichever link is a file.
					// If both links are files, the second one is tested.
					if (docType != MetadataType.File && associated.Count() == 2)
					{
						canDelete = false;
						var fileIndex = -1;
						if (MetadataType.File == associated[0].DocumentType)
						{
							fileIndex = 0;
						}
						if (MetadataType.File == associated[1].DocumentType)
						{
							fileIndex = 1;
						}
						if (fileIndex >= 0)
						{
							if (GetMetadataApp(guidSession, associated[fileIndex].GuidDocument, MetadataAppType.Description).IndexOf("PDF Comprobante") >= 0)
							{
								hasPdf = true;
							}
							else
							{
								var fileFilter = "\"guid:" + associated[fileIndex].GuidDocument + "\"";
								SearchDocumentMultiReturnParameter fileParam = new SearchDocumentMultipleValuesParameter
								{
									IndexName = sesion.ControlTagSaci.GuidDSL,
									Keyword = fileFilter,
									SortKeyword = "",
									SortReverse = false
								};
								foreach (var fileRow in queryViewRowsRepository.GetResult(fileParam).rows)
								{
									var fileTerms = JsonConvert.DeserializeObject<List<IndexTerm>>(fileRow);
									if (fileTerms != null)
									{
										foreach (var fileTerm in fileTerms)
										{
											if (fileTerm.Name == "archivo origen" && string.Compare(sourceFile, Path.GetFileNameWithoutExtension(fileTerm.Value)) == 0)
											{
												hasPdf = true;
												break;
											}
										}
									}
								}
							}
						}
						if ((MetadataType.Acuse == associated[0].DocumentType && MetadataType.File == associated[1].DocumentType && hasPdf)
							|| (MetadataType.Acuse == associated[1].DocumentType && MetadataType.File == associated[0].DocumentType && hasPdf))
						{
							canDelete = true;
						}
					}

					// Any link on a File-type document, or more than two links on any other type,
					// blocks deletion whatever the checks above decided.
					if (docType == MetadataType.File && associated.Count() > 0)
					{
						canDelete = false;
					}
					if (docType != MetadataType.File && associated.Count() > 2)
					{
						canDelete = false;
					}

					// Accepted guids are kept in input order. deletableDocs counts them, so
					// totalDocs - deletableDocs is the number rejected so far.
					if (canDelete)
					{
						deletable.Add(guidDocument);
						deletableDocs++;
					}

					// Only the first five rejected documents are described. For example, with
					// seven rejected, the sixth and seventh add nothing here, and " y otros más"
					// is appended after the loop instead.
					if (!canDelete && totalDocs - deletableDocs <= 5)
					{
						docDescription = "Serie: " + serie + " Folio: " + folio + " UUID:" + uuid;
						// A File-type document is described by its source file name when that name
						// has more than three characters. Otherwise the description uses Serie,
						// Folio and the shortened UUID, any of which may be empty.
						if (docType == MetadataType.File && !string.IsNullOrEmpty(sourceFile) && sourceFile.Length > 3)
						{
							docDescription = "Nombre del archivo: " + sourceFile;
						}
						msg = msg + docDescription + "<br>";
					}
				}

				if (totalDocs - deletableDocs > 5)
				{
					msg += " y otros más";
				}
				// When every guid is deletable, this success text is replaced by an empty string
				// just below. An empty message therefore means no document was rejected, and an
				// empty listado also ends with an empty message.
				if (deletableDocs == totalDocs)
				{
					msg = "Los documentos han sido eliminados.";
				}
				else
				{
					msg += "<br> desasocie el comprobante e intente de nuevo.";
				}
				if (deletableDocs == totalDocs)
				{
					msg = "";
				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			// The message is appended as the last element even after an exception, so the list
			// always has at least one element and its final entry is never a guid.
			deletable.Add(msg);
			return deletable;
		}

		/// <summary>
		/// Get metadata document from index db
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidDocument"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.CFDI.Comprobante GetComprobanteCFDI(string guidSession, string guidDocument)
		{
			var comprobante = new DSLCommon.CFDI.Comprobante();
			try
			{
				var guiddocument = GuidHandler.GetGuid(guidDocument);
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				sesion.CompanyGuid = sesion.ControlTagSaci.GuidDSL;
				var meta = new DocumentPublicCertificate("PublicCertificate", guiddocument);
				var param = new DocumentCFDIParameter
				{
					IndexName = sesion.ControlTagSaci.GuidDSL,
					GuidDocument = guiddocument,
					TimeZone = sesion.ControlTagSaci.timeZone
				};
				// A new repository is built for the company on each call and stored in the field,
				// replacing any earlier one. On failure the empty Comprobante created above is
				// returned.
				_documentCFDIRepository = new DocumentCFDIRepository(sesion.CompanyGuid);
				comprobante = _documentCFDIRepository.GetResult(param);
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return comprobante;
		}

		/// <summary>
		/// Get metadata document from index db
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidDocument"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.CFD.Comprobante GetComprobanteCFD(string guidSession, string guidDocument)
		{
			var comprobante = new DSLCommon.CFD.Comprobante();
			try
			{
				var guiddocument = GuidHandler.GetGuid(guidDocument);
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				// Unlike the CFDI variant, this sets CompanyPath rather than CompanyGuid, and the
				// repository is built from that path.
				sesion.CompanyPath = sesion.ControlTagSaci.GuidDSL;
				var param = new DocumentCFDParameter
				{
					IndexName = sesion.ControlTagSaci.GuidDSL,
					GuidDocument = guiddocument,
					TimeZone = sesion.ControlTagSaci.timeZone
				};
				_documentCFDRepository = new DocumentCFDRepository(sesion.CompanyPath);
				comprobante = _documentCFDRepository.GetResult(param);
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return comprobante;
		}

		/// <summary>
		/// Gets the  document given the UUID
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="uuidDocument"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.CFDI.Comprobante GetComprobanteCFDIByUUID(string guidSession, string uuidDocument)
		{
			var comprobante = new DSLCommon.CFDI.Comprobante();
			var filename = string.Empty;
			var guidDocument = string.Empty;
			var indexpath = string.Empty;
			XmlDocument xmlDoc = null;

			xmlDoc = new XmlDocument();
			// A null XmlResolver stops the parser from fetching external resources, such as DTDs
			// referenced by the stored XML. The text reader below is set the same way.
			xmlDoc.XmlResolver = null;
			try
			{
				// Results are requested in reverse order with no sort keyword. Only the first row
				// returned is used.
				const bool sortReverse = true;
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				var keywordfilter = "\"uuid:" + uuidDocument + "\"";
				SearchDocumentMultiReturnParameter param = new SearchDocumentMultipleValuesParameter
				{ 
					IndexName = sesion.ControlTagSaci.GuidDSL, 
					Keyword = keywordfilter, 
					SortKeyword = string.Empty, 
					SortReverse = sortReverse
				};
				_queryViewRowsRepository = new QueryViewerRowsRepository(sesion.ControlTagSaci.GuidDSL);
				var queryViewRows = _queryViewRowsRepository.GetResult(param);
				if (queryViewRows.rows.Count() > 0)
				{
					indexpath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
					foreach (var  r in queryViewRows.rows)
					{
						// the row is the document's index terms; its metadata is rebuilt from the stored XML, as the host sent it
						guidDocument = JsonConvert.DeserializeObject<List<IndexTerm>>(r.ToString()).First(t => t.Name == "GuidDocument").Value;
						// First throws when the row has no GuidDocument term. The method then ends
						// through the catch and returns an empty Comprobante.
						xmlDoc.LoadXml(GetXMLDocument(guidSession, guidDocument));
						// The stored root element is wrapped as Metadata/Document/Document, and
						// the loops below walk that same path back down. The innermost node's
						// InnerXml is therefore exactly the stored root element's markup, and that
						// markup is what gets deserialized.
						xmlDoc.LoadXml("<Metadata><Document><Document>" + xmlDoc.DocumentElement.OuterXml + "</Document></Document></Metadata>");
						foreach (XmlNode parent in xmlDoc.ChildNodes)
						{
							if (parent.Name == "Metadata")
							{
								foreach (XmlNode child in parent.ChildNodes)
								{
									if (child.Name == "Document")
									{
										foreach (XmlNode hijo in child.ChildNodes)
										{
											if (hijo.Name == "Document")
											{
												// Create an XmlSerializer for type Comprobante.
												XmlSerializer ser =
													new XmlSerializer(typeof(DSLCommon.CFDI.Comprobante));

												XmlTextReader textReader = new XmlTextReader(new StringReader(hijo.InnerXml));
												textReader.XmlResolver = null;
												comprobante = (DSLCommon.CFDI.Comprobante)ser.Deserialize(textReader);
												return comprobante;
											}
										}
									}
								}
							}
						}
						// This is reached only if the wrapped path was not found. It stops after
						// the first row, so other rows with the same UUID are never tried.
						break;
					}

				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return comprobante;
		}

		/// <summary>
		/// Method that gets the result of a hacienda operation "Get Request" over a selected CFDI document. *PAC PROPS*
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidDocument"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.CFDI.Acuse GetAcuse(string guidSession, string guidDocument)
		{
			var wsAcuse = new DSLCommon.CFDI.Acuse();
			Stream stream = null;
			try
			{
				var guiddocument = GuidHandler.GetGuid(guidDocument);
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				var sqlCnn = new ConnectionRepository();
				sqlCnn.initConnStrCompany(sesion.ControlTagSaci.GuidDSL);
				var docRepo = new DocumentRepository(sesion.ControlTagSaci.GuidDSL);
				// The document type recorded in the repository is mapped to a DBDocumentType name
				// by SqlConnector and parsed case-insensitively. An unknown name makes Enum.Parse
				// throw into the catch.
				var doctype = docRepo.GetDocumentType(guiddocument.ToString()).Value;

				var dbDocumentType = SqlConnector.getBDDocumentType(doctype.ToString());
				var documentType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), dbDocumentType, true);
				var documents = new List<DocumentSearch>();
				documents.Add(new DocumentSearch
				{
					guidDocument = guiddocument.ToString(),
					dbDocumentType = documentType
				});
				// Content is requested for this single document. Only the first returned stream is
				// read: it is rewound to position 0 and its whole text is deserialized as an
				// Acuse.
				var contentDocs = new ContentManager.ContentManager().getContentDocs(sesion.ControlTagSaci.GuidDSL, documents);
				if (contentDocs.Count() > 0)
				{
					stream = contentDocs.Select(x => x.content).FirstOrDefault();
					stream.Position = 0;
					using (var reader = new StreamReader(stream))
					{
						wsAcuse = Serializer.DeserializeObject<DSLCommon.CFDI.Acuse>(reader.ReadToEnd());
						return wsAcuse;
					}
				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			finally
			{
				// On the success path the StreamReader's using block already disposes the stream.
				// This covers the paths where an exception occurs after the stream was obtained.
				if (stream != null)
				{
					stream.Dispose();
				}
			}
			return wsAcuse;
		}

		/// <summary>
		/// Gets the certificate associated to a guidDocument
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidCertificate"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.Certificado getCertificateComplete(string guidSession, string guidCertificate)
		{
			var certificado = new DSLCommon.Certificado();
			try
			{
				// GetGuid runs before the empty check. An empty guidCertificate that reaches the
				// check skips the lookup and returns an empty Certificado.
				var guiddocument = GuidHandler.GetGuid(guidCertificate);
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				if (!string.IsNullOrEmpty(guidCertificate))
				{
					var param = new CertificadoDocumentParameter
					{
						GuidDocument = guiddocument,
						IndexName = sesion.ControlTagSaci.GuidDSL,
						Rfc = sesion.ControlTagSaci.Rfc
					};
					// The lookup is keyed by document guid, company index and the session's RFC,
					// through the repository held in a field.
					certificado = _certificadoRepository.GetResult(param);

				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return certificado;
		}
		/// <summary>
		/// Gets the complete certificate info by guidDocument
		/// </summary>
		/// <param name="guidDSL"></param>
		/// <param name="guidCertificate"></param>
		/// <param name="rfc"></param>
		/// <returns></returns>
		public override DSLCommon.Certificado getCertificateCompleteWOSession(string guidDSL, string guidCertificate, string rfc)
		{
			var certificado = new DSLCommon.Certificado();
			try
			{
				// This is the same lookup as getCertificateComplete, but the index name and RFC
				// come from the arguments, so no session is loaded.
				var guiddocument = GuidHandler.GetGuid(guidCertificate);
				if (!string.IsNullOrEmpty(guidCertificate))
				{
					var param = new CertificadoDocumentParameter
					{
						GuidDocument = guiddocument,
						IndexName = guidDSL,
						Rfc = rfc
					};
					certificado = _certificadoRepository.GetResult(param);

				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return certificado;
		}

		/// <summary>
		/// Gets the certificate associated to a guidDocument
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidCertificate"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override CertificateInfo GetCertificateInfo(string guidSession, string guidCertificate)
		{
			var certInfo = new CertificateInfo();
			try
			{
				var guiddocument = GuidHandler.GetGuid(guidCertificate);
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				if (!string.IsNullOrEmpty(guidCertificate))
				{
					var param = new CertificadoDocumentParameter
					{
						GuidDocument = guiddocument,
						IndexName = sesion.ControlTagSaci.GuidDSL,
						Rfc = sesion.ControlTagSaci.Rfc
					};
					// Only the certificate's summary info is returned, from the info repository,
					// using the same key as getCertificateComplete. An empty guid gives an empty
					// CertificateInfo.
					certInfo = _certificadoInfoRepository.GetResult(param);

				}
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return certInfo;
		}

		/// <summary>
		/// Returns the isntalled certificates
		/// </summary>
		/// <param name="guidSession"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override CertificateInfo[] GetCertificateList(string guidSession)
		{
			var certs = new List<CertificateInfo>();
			try
			{
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				// Lists every certificate under the company index. On failure an empty array is
				// returned.
				certs = _certificadoInfoRepository.GetResults(sesion.ControlTagSaci.GuidDSL).ToList();
			}
			catch (Exception e)
			{
				DSLErrorHandler.HandleError(e, MethodBase.GetCurrentMethod().Name);
			}
			return certs.ToArray();
		}

		/// <summary>
		/// Install a certify inside "Certifcates" Db
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="cer"></param>
		/// <param name="key"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override string SetCertificate(string guidSession, string cer, string key, string password)
		{
			// The password arrives Base64-encoded, and its bytes are turned back into text with
			// the process's default encoding, so the sender's encoding must match. Invalid Base64
			// throws FormatException here, outside any catch.
			var passwordBytes = Convert.FromBase64String(password);
			password = Encoding.Default.GetString(passwordBytes);
			return SetCertificateBase(guidSession, cer, key, password);

		}

		/// <summary>
		/// Validates and stores a certificate pair under a fresh guid and returns that guid. The
		/// guid is generated before any check and returned even when validation fails, or when
		/// storing throws and HandleError returns, so a returned guid does not prove the pair was
		/// stored. Empty cer or key and a stored-procedure failure both surface as ExceptionDSL
		/// with code 12009.
		/// </summary>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override string SetCertificateBase(string guidSession, string cer, string key, string password)
		{
			var guiddocument = Guid.NewGuid();
			try
			{
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				if (!string.IsNullOrEmpty(cer) && !string.IsNullOrEmpty(key))
				{
					var cert = new DSLCommon.Certificado
					{
						LlavePrivada = key,
						LlavePublica = cer
					};
					var _document = new DocumentCertificate(sesion.ControlTagSaci.GuidDSL, guiddocument, sesion.ControlTagSaci.Rfc, cert);
					// ValidateDocument runs with the password. An error response aborts with its
					// own code and message, while a response with only warnings still lets the
					// pair be stored.
					var response = _document.ValidateDocument(password);
					if (!response.HasError)
					{
						cert.CertificateInf = new CertificateInfo();
						// The public part is decoded from Base64 into an X509Certificate2. It
						// fills the summary stored with the pair: serial number, validity period,
						// and subject and issuer names, which are empty when absent.
						var X509cert = new X509Certificate2(Convert.FromBase64String(cert.LlavePublica));
						cert.CertificateInf.SerialNumber = Util.getCertNumber(X509cert);
						cert.CertificateInf.NotBefore = X509cert.NotBefore;
						cert.CertificateInf.NotAfter = X509cert.NotAfter;
						cert.CertificateInf.SubjectName = X509cert.SubjectName != null ? X509cert.SubjectName.Name : "";
						cert.CertificateInf.IssuerName = X509cert.IssuerName != null ? X509cert.IssuerName.Name : "";
						cert.CertificateInf.GuidCertificate = guiddocument.ToString();
						// Warning code 12006 in the validation response marks the certificate as a
						// testing certificate. Any other outcome stores it as not testing.
						if (response.HasWarning && response.WarningCodError.Contains("12006"))
						{
							cert.CertificateInf.IsTestingCertificate = true;
						}
						else
						{
							cert.CertificateInf.IsTestingCertificate = false;
						}
						_storedProcOps = new StoredProcOperations(sesion.ControlTagSaci.GuidDSL);
						// The handler turns a stored-procedure failure reported through this event
						// into an ExceptionDSL with code 12009. It is attached before Create, so
						// it is in place when Create runs.
						_storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
						{
							throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
						};
						_storedProcOps.Create(cert);
					}
					else
					{
						throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), response.CodError,
							   new Exception(response.GetErrorMessageFromArray(response.ErrorMessage)));
					}
				}
				else
				{
					throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
				}
			}
			catch (Exception ex)
			{
				DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
			}
			return guiddocument.ToString();
		}

		/// <summary>
		/// Looks up a public certificate by serial number through the public-certificate
		/// repository. There is no exception handling here, so lookup errors reach the caller.
		/// </summary>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override DSLCommon.CertificadoPublico SearchPublicCertificateBySerie(string Serial)
		{
			var guiddocument = Guid.NewGuid();
			var meta = new DocumentPublicCertificate("PublicCertificate", guiddocument);
			var param = new CertificadoPublicoParameter{
				Serial = Serial
			};
			return _certificadoPublicoRepository.GetResult(param);
		}
		
		/// <summary>
		/// Install a certificate inside "Certificates" Db
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="cer"></param>
		/// <param name="key"></param>
		/// <param name="password"></param>
		/// <param name="rfc"></param>
		/// <returns></returns>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override string SetCertificateWithRFC(string guidSession, string cer, string key, string password, string rfc)
		{
			// Follows the same flow as SetCertificateBase, but the RFC comes from the argument
			// instead of the session. The stored object is taken from the validated document
			// rather than built here, so this method fills in no CertificateInfo. The returned
			// guid carries the same caveat: it does not prove the pair was stored.
			var guiddocument = Guid.NewGuid();
			try
			{
				var sesion = SessionLoad(guidSession, MethodBase.GetCurrentMethod());
				if (!string.IsNullOrEmpty(cer) && !string.IsNullOrEmpty(key))
				{
					var cert = new DSLCommon.Certificado
					{
						LlavePrivada = key,
						LlavePublica = cer
					};
					var _document = new DocumentCertificate(sesion.ControlTagSaci.GuidDSL, guiddocument, rfc, cert);
					var response = _document.ValidateDocument(password);
					if (!response.HasError)
					{
						_storedProcOps = new StoredProcOperations(sesion.ControlTagSaci.GuidDSL);
						_storedProcOps.OnStoredProcFailEvenHandler += (sender, args) =>
						{
							throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
						};
						_storedProcOps.Create((DSLCommon.Certificado)_document.GetDocument());
					}
					else
					{
						throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), response.CodError,
							   new Exception(response.GetErrorMessageFromArray(response.ErrorMessage)));
					}
				}
				else
				{
					throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
				}
			}
			catch (Exception ex)
			{
				DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
			}
			return guiddocument.ToString();
		}

		/// <summary>
		/// Lock certificate
		/// </summary>
		/// <param name="guidSession"></param>
		/// <param name="guidCertificate"></param>
		/// <param name="lockDocument"></param>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override void LockCertificate(string guidSession, string guidCertificate, bool lockDocument)
		{
		}

		/// <summary>
		/// Validates a public certificate on its own and reports whether a certificate with its
		/// serial number is already stored. The response stays null when cer is empty, because the
		/// 12009 exception is handled, or when validation itself throws.
		/// </summary>
		[Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public override ValidatePublicCerResponse ValidatePublicCertificate(string cer)
		{
			var guiddocument = Guid.NewGuid();
			ValidatePublicCerResponse response = null;

			try
			{
				if (!string.IsNullOrEmpty(cer))
				{
					var cert = new DSLCommon.CertificadoPublico
					{
						LlavePublica = cer
					};
					var doc = new DocumentPublicCertificate("PublicCertificate", guiddocument, cert);

					response = doc.ValidateDocument();
					// A non-null LlavePublica on the lookup result means a certificate with this
					// serial is stored. If validation returned no certificate, this access throws
					// into the catch and the response is returned with the flag left at its
					// default.
					if (SearchPublicCertificateBySerie(response.CertificadoPublico.CertificateInf.SerialNumber).LlavePublica != null)
					{
						response.isInDSLPublicCertificate = true;
					}
					else
					{
						response.isInDSLPublicCertificate = false;
					}
				}
				else
				{
					throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage));
				}
			}
			catch (Exception ex)
			{
				DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
			}
			return response;
		}
	}
}
