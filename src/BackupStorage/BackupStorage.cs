/*
 * Exports a company's storage databases into a zip archive named after the process GUID and
 * reports progress while it does so. backupProcess looks up the company's database names and
 * writes a JSON info entry first. It then writes one JSON entry per schema chosen by the two
 * flags, each built by readSchema from a stored procedure result. Progress goes to the process
 * monitor at 10, 50 and 100, or at -1 with the error message on failure. The finally block always
 * records a status string under the backup index, and that string carries the error text when
 * there is one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using DSLCommon.semaphore;
using IWCSQLStorage.Repository;
using Newtonsoft.Json;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace BackupStorage
{
    public class BackupStorage
    {
        /// <summary>
        /// Name of the entry written first in each archive: a JSON object with Type set to sql and
        /// the company GUID.
        /// </summary>
        public const string InfoEntryName = "backup.json";

        private DataContext _dataContext;

        public BackupStorage()
        {
            _dataContext = new DataContext();
        }

        public void backupProcess(string guidCompany, string guidProcess, string path, bool includeMetadata, bool includeContent)
        {
            // Stays empty on success, so the status recorded in the finally block then ends with
            // an empty error field.
            string error = string.Empty;
            try
            {
                updateProgress(guidCompany, guidProcess, 10, "Inicia el respaldo");
                DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
                if (dbCompany == null)
                {
                    throw new Exception("No existe el almacenamiento " + guidCompany);
                }

                // Creates the target folder if it is missing; ZipFile.Open in Create mode throws
                // if a zip of that name already exists.
                Directory.CreateDirectory(path);
                using (ZipArchive zip = ZipFile.Open(Path.Combine(path, guidProcess + ".zip"), ZipArchiveMode.Create))
                {
                    Dictionary<string, string> info = new Dictionary<string, string> { { "Type", "sql" }, { "GuidCompany", guidCompany } };
                    writeEntry(zip, InfoEntryName, JsonConvert.SerializeObject(info));
                    if (includeMetadata)
                    {
                        writeEntry(zip, "DocumentMetadata.json", readSchema(dbCompany.DBDocumentMetadata));
                        writeEntry(zip, "OtherMetadata.json", readSchema(dbCompany.DBOtherMetadata));
                    }
                    // Reported even when includeMetadata is false, so 50 only marks that the
                    // metadata step was passed.
                    updateProgress(guidCompany, guidProcess, 50, "Respaldo de metadatos terminado");
                    if (includeContent)
                    {
                        writeEntry(zip, "DocumentContent.json", readSchema(dbCompany.DBDocumentContent));
                        writeEntry(zip, "OtherContent.json", readSchema(dbCompany.DBOtherContent));
                    }
                }
                // Runs after the using block has disposed the archive, so the zip is complete on
                // disk when 100 is reported.
                updateProgress(guidCompany, guidProcess, 100, "Termina el respaldo");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                updateProgress(guidCompany, guidProcess, -1, ex.Message);
                // Rethrows the original exception after reporting it; the finally block still
                // records the status with the message.
                throw;
            }
            finally
            {
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + error, ProviderProcess.BackupIndex, guidProcess);
            }
        }

        private string readSchema(string schema)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@SchemaName", schema));
            // Sends the schema name to spBackupSchema on the DB_Directory database and serializes
            // the returned table to JSON with Json.NET.
            return JsonConvert.SerializeObject(_dataContext.ExecuteStoredProcWithResults("spBackupSchema", parameters, "DB_Directory"));
        }

        private void writeEntry(ZipArchive zip, string name, string text)
        {
            // A Create-mode archive allows only one open entry, so each entry's writer is
            // disposed, flushing the text, before the next entry is created.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        private void updateProgress(string guidCompany, string guidProcess, int progress, string description)
        {
            // Builds a new StoredProcOperations for every call and tags each update with the
            // Backup label.
            new StoredProcOperations(guidCompany).SetProcessMonitor(guidCompany, guidProcess, progress, 1, description, "Backup");
        }
    }
}
