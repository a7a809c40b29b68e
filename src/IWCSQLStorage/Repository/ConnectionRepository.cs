/*
 * Caches each company's four database names in a static dictionary that every instance shares. The
 * names come from the directory database through spGetDD. GetDatabases serves names from the cache
 * and loads them on a miss. initConnStrCompany reloads one company and drops its entry if it no
 * longer resolves. initConnStrSpecial empties the whole cache, so every later lookup reloads from
 * the directory.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SQLStorage.Entities;
using SQLStorage.Repository.SQLQM;

namespace IWCSQLStorage.Repository
{
    public class ConnectionRepository
    {
        /// <summary>
        /// A ConcurrentDictionary lets threads read and write at once; two callers that miss at the
        /// same moment may both load, and the last write wins.
        /// </summary>
        private static ConcurrentDictionary<string, DBCompany> _companies = new ConcurrentDictionary<string, DBCompany>();

        public void initConnStrCompany(string guidCompany)
        {
            DBCompany dbCompany = loadDatabases(guidCompany);
            if (dbCompany != null)
            {
                _companies[guidCompany] = dbCompany;
            }
            else
            {
                // A company that no longer resolves is removed, so stale names are not served.
                _companies.TryRemove(guidCompany, out dbCompany);
            }
        }

        public void initConnStrSpecial()
        {
            _companies.Clear();
        }

        public static DBCompany GetDatabases(string guidCompany)
        {
            DBCompany dbCompany;
            // A null or empty Guid returns null without querying the database.
            if (string.IsNullOrEmpty(guidCompany))
            {
                return null;
            }
            if (!_companies.TryGetValue(guidCompany, out dbCompany))
            {
                // A company that does not resolve is never cached, so every lookup for it queries
                // the directory again.
                dbCompany = loadDatabases(guidCompany);
                if (dbCompany != null)
                {
                    _companies[guidCompany] = dbCompany;
                }
            }
            return dbCompany;
        }

        private static DBCompany loadDatabases(string guidCompany)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@pGuid", guidCompany));
            DataTable table = new DataContext().ExecuteStoredProcWithResults("spGetDD", parameters, "DB_Directory");
            // No rows, or a result without a DB_DocumentsContent column, means the company is
            // unknown; only the first row is read.
            if (table.Rows.Count == 0 || !table.Columns.Contains("DB_DocumentsContent"))
            {
                return null;
            }

            DataRow row = table.Rows[0];
            return new DBCompany
            {
                DBDocumentMetadata = row["DB_DocumentsMetadata"].ToString(),
                DBDocumentContent = row["DB_DocumentsContent"].ToString(),
                DBOtherMetadata = row["DB_OthersMetadata"].ToString(),
                DBOtherContent = row["DB_OthersContent"].ToString()
            };
        }
    }
}
