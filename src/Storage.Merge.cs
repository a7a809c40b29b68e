/*
 * Holds the merge-related members of the partial Storage class: restoring a company from a backup
 * after a failed merge, running merge stored procedures through IndexMergeRepository, and
 * reporting whether a merge has finished. restoreOnMergeError reads the backup type and sends the
 * work to either a SQL or a Lucene restore. Any error is written into the ProviderDictionary
 * process status with a "0|0|0|||" prefix. IndexMerger_out later reads that status string, so a
 * restore failure shows up there as "false". The execMergeSP overloads differ in which parameters
 * they fill and in whether they return 0 or rethrow on failure.
 */
using DSLCommon.Entities;
using DSLCommon.ErrorHandling;
using DSLCommon.semaphore;
using DigitalStorageRepository;
using DigitalStorageRepository.Parameters.Index;
using IWCSQLStorage;
using IWCSQLStorage.Repository;
using RestoreStorage;
using SaciEntities.Security;
using SaciReferences.ConfigurationServices;
using SQLStorage.Repository;
using SQLStorage.Repository.Index;
using SQLStorage.Repository.Restore;
using StorageInterface;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;

namespace SQLStorage
{
    public partial class Storage : DigitalStorageBase
    {
        private void restoreOnMergeError(string guidCompany, string sourceIndexPath, string guidProcess)
        {
            // Backups are looked up in the "respaldos" subfolder of the source index path, and the
            // archive name is "<guidProcess>.zip".
            String path = Path.Combine(sourceIndexPath, "respaldos");

            try
            {
                ConnectionRepository repository = new ConnectionRepository();
                repository.initConnStrCompany(guidCompany);
                repository.initConnStrCompany(sourceIndexPath);

                CompanyRepository companyRepository = new CompanyRepository(guidCompany);
                MigrateRepository migrateRepository = new MigrateRepository(guidCompany);

                String zipPath = guidProcess + ".zip";

                String backupType = String.Empty;
                try
                {
                    backupType = companyRepository.getBackupType(path, zipPath);
                }
                catch (Exception ex1)
                {
                    // Rethrowing sends a getBackupType failure to the outer catch, which records
                    // it as a failed process status instead of letting it escape.
                    throw;
                }

                // For guidCompany "abc", these give
                // <sourceIndexPath>/abc/tmp_abc/controlDocument.json.
                string companyFolder = string.Format("tmp_{0}", guidCompany);
                String directoryTmpCF = Path.Combine(Path.Combine(sourceIndexPath, guidCompany), companyFolder);
                String cdFileJson = Path.Combine(directoryTmpCF, "controlDocument.json");


                // The type is lowercased, so "SQL" and "sql" both match. Any other value,
                // including the empty default, matches neither case, so nothing is restored and no
                // status is written.
                switch (backupType.ToLower())
                {
                    case "sql":
                        LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para restaurar SQL", this);
                        var restoresql = new RestoreSQLStorage();
                        // ProviderDictionary is called with ProviderADD.R_Failed for this process
                        // before the restore starts, and the Lucene branch does the same.
                        ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.migrate, guidProcess, ProviderADD.R_Failed);
                        restoresql.restoreSQL(guidProcess, guidCompany, zipPath, true);
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para restaurar SQL", this);
                    break;

                    case "lucene":
                        LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para restaurar Lucene", this);
                        ProviderDictionary.canProcessProviderException(guidCompany, ProviderProcess.migrate, guidProcess, ProviderADD.R_Failed);
                        RestoreLuceneSQL restoreLucene = new RestoreLuceneSQL(guidCompany);
                        restoreLucene.restore(path, zipPath, guidProcess);
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para restaurar Lucene", this);
                        
                    break;
            }    
            }
            catch (Exception ex)                                                                                                                                                                         
            {
                // Every exception from the steps above ends here. The "0|0|0|||" prefix is the
                // marker IndexMerger_out searches for to answer "false".
                ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + ex.Message, ProviderProcess.migrate, guidProcess);
            }
        }

        /// <summary>
        /// Runs spName for the company index and process. Any exception yields 0, so callers cannot
        /// tell a failure from zero affected rows.
        /// </summary>
        private int execMergeSP(string guidCompany, string guidProcess, string spName)
        {
            int nRows = 0;

            try
            {
                IndexMergeRepositoryParameter parameters = new IndexMergeRepositoryParameter();
                parameters.IndexName = guidCompany;
                parameters.GuidProcess = guidProcess;
                parameters.SPName = spName;
                nRows = new IndexMergeRepository().GetResult(parameters);
            }
            catch (Exception ex)
            {
                nRows = 0;
            }
            return nRows;

        }

        /// <summary>
        /// This is the only overload that rethrows. IndexMerger_out uses it for
        /// spMergeCheckToContinue, so a failing check reaches that method's caller.
        /// </summary>
        private int execMergeSP(string spName)
        {
            int nRows = 0;

            try
            {               
                nRows = new IndexMergeRepository().GetResult(spName);
            }
            catch (Exception ex)
            {
                throw;
            }
            return nRows;

        }
        
        /// <summary>
        /// Calls Update rather than GetResult, passing a progress percentage and description.
        /// Errors also give 0.
        /// </summary>
        private int execMergeSP(string guidProcess, string spName, int percentage, string description)
        {
            int nRows = 0;

            try
            {
                IndexMergeRepositoryParameter parameters = new IndexMergeRepositoryParameter();
                parameters.GuidProcess = guidProcess;
                parameters.SPName = spName;
                parameters.Percentage = percentage;
                parameters.Description = description;
                nRows = new IndexMergeRepository().Update(parameters);
            }
            catch (Exception ex)
            {
                nRows = 0;
            }
            return nRows;

        }

        /// <summary>
        /// Passes the migration, source and destination guids without an index name. Errors give 0.
        /// </summary>
        private int execMergeSP(string guidProcess, string spName, string guidMigration, string guidSource, string guidDestination)
        {
            int nRows = 0;

            try
            {
                IndexMergeRepositoryParameter parameters = new IndexMergeRepositoryParameter();
                parameters.GuidProcess = guidProcess;
                parameters.SPName = spName;
                parameters.GuidMigration = guidMigration;
                parameters.GuidSource = guidSource;
                parameters.GuidDestination = guidDestination;
                nRows = new IndexMergeRepository().GetResult(parameters);
            }
            catch (Exception ex)
            {
                nRows = 0;
            }
            return nRows;

        }

        /// <summary>
        /// Returns true only once the config path and all three parameters are read and cast. A
        /// missing key, a wrong type or a config failure is logged, and the method returns false.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override Boolean IndexMerger_worker(Dictionary<String, Object> paramaters)                                          
        {
            Boolean res = false;
            try
            {
                /** Carga los parametros que el servicio ha mandado **/
                string path = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

                string guidSourceCompany = (String)paramaters["indexSource"];
                string guidDestinationCompany = (String)paramaters["indexDestination"];
                // Unboxing to Boolean throws if the value is null or not a bool, which leads to
                // the logged false result.
                bool includeMetadata = (Boolean)paramaters["includeMetadata"];

                res = true;
            }
            catch (Exception ex)
            {
                LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }

            return res;

        }

        /// <summary>
        /// Returns false only when the first monitor row carries the "No hay procesos con el Guid
        /// enviado" description; any other description means true. The query is expected to return
        /// at least one row.
        /// </summary>
        public Boolean isMergeOnSQL(string guidProcess)
        {
            StoredProcOperations storedProcOperations = new StoredProcOperations("");

            DataTable dataTable = storedProcOperations.GetProcessMonitor(guidProcess);

            if (dataTable.Rows[0]["Description"].ToString() == "No hay procesos con el Guid enviado")
                return false;

            return true;
        }

        /// <summary>
        /// This method check if merge process ends.
        /// </summary>
        /// <returns>"true" if it has finished, "false" if it failed, otherwise an empty string</returns>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override string IndexMerger_out(string guid)
        {
            string resp = "true";
            string value = "";
            // The status is a ';'-separated list, and the first entry containing the guid is
            // taken. For example, with "a1|x;b2|0|0|0|||err" and guid "b2", the entry holds the
            // failure marker and the method returns "false".
            value = Array.Find(ProviderDictionary.getStatusDictionaryProcess().Split(';'), s => s.Contains(guid));
            if (value != null && value.Contains("0|0|0|||"))
                return "false";
            // An existing entry without the marker means the process is still tracked, so the
            // result is "". With no entry, the result is "" when spMergeCheckToContinue returns 0
            // and "true" otherwise, for example when it returns 3.
            if (value != null || execMergeSP("spMergeCheckToContinue") == 0)
                resp = "";

            return resp;
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public override StorageBasicInfo[] GetListStorageInfo(string guidSession)
        {
            // Returns whatever GetResults yields, converted to an array; guidSession plays no part
            // in the query.
            List<StorageBasicInfo> list = new List<StorageBasicInfo>();
            StorageBasicInfoRepository repository = new StorageBasicInfoRepository();

            try
            {
                list = repository.GetResults();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return list.ToArray();
        }
    }
}
