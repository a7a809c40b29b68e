/*
 * Runs merge-related stored procedures on the DB_Directory connection and turns the first returned
 * row's result column into an int. GetResult builds the procedure parameters according to the
 * runtime type name of its argument: a merge parameter object, a bare procedure name, or a string
 * dictionary. Update sends process progress using the same parameter object. Both methods share
 * one data context created in the constructor. Both return 0 when no row comes back, when the
 * value does not parse, or when the argument type is not one they handle.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SQLStorage.Repository.Index
{
    public class IndexMergeRepository : DigitalStorageRepository.Index.IndexMergeRepository
    {
        /// <summary>
        /// Created once per repository instance and reused by every GetResult and Update call.
        /// </summary>
        private Repository.SQLQM.DataContext _dataContext;

        public IndexMergeRepository()
        {
            _dataContext = new Repository.SQLQM.DataContext();
        }

        /// <summary>
        /// Matching is on the exact full type name, so a subclass of a handled parameter type falls
        /// into the default branch and yields 0.
        /// </summary>
        public override int GetResult<TParameter>(TParameter parametros)
        {
            string typeofParameter = parametros.GetType().ToString();
            int result = 0;

            switch (typeofParameter)
            {
                case "DigitalStorageRepository.Parameters.Index.IndexMergeRepositoryParameter":
                    {
                        List<IDataParameter> parameters = new List<IDataParameter>();
                        string spName = string.Empty;
                        IndexMergeRepositoryParameter param = parametros as IndexMergeRepositoryParameter;

                        spName = param.SPName;

                        parameters.Add(new SqlParameter("@GuidProcess_Merge", param.GuidProcess));
                        // Only spMergeNew also gets the migration, source and destination GUIDs;
                        // any other SPName receives just @GuidProcess_Merge.
                        if (spName == "spMergeNew")
                        {
                            parameters.Add(new SqlParameter("@GuidMigrateProcess", param.GuidMigration));
                            parameters.Add(new SqlParameter("@GuidCompanySource", param.GuidSource));
                            parameters.Add(new SqlParameter("@GuidCompanyDestination", param.GuidDestination));
                        }

                        DataTable res = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");

                        if (res.Rows.Count > 0)
                        {
                            // TryParse leaves result at 0 when the cell is not an integer: "7"
                            // gives 7, while an empty or database-null cell (ToString gives "")
                            // gives 0.
                            int.TryParse(res.Rows[0]["result"].ToString(), out result);
                        }
                        break;
                    }
                case "System.String":
                    {
                        // The string argument is itself the procedure name, and the procedure is
                        // run with no parameters.
                        string spName = parametros as string;
                        List<IDataParameter> prms = new List<IDataParameter>();

                        DataTable rs = _dataContext.ExecuteStoredProcWithResults(spName, prms, "DB_Directory");
                        if (rs.Rows.Count > 0)
                        {
                            int.TryParse(rs.Rows[0]["result"].ToString(), out result);
                        }
                    }
                    break;
                case "System.Collections.Generic.Dictionary`2[System.String,System.String]":
                    {
                        List<IDataParameter> parameters = new List<IDataParameter>();
                        Dictionary<string, string> param = parametros as Dictionary<string, string>;
                        // The dictionary must hold both the spName and indexName keys, or the
                        // indexer throws KeyNotFoundException; the indexName value is sent as
                        // @GuidCompany.
                        string spName = param["spName"];


                        parameters.Add(new SqlParameter("@GuidCompany", param["indexName"]));
                        DataTable rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");

                        if (rs.Rows.Count > 0)
                        {
                            int.TryParse(rs.Rows[0]["Result"].ToString(), out result);
                        }

                    }
                    break;
                default:
                    break;
            }

            return result;
        }

        public override int Update<TParameter>(TParameter parametros)
        {
            string typeofParameter = parametros.GetType().ToString();
            int result = 0;

            if (typeofParameter == "DigitalStorageRepository.Parameters.Index.IndexMergeRepositoryParameter")
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                string spName = string.Empty;
                IndexMergeRepositoryParameter param = parametros as IndexMergeRepositoryParameter;

                spName = param.SPName;

                parameters.Add(new SqlParameter("@GuidProcess", param.GuidProcess));
                parameters.Add(new SqlParameter("@Progress", param.Percentage));
                parameters.Add(new SqlParameter("@StatusProc", param.Description));

                DataTable res = _dataContext.ExecuteStoredProcWithResults(spName, parameters,"DB_Directory");

                if (res.Rows.Count > 0)
                {
                    int.TryParse(res.Rows[0]["result"].ToString(), out result);
                }
            }

            return result;
        }
    }
}
