/*
 * Restores a company's documents from extracted XML metadata files and manages the company's
 * storage records. Progress for each process Guid lives in a static dictionary that
 * CompanyRepository.unzipBackup also writes. Values run from 0 at start, up to 99 across the
 * files, and 100 on completion, with -1 on failure; an unknown Guid reads as 0.
 * startMigrateRestore can create the company first, then sends each XML file under
 * path/guidCompany to migrateFile. migrateFile registers the metadata through
 * StoredProcOperations.NewDocument and writes the content through ContentManager. removeIndexDB
 * drops the company's schemas, and removeCompany deletes its directory record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using DSLCommon;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace IWCSQLStorage.Repository
{
    public class MigrateRepository
    {
        /// <summary>
        /// Static and keyed by process Guid, so separate instances and CompanyRepository share one
        /// view; this class never removes entries, so a finished process keeps its last value.
        /// </summary>
        private static ConcurrentDictionary<string, int> _progress = new ConcurrentDictionary<string, int>();
        private DataContext _dataContext;

        public MigrateRepository(string guidCompany)
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = guidCompany;
        }

        internal static void setProgress(string guidProcess, int progress)
        {
            _progress[guidProcess] = progress;
        }

        public int getProgressMigrate(string guidProcess)
        {
            int progress;
            // An unknown Guid reports 0, the same value as a process that has just started.
            return _progress.TryGetValue(guidProcess, out progress) ? progress : 0;
        }

        public void startMigrateRestore(string path, string guidCompany, string guidMigration, bool existingCompany)
        {
            setProgress(guidMigration, 0);
            try
            {
                if (!existingCompany)
                {
                    createCompany(guidCompany);
                }

                string directory = Path.Combine(path, guidCompany);
                // Subfolders are searched too. A missing directory gives zero files, the loop is
                // skipped and progress goes straight to 100.
                string[] files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories) : new string[0];
                for (int i = 0; i < files.Length; i++)
                {
                    migrateFile(guidCompany, files[i]);
                    // Integer division keeps progress below 100 until the loop ends. With 4 files:
                    // 1*99/4=24, 2*99/4=49, 3*99/4=74, 4*99/4=99.
                    setProgress(guidMigration, (i + 1) * 99 / files.Length);
                }
                setProgress(guidMigration, 100);
            }
            catch (Exception ex)
            {
                // Any failure, in creation or in one file, stops the run at that point; files
                // already migrated stay, and progress becomes -1.
                DSLErrorHandler.WriteError(ex, "startMigrateRestore");
                setProgress(guidMigration, -1);
            }
        }

        public void removeIndexDB(string guidCompany)
        {
            DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
            // A company with no resolved databases has nothing to drop.
            if (dbCompany == null)
            {
                return;
            }

            // Runs spDropSchema on MASTER once for each of the company's four schemas.
            foreach (string schema in new[] { dbCompany.DBDocumentMetadata, dbCompany.DBDocumentContent, dbCompany.DBOtherMetadata, dbCompany.DBOtherContent })
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@SchemaName", schema));
                _dataContext.ExecuteStoredProc("spDropSchema", parameters, "MASTER");
            }
        }

        public void removeCompany(string guidCompany)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidCompany));
            // The procedure name comes from the Index.Delete app setting.
            _dataContext.ExecuteStoredProc(ConfigurationManager.AppSettings["Index.Delete"], parameters, "DB_Directory");
            // Clears the cache for every company, not only this one, so later GetDatabases calls
            // reload from the directory.
            new ConnectionRepository().initConnStrSpecial();
        }

        private void createCompany(string guidCompany)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidCompany));
            parameters.Add(new SqlParameter("@Version", "1.0.3.0"));
            // The procedure name comes from the IndexMetadata.Ins app setting, and a fixed version
            // string is sent with the Guid.
            _dataContext.ExecuteStoredProc(ConfigurationManager.AppSettings["IndexMetadata.Ins"], parameters, "DB_Directory");
        }

        private void migrateFile(string guidCompany, string file)
        {
            string xmlMetadata = File.ReadAllText(file);
            // The file is parsed twice: once by the serializer, and once as an XmlDocument so that
            // Type is taken from the raw Type attribute of the first Metadata element and replaces
            // whatever deserialization set.
            Metadata metadata = Serializer.DeserializeObject<Metadata>(xmlMetadata);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlMetadata);
            string type = ((XmlElement)doc.GetElementsByTagName("Metadata")[0]).GetAttribute("Type");
            // Enum.Parse throws when the attribute is not a MetadataType name, and that ends the
            // whole migration run.
            metadata.Type = (MetadataType)Enum.Parse(typeof(MetadataType), type);

            MemoryStream content;
            // Binary documents hold base64 text in the Document element; all other types keep
            // their inner XML as the content.
            if (metadata.Type == MetadataType.Binary)
            {
                content = new MemoryStream(Convert.FromBase64String(metadata.Document.InnerText));
            }
            else
            {
                string xml = metadata.Document.InnerXml;
                // Prepends a UTF-8 XML declaration when the fragment has none, which matches the
                // UTF-8 bytes written next.
                if (!xml.StartsWith("<?xml"))
                {
                    xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml;
                }
                content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
            }

            // Takes the leading run of letters in the type, upper-cases it and parses it as a
            // DocumentType. For example, "Binary" gives "BINARY", the member tested on the next
            // line.
            ContentManager.DocumentType typeDoc = (ContentManager.DocumentType)Enum.Parse(typeof(ContentManager.DocumentType), new Regex("([a-zA-Z]*)").Match(type).Value.ToUpper());
            // Binary content keeps the source file's name; every other type is stored as
            // GuidDocument.xml.
            string fileName = typeDoc == ContentManager.DocumentType.BINARY ? Path.GetFileName(file) : metadata.GuidDocument + ".xml";

            // Metadata is registered before the content is written, so a failure in the write
            // leaves the metadata row in place. The timestamp is UTC, formatted yyyy-MM-dd
            // HH:mm:ss.
            new StoredProcOperations(guidCompany).NewDocument(Serializer.SerializeObject(metadata), guidCompany, typeDoc);
            new ContentManager.ContentManager().writeContentDoc(guidCompany, metadata.GuidDocument, fileName, content, typeDoc.ToString(), DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
