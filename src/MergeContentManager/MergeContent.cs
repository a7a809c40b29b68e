/*
 * Copies one company's stored content into another's. moveContentDoc resolves both companies'
 * database names, then runs spBulkInsertByRestore, first for the document-content databases and
 * then for the other-content databases.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using IWCSQLStorage.Repository;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace MergeContentManager
{
    public enum StorageType
    {
        SumDirs
    }

    public interface IMergeContent
    {
        bool moveContentDoc(string guidDestination, string guidSource, string guidProcess, StorageType storageType);
    }

    public class MergeContent : IMergeContent
    {
        public bool moveContentDoc(string guidDestination, string guidSource, string guidProcess, StorageType storageType)
        {
            DBCompany destination = ConnectionRepository.GetDatabases(guidDestination);
            DBCompany source = ConnectionRepository.GetDatabases(guidSource);
            // If either company is unknown, the method returns false and copies nothing.
            if (destination == null || source == null)
            {
                return false;
            }

            // The && short-circuits: when the document-content copy reports false, the
            // other-content copy is not attempted, and true means both copies reported success.
            return copyContent(destination.DBDocumentContent, source.DBDocumentContent)
                && copyContent(destination.DBOtherContent, source.DBOtherContent);
        }

        private bool copyContent(string destinationDB, string sourceDB)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@DestinationDB", destinationDB));
            parameters.Add(new SqlParameter("@SourceDB", sourceDB));
            DataTable result = new DataContext().ExecuteStoredProcWithResults("spBulkInsertByRestore", parameters, "DB_Directory");
            // Success means the procedure returned at least one row.
            return result.Rows.Count > 0;
        }
    }
}
