/*
 * Restores a company from a backup in stages. The archive is unzipped, its content is migrated
 * into a newly created temporary company, and that company's four databases are copied into the
 * target company's databases before the temporary company and its folder are removed. Progress is
 * recorded at fixed percentages from 15 to 100 through spProcessMonitor. Each handled outcome,
 * success or failure, ends in restoreSemaphore. Every database call goes through one DataContext
 * against DB_Directory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using IWCSQLStorage.Repository;
using SQLStorage.Entities;
using DSLCommon;
using DSLCommon.ErrorHandling;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Restore
{
    public class RestoreLuceneSQL
    {
        #region Attributes
        /// <summary>
        /// Company that receives the restored rows; also the key for its progress rows, process
        /// control cleanup and semaphore entries.
        /// </summary>
        private String _guidCompany;
        private DataContext _dataContext;
        #endregion

        #region Constructor
        public RestoreLuceneSQL(String guidCompany)
        {
            _guidCompany = guidCompany;
            _dataContext = new DataContext();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the whole restore on the calling thread; guidProcess is the control id written with
        /// every progress row and semaphore entry.
        /// </summary>
        public void restore(string pathBackup, string backupName, string guidProcess)
        {
            // The migration targets this fresh id rather than _guidCompany; its data is copied
            // over afterwards.
            string guidTmpCompany = Guid.NewGuid().ToString();
            ConnectionRepository connRep = new ConnectionRepository();
            connRep.initConnStrCompany(guidTmpCompany);
            CompanyRepository repo = new CompanyRepository(guidTmpCompany);
            MigrateRepository migRepo = new MigrateRepository(guidTmpCompany);
            string descError = string.Empty;

            LoggerMessage<RestoreLuceneSQL>.loggerStart(MethodBase.GetCurrentMethod().Name, "Incia el proceso de restore Lucene - SQL", this);

            deleteProcessControl(_guidCompany);

            updateProgress(_guidCompany, guidProcess, 15, "Comienza a descomprimir el respaldo");
            Guid guidUnzip = Guid.NewGuid();
            // Wait blocks until the unzip ends, so the progress read below sees its final value;
            // an exception in the unzip comes out of Wait as an AggregateException, outside the
            // try block further down.
            Task.Factory.StartNew(() => {
                repo.unzipBackup(pathBackup, backupName, guidUnzip.ToString());
            }).Wait();

            updateProgress(_guidCompany, guidProcess, 30, "Termina de descomprimir el respaldo");

            // Unzip success is read as progress under guidUnzip, the id given to unzipBackup; 100
            // continues, while 99 or -1 stops here, and 0 already falls under < 100.
            int intProgress = migRepo.getProgressMigrate(guidUnzip.ToString());
            if (intProgress == 0 || intProgress < 100)
            {
                descError = "Error al descomprimir el respaldo";
                LoggerMessage<RestoreLuceneSQL>.loggerError(MethodBase.GetCurrentMethod().Name, descError, this);
                restoreSemaphore(_guidCompany, guidProcess, descError);
                return;
            }

            try
            {
                updateProgress(_guidCompany, guidProcess, 45, "Incia la migracion de datos");
                Guid guidMigration = Guid.NewGuid();
                migRepo.startMigrateRestore(pathBackup, guidTmpCompany, guidMigration.ToString(),false);

                updateProgress(_guidCompany, guidProcess, 60, "En proceso la migracion de datos");
                // Polls with no pause until the migration reports -1 or reaches 100; reads of 20,
                // 60, 100 end on 100, and a read of -1 ends the loop at once.
                do
                {
                    intProgress = migRepo.getProgressMigrate(guidMigration.ToString());
                }
                while (!(intProgress == -1 || intProgress >= 100));

                // After the loop the value is either -1 or at least 100, so this branch is taken
                // only for -1.
                if (intProgress == -1 || intProgress < 100)
                {
                    descError = "Error al migrar la informacion";
                    LoggerMessage<RestoreLuceneSQL>.loggerError(MethodBase.GetCurrentMethod().Name, descError, this);
                    restoreSemaphore(_guidCompany, guidProcess, descError);
                    return;
                }

                // In the else branch the migrated data is not copied and only the final progress
                // row is written.
                if (!guidTmpCompany.Equals(_guidCompany))
                {
                    DBCompany dbTempCompany = getDatabasesCompany(guidTmpCompany);
                    DBCompany dbCompany = getDatabasesCompany(_guidCompany);

                    updateProgress(_guidCompany, guidProcess, 65, "Inicia a pasar datos de Document Metadata");
                    // Destination comes first, then source: rows move from the temporary company's
                    // database into the target's; success is a result of 1.
                    int result1 = insertInBulk(dbCompany.DBDocumentMetadata, dbTempCompany.DBDocumentMetadata);
                    updateProgress(_guidCompany, guidProcess, 70, "Termina de pasar datos de Document Metadata");

                    updateProgress(_guidCompany, guidProcess, 75, "Incia a pasar datos de Other Metadata");
                    int result2 = insertInBulk(dbCompany.DBOtherMetadata, dbTempCompany.DBOtherMetadata);
                    updateProgress(_guidCompany, guidProcess, 80, "Termina de pasar datos de Other Metadata");

                    updateProgress(_guidCompany, guidProcess, 85, "Inicia a pasar datos de Document Content");
                    int result3 = insertInBulk(dbCompany.DBDocumentContent, dbTempCompany.DBDocumentContent);
                    updateProgress(_guidCompany, guidProcess, 90, "Termina de pasar datos de Document Content");

                    updateProgress(_guidCompany, guidProcess, 95, "Incia a pasar datos de Other Content");
                    int result4 = insertInBulk(dbCompany.DBOtherContent, dbTempCompany.DBOtherContent);
                    updateProgress(_guidCompany, guidProcess, 100, "Termina de pasar datos de Other Content");

                    // All four copies run before this check, so a failed first copy does not stop
                    // the rest, and progress 100 is already recorded when the check fails.
                    if (result1 != 1 || result2 != 1 || result3 != 1 || result4 != 1)
                    {
                        descError = "Error en el cambio de información entre las bases de datos";
                        LoggerMessage<RestoreLuceneSQL>.loggerError(MethodBase.GetCurrentMethod().Name, descError, this);
                        restoreSemaphore(_guidCompany, guidProcess, descError);
                        return;
                    }

                    // The temporary company is removed only when all four copies returned 1; the
                    // failure path above returns and leaves it in place.
                    migRepo.removeIndexDB(guidTmpCompany);
                    migRepo.removeCompany(guidTmpCompany);
                }
                else
                {
                    updateProgress(_guidCompany, guidProcess, 100, "Termina el proceso de restore Lucene-SQL");
                }

                // The folder named by the temporary id under pathBackup is deleted with its
                // content; a missing folder is skipped.
                string comSQLDir = Path.Combine(pathBackup, guidTmpCompany);
                if (Directory.Exists(comSQLDir))
                {
                    Directory.Delete(comSQLDir, true);
                }

                // EL PROCESO FINALIZO CORRECTAMENTE
                restoreSemaphore(_guidCompany, guidProcess);
            }
            catch (Exception ex)
            {
                // Any exception in the try, such as a failed conversion in insertInBulk, is logged
                // as critical and its message posted as the error; loggerStop then still runs,
                // which the early returns skip.
                LoggerMessage<RestoreLuceneSQL>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                restoreSemaphore(_guidCompany, guidProcess,ex.Message);
            }

            LoggerMessage<RestoreLuceneSQL>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina el proceso de restore Lucene - SQL", this);
        }


        #endregion

        #region Private Methods
        /// <summary>
        /// Reads four database names from the first row spGetDD returns; a missing column gives an
        /// empty string for that name, and no row leaves all four as DBCompany's defaults.
        /// </summary>
        private DBCompany getDatabasesCompany(string guidCompany)
        {
            DBCompany result = new DBCompany();

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@pGuid", guidCompany));
            DataTable dtQueryResult = _dataContext.ExecuteStoredProcWithResults("spGetDD", parameters, "DB_Directory");
            if (dtQueryResult.Rows.Count > 0)
            {
                result.DBDocumentMetadata = (dtQueryResult.Columns.Contains("DB_DocumentsMetadata")) ? dtQueryResult.Rows[0]["DB_DocumentsMetadata"].ToString() : String.Empty;
                result.DBDocumentContent = (dtQueryResult.Columns.Contains("DB_DocumentsContent")) ? dtQueryResult.Rows[0]["DB_DocumentsContent"].ToString() : String.Empty;
                result.DBOtherMetadata = (dtQueryResult.Columns.Contains("DB_OthersMetadata")) ? dtQueryResult.Rows[0]["DB_OthersMetadata"].ToString() : String.Empty;
                result.DBOtherContent = (dtQueryResult.Columns.Contains("DB_OthersContent")) ? dtQueryResult.Rows[0]["DB_OthersContent"].ToString() : String.Empty;
            }

            return result;
        }

        /// <summary>
        /// Returns the Result column of the first row as an int: 0 when no row or no such column
        /// comes back, while text that is not numeric makes Convert.ToInt32 throw.
        /// </summary>
        private int insertInBulk(string destinationDB, string sourceDB)
        {
            int result = 0;
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@DestinationDB", destinationDB));
            parameters.Add(new SqlParameter("@SourceDB", sourceDB));
            parameters.Add(new SqlParameter("@ShowLog", SqlDbType.BigInt));
            DataTable dtQueryResult = _dataContext.ExecuteStoredProcWithResults("spBulkInsertByRestore", parameters, "DB_Directory");
            if (dtQueryResult.Rows.Count > 0)
            {
                result = dtQueryResult.Columns.Contains("Result") ? Convert.ToInt32(dtQueryResult.Rows[0]["Result"].ToString()) : 0;
            }

            return result;

        }

        private void updateProgress(string guidDSL, string guidProcess, int progress, string description)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidDSL));
            parameters.Add(new SqlParameter("@GuidControl", guidProcess));
            parameters.Add(new SqlParameter("@Percentage", progress));
            parameters.Add(new SqlParameter("@ID_Process", 2));
            parameters.Add(new SqlParameter("@ProcessDescription", description));
            parameters.Add(new SqlParameter("@StatusProcess", "Restore"));
            _dataContext.ExecuteStoredProc("spProcessMonitor", parameters, "DB_Directory");
        }

        private void deleteProcessControl(string guidDSL)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@GuidCompany", guidDSL));
            _dataContext.ExecuteStoredProc("spDelProcessControl", parameters, "DB_Directory");
        }

        /// <summary>
        /// Posts one string to the Restore, rebuild and reducebygroup entries for this process id;
        /// errorMsg Error al migrar la informacion gives 0|0|0|||Error al migrar la informacion,
        /// and on success the string ends right after |||.
        /// </summary>
        private void restoreSemaphore(string guidDSL, string guidIntProcess, string errorMsg = "") {

            string msgResult = "0|0|0|||" + errorMsg;
            DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidDSL, msgResult, DSLCommon.semaphore.ProviderProcess.Restore, guidIntProcess);
            DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidDSL, msgResult, DSLCommon.semaphore.ProviderProcess.rebuild, guidIntProcess);
            DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidDSL, msgResult, DSLCommon.semaphore.ProviderProcess.reducebygroup, guidIntProcess);
        }
        #endregion
    }
}
