/*
 * Handles backup zip files for one company. getBackupType reads the backup kind from an info entry
 * inside the archive. unzipBackup extracts the archive into a folder named by the company Guid
 * under the backup path, and records progress in the store shared with MigrateRepository: 0 at
 * start, 100 on success, -1 on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DSLCommon;
using Newtonsoft.Json;

namespace IWCSQLStorage.Repository
{
    public class CompanyRepository
    {
        private string _guidCompany;

        public CompanyRepository(string guidCompany)
        {
            _guidCompany = guidCompany;
        }

        public string getBackupType(string path, string fileName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(path, fileName)))
            {
                ZipArchiveEntry info = zip.GetEntry(BackupStorage.BackupStorage.InfoEntryName);
                // An archive with no info entry is reported as a "lucene" backup.
                if (info == null)
                {
                    return "lucene";
                }
                using (StreamReader reader = new StreamReader(info.Open()))
                {
                    // The info entry must be a JSON object of string values with a "Type" key;
                    // otherwise deserialization or the indexer throws, and the exception leaves
                    // this method.
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())["Type"];
                }
            }
        }

        public void unzipBackup(string pathBackup, string backupName, string guidProcess)
        {
            MigrateRepository.setProgress(guidProcess, 0);
            try
            {
                // The final true overwrites files already in the target folder, so the same backup
                // can be extracted again.
                ZipFile.ExtractToDirectory(Path.Combine(pathBackup, backupName), Path.Combine(pathBackup, _guidCompany), true);
                MigrateRepository.setProgress(guidProcess, 100);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.WriteError(ex, "unzipBackup");
                MigrateRepository.setProgress(guidProcess, -1);
            }
        }
    }
}
