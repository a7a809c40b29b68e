/*
 * Builds a Metadata for one stored document of the company given as the index name.
 * GetMetadata(GuidDocument) first asks the document repository for the document's type. It maps
 * that type's leading letters to a content database and loads the document's content stream
 * through ContentManager. The raw bytes are wrapped in a serialized DSLCommon.Document: base64 for
 * CFDI and BINARY types, cleaned XML text for the rest. The result is then stamped with a hash,
 * the current time, the type and the GUID. The other overrides return null or do nothing.
 */
using DSLCommon;
using DSLCommon.SQLStorage;
using IWCSQLStorage.Repository;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using System.Data.SqlClient;


namespace SQLStorage.Entities
{
    public class MetadataDocument : StorageBaseEntities.MetadataDocument
    {
        /// <summary>
        /// Company key taken from the constructor's index name; used for the connection setup, the
        /// document repository and the content lookup.
        /// </summary>
        string GuidCompany = "";
        public MetadataDocument(string IndexName) : base(IndexName)
        {
            GuidCompany = IndexName;
        }

        /// <summary>
        /// Returns null for any term and value; only the GuidDocument overload below builds
        /// metadata.
        /// </summary>
        public override Metadata GetMetadata(string term, string value)
        {
            return null;
        }
        public override Metadata GetMetadata()
        {
            return null;
        }
        public override void SetMetadata()
        {

        }
        public override void WorkerUpdateFile(string doctoSer)
        {

        }

        public override Metadata GetMetadata(String GuidDocument)
        {
            Metadata _metadata = new Metadata();

            IWCSQLStorage.Repository.ConnectionRepository connectionRepository = new ConnectionRepository();
            // Sets up the company connection before the repository and the content manager are
            // used below.
            connectionRepository.initConnStrCompany(GuidCompany);

            IWCSQLStorage.Repository.DocumentRepository documentRepository = new IWCSQLStorage.Repository.DocumentRepository(GuidCompany);
            ContentManager.ContentManager _contentManager = new ContentManager.ContentManager();
            IWCSQLStorage.Repository.Parameters.OutPutParameter Document_Type = null;
            Document_Type = documentRepository.GetDocumentType(GuidDocument);
            List<ContentManager.Entities.DocumentSearch> list = new List<ContentManager.Entities.DocumentSearch>();
            // Captures the leading run of letters, possibly empty: an uppercased type "XML2"
            // yields "XML", and one starting with a digit yields "".
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"([a-zA-Z]*)");
            System.Text.RegularExpressions.Match m2 = regEx.Match(Document_Type.Value.ToString().ToUpper());
            String baseDatos = DSLCommon.SQLStorage.SqlConnector.getBDDocumentType(m2.Value);
            String doctoType = m2.Value.ToString().ToLower();
            // The letter prefix is mapped to a database name, which is parsed case-insensitively
            // into DBDocumentType; a name with no enum member makes Enum.Parse throw.
            ContentManager.DBDocumentType dbDocumentType = (ContentManager.DBDocumentType)Enum.Parse(typeof(ContentManager.DBDocumentType), baseDatos, true);
            list.Add(new ContentManager.Entities.DocumentSearch { guidDocument = GuidDocument, dbDocumentType = dbDocumentType });
            IEnumerable<ContentManager.Entities.ContentDocument> docsCnt = _contentManager.getContentDocs(GuidCompany, list);
            // Uses the first returned entry's stream; no entries, or a null stream, ends with a
            // null result.
            System.IO.Stream content = docsCnt.Count() > 0 ? docsCnt.FirstOrDefault().content : null;
            if (content == null)
            {
                return null;
            }
            // Rewinds and sizes the buffer to the whole stream so all content is read from the
            // start.
            content.Position = 0;
            byte[] buffer = new byte[content.Length];
            content.Read(buffer, 0, (int)content.Length);
            String strDecompressed = System.Text.Encoding.UTF8.GetString(buffer);
            if (content != null)
            {
                content.Dispose(); ;
            }
            // A document whose content decodes to empty text gives no metadata.
            if (strDecompressed.Equals(String.Empty))
            {
                return null;
            }
            SaciEntities.Sessions.Etc.TimeZone timeZone = new SaciEntities.Sessions.Etc.TimeZone();
            
            // doctoType is the lowercased letter prefix, so it is compared against the lowercased
            // enum names.
            if (doctoType.Equals(ContentManager.DocumentType.CFDI.ToString().ToLower()) || doctoType.Equals(ContentManager.DocumentType.BINARY.ToString().ToLower()))
            {
                String extension = System.IO.Path.GetExtension(docsCnt.FirstOrDefault().filename);

                // The original bytes, not the UTF-8 text, are base64-encoded so binary content
                // survives unchanged.
                String str64 = Convert.ToBase64String(buffer);
                DSLCommon.Document d = new Document();
                d.Body = DSLCommon.Serializer.GetXMLElement("<string>" + str64 + "</string>");
                d.Compressed = false;
                // The extension minus its dot picks the DocumentType, e.g. "file.pdf" gives
                // ".pdf", then "PDF", parsed case-sensitively.
                d.Type = (DSLCommon.DocumentType)Enum.Parse(typeof(DocumentType), extension.Trim().ToUpper().Substring(1, extension.Length - 1));
                Metadata _xmlMetadata = new Metadata();
                _metadata.Document = DSLCommon.Serializer.GetXMLElement(DSLCommon.Serializer.SerializeObject(d));
            }
            else
            {

                DSLCommon.Document d = new Document();
                // Non-binary content is taken as XML text, with invalid characters removed before
                // it is parsed into the body.
                d.Body = DSLCommon.Serializer.GetXMLElement(DSLCommon.Util.removeInvalidCharacters(strDecompressed));
                d.Compressed = false;
                d.Type = DocumentType.XML;
                Metadata _xmlMetadata = new Metadata();
                _metadata.Document = DSLCommon.Serializer.GetXMLElement(DSLCommon.Serializer.SerializeObject(d));
            }

            String hash = string.Empty;

            hash = String.Empty;
            // Serializing the Document, deserializing it and serializing only its Body makes the
            // hash depend on the body alone, not on Type or Compressed.
            hash = DSLCommon.Util.GetHashCodeFromString(DSLCommon.Serializer.SerializeObject(DSLCommon.Serializer.DeserializeObject<Document>(DSLCommon.Serializer.SerializeObject(_metadata.Document)).Body));

            _metadata.Hash = hash;
            // Local time of this call, not the document's own date.
            _metadata.TimeStamp = DateTime.Now;
            // Parsed from the full document type value, not its letter prefix, and
            // case-sensitively, so that value must name a MetadataType member exactly.
            _metadata.Type = (MetadataType)Enum.Parse(typeof(MetadataType), Document_Type.Value.ToString());
            _metadata.GuidDocument = GuidDocument;
            
            return _metadata;
        }

    }
}
