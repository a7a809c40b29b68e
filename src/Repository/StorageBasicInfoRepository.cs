/*
 * Reads basic company details (alias, GUID and RFC) from the directory database through stored
 * procedures named in app settings. GetResult takes one company GUID and fills at most one
 * StorageBasicInfo from the first row. GetResults passes a null GUID to the all-companies
 * procedure and maps every returned row.
 */
using DSLCommon.Entities;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace SQLStorage.Repository
{
    public class StorageBasicInfoRepository
    {
        private SQLStorage.Repository.SQLQM.DataContext _dataContext;

        public StorageBasicInfoRepository()
        {
            _dataContext = new Repository.SQLQM.DataContext();
        }

        public StorageBasicInfo GetResult(string GuidEmpresa)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            string spName = string.Empty;
            StorageBasicInfo result = new StorageBasicInfo();

            // A missing CompanyInfo setting makes ToString throw; an unknown GUID returns an
            // object with default fields.
            spName = ConfigurationManager.AppSettings["CompanyInfo"].ToString();

            parameters.Add(new SqlParameter("@pGuid", GuidEmpresa));

            DataTable rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");
            if (rs.Rows.Count > 0)
            {
                result.aliasIndex = rs.Rows[0]["Alias"].ToString();
                result.guidIndex = rs.Rows[0]["GuidCompany"].ToString();
                result.RFC = rs.Rows[0]["RFC"].ToString();
            }

            return result;
        }

        public List<StorageBasicInfo> GetResults()
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            string spName = string.Empty;
            List<StorageBasicInfo> result = new List<StorageBasicInfo>();

            spName = ConfigurationManager.AppSettings["ALLCompanyInfo"].ToString();

            // The GUID parameter gets a null value instead of a company GUID, the same form
            // IndexRepository uses for an empty GUID.
            parameters.Add(new SqlParameter("@pGuid", null));

            DataTable rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");
            if (rs.Rows.Count > 0)
            {
                // Each row becomes its own StorageBasicInfo in the order returned; with no rows
                // the list stays empty.
                foreach (DataRow row in rs.Rows)
                {
                    StorageBasicInfo repoData = new StorageBasicInfo
                    {
                        aliasIndex = row["Alias"].ToString(),
                        guidIndex = row["GuidCompany"].ToString(),
                        RFC = row["RFC"].ToString()
                    };
                    result.Add(repoData);
                }

            }

            return result;
        }
    }
}
