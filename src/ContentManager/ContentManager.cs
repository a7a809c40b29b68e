/*
 * Stores, reads and deletes document contents in a company's content databases through stored
 * procedures. A company has a content database for documents and another for other files.
 * getContentDatabases chooses among them by mapping the type string through
 * SqlConnector.getBDDocumentType, and returns both when the mapping fails. writeContentDoc needs
 * exactly one match and buffers the stream before calling Content.InsUpd, while deleteContentDoc
 * runs Content.Delete on every match. getContentDocs picks the database from each search item's
 * enum and returns one ContentDocument per row found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ContentManager.Entities;
using DSLCommon.SQLStorage;
using IWCSQLStorage.Repository;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace ContentManager
{
    /// <summary>
    /// Selects which of the company's two content databases a document lives in.
    /// </summary>
    public enum DBDocumentType
    {
        Document,
        Other
    }

    public enum DocumentType
    {
        NONE,
        CFDI,
        CFD,
        ACUSE,
        FILE,
        BINARY,
        RETENCIONES
    }

    public interface IContentManager
    {
        void writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream content, string type, string timeStamp);
    }

    public class ContentManager : IContentManager
    {
        private DataContext _dataContext;

        public ContentManager()
        {
            _dataContext = new DataContext();
        }

        public void writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream content, string type, string timeStamp)
        {
            List<string> databases = getContentDatabases(guidCompany, type);
            // An unmapped type gives two databases and an unknown company gives none, and both
            // cases fail here, so a write goes to exactly one store.
            if (databases.Count != 1)
            {
                throw new Exception(string.Format("No se encontró la base de contenido de la empresa {0} para el tipo {1}", guidCompany, type));
            }

            // Copies the stream from its current position into memory so the content can be sent
            // as a single byte-array parameter.
            MemoryStream buffer = new MemoryStream();
            content.CopyTo(buffer);

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidDocument", guidDocument));
            parameters.Add(new SqlParameter("@FileName", fileName));
            parameters.Add(new SqlParameter("@Content", buffer.ToArray()));
            parameters.Add(new SqlParameter("@Type", type));
            parameters.Add(new SqlParameter("@TimeStamp", timeStamp));
            _dataContext.ExecuteStoredProc("Content.InsUpd", parameters, databases[0]);
        }

        public IEnumerable<ContentDocument> getContentDocs(string guidCompany, List<DocumentSearch> documents)
        {
            List<ContentDocument> result = new List<ContentDocument>();
            DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
            if (dbCompany == null)
            {
                // An unknown company yields an empty list instead of an error.
                return result;
            }

            foreach (DocumentSearch document in documents)
            {
                string database = document.dbDocumentType == DBDocumentType.Document ? dbCompany.DBDocumentContent : dbCompany.DBOtherContent;
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@GuidDocument", document.guidDocument));
                DataTable table = _dataContext.ExecuteStoredProcWithResults("Content.Get", parameters, database);

                // A document with several stored rows produces several entries sharing one
                // guidDocument; a NULL Content column becomes an empty stream.
                foreach (DataRow row in table.Rows)
                {
                    result.Add(new ContentDocument
                    {
                        guidDocument = document.guidDocument,
                        filename = row["FileName"].ToString(),
                        content = new MemoryStream(row["Content"] as byte[] ?? new byte[0])
                    });
                }
            }

            return result;
        }

        public void deleteContentDoc(string guidCompany, string guidDocument, string type, bool force)
        {
            // Deletes in every candidate database: both of them for an unmapped type, and none for
            // an unknown company.
            foreach (string database in getContentDatabases(guidCompany, type))
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@GuidDocument", guidDocument));
                _dataContext.ExecuteStoredProc("Content.Delete", parameters, database);
            }
        }

        private List<string> getContentDatabases(string guidCompany, string type)
        {
            List<string> databases = new List<string>();
            DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
            if (dbCompany == null)
            {
                return databases;
            }

            DBDocumentType dbType;
            // Example: type cfdi maps to DOCUMENT, which parses case-insensitively to Document. A
            // type with no leading letters maps to an empty string, TryParse fails, and both
            // databases are added.
            bool known = Enum.TryParse(SqlConnector.getBDDocumentType(type ?? string.Empty), true, out dbType);
            if (!known || dbType == DBDocumentType.Document)
            {
                databases.Add(dbCompany.DBDocumentContent);
            }
            if (!known || dbType == DBDocumentType.Other)
            {
                databases.Add(dbCompany.DBOtherContent);
            }
            return databases;
        }
    }
}
