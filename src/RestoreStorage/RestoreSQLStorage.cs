/*
 * Restores a company's four databases from a zip backup whose entries are JSON tables. restoreSQL
 * resolves the company's database names, opens the zip in the respaldos folder under the
 * configured indexLocationPath, and passes each known entry to restoreSchema. restoreSchema can
 * clear the schema first, then sends each table's JSON rows to spRestoreTable. Progress goes
 * through the process monitor as 10, 30, 50, 70, 90 and 100, or -1 with the error message, and a
 * final value always goes to ProviderDictionary.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using DSLCommon.semaphore;
using IWCSQLStorage.Repository;
using Newtonsoft.Json;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace RestoreStorage
{
    public class RestoreSQLStorage
    {
        private DataContext _dataContext;

        public RestoreSQLStorage()
        {
            _dataContext = new DataContext();
        }

        public void restoreSQL(string guidProcess, string guidCompany, string backupPath, bool replaceCurrent)
        {
            // Stays empty on success, so the final process value ends with an empty message.
            string error = string.Empty;
            try
            {
                updateProgress(guidCompany, guidProcess, 10, "Inicia la restauración");
                DBCompany dbCompany = ConnectionRepository.GetDatabases(guidCompany);
                if (dbCompany == null)
                {
                    // A deleted storage is created again before its backup is brought back
                    new SQLStorage.Repository.Index.CreateIndexRepository(guidCompany).GetResult(new DigitalStorageRepository.Parameters.Index.CreateIndexParameter { Guid = guidCompany });
                    // The lookup is repeated after creation; failed lookups are not cached, so
                    // this queries the directory again.
                    dbCompany = ConnectionRepository.GetDatabases(guidCompany);
                }
                if (dbCompany == null)
                {
                    throw new Exception("No existe el almacenamiento " + guidCompany);
                }

                // Appends ".zip" when it is missing: "b1" opens respaldos/b1.zip, and "b1.zip" is
                // used as given.
                string zipPath = Path.Combine(ConfigurationManager.AppSettings["indexLocationPath"], "respaldos", backupPath.EndsWith(".zip") ? backupPath : backupPath + ".zip");
                // Maps each expected zip entry name to the schema that its data is restored into.
                Dictionary<string, string> schemas = new Dictionary<string, string>
                {
                    { "DocumentMetadata.json", dbCompany.DBDocumentMetadata },
                    { "OtherMetadata.json", dbCompany.DBOtherMetadata },
                    { "DocumentContent.json", dbCompany.DBDocumentContent },
                    { "OtherContent.json", dbCompany.DBOtherContent }
                };

                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    int done = 0;
                    foreach (KeyValuePair<string, string> schema in schemas)
                    {
                        ZipArchiveEntry entry = zip.GetEntry(schema.Key);
                        // A missing entry is skipped but still counted, so progress advances by 20
                        // either way.
                        if (entry != null)
                        {
                            restoreSchema(schema.Value, entry, replaceCurrent);
                        }
                        done++;
                        // Progress is 10 + done*20: after each of the four entries it is 30, 50,
                        // 70 and 90.
                        updateProgress(guidCompany, guidProcess, 10 + done * 20, "Restaurado " + schema.Value);
                    }
                }
                updateProgress(guidCompany, guidProcess, 100, "Termina la restauración");
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining schemas; schemas already restored keep their new
                // data.
                error = ex.Message;
                updateProgress(guidCompany, guidProcess, -1, ex.Message);
            }

            // Runs on both the success path and the failure path; the value string ends with the
            // error message.
            ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + error, ProviderProcess.RestoreIndex, guidProcess);
        }

        private void restoreSchema(string schema, ZipArchiveEntry entry, bool replaceCurrent)
        {
            DataTable tables;
            using (StreamReader reader = new StreamReader(entry.Open()))
            {
                // The entry must deserialize to a DataTable with TableName and RowsJson columns,
                // one row for each table to restore.
                tables = JsonConvert.DeserializeObject<DataTable>(reader.ReadToEnd());
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            // With replaceCurrent, spClearSchema empties the schema first; without it, the rows
            // are added to the existing data.
            if (replaceCurrent)
            {
                parameters.Add(new SqlParameter("@SchemaName", schema));
                _dataContext.ExecuteStoredProc("spClearSchema", parameters, "DB_Directory");
            }

            foreach (DataRow row in tables.Rows)
            {
                // Each call gets a new list, so no parameter object is reused across executions.
                parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@SchemaName", schema));
                parameters.Add(new SqlParameter("@TableName", row["TableName"].ToString()));
                parameters.Add(new SqlParameter("@RowsJson", row["RowsJson"].ToString()));
                _dataContext.ExecuteStoredProc("spRestoreTable", parameters, "DB_Directory");
            }
        }

        private void updateProgress(string guidCompany, string guidProcess, int progress, string description)
        {
            // Every step is recorded through SetProcessMonitor with process id 2 and status
            // "Restore".
            new StoredProcOperations(guidCompany).SetProcessMonitor(guidCompany, guidProcess, progress, 2, description, "Restore");
        }
    }
}
