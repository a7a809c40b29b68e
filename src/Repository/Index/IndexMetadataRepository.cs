/*
 * Loads one company's index metadata (alias, GUID, version and two timestamps) by running the
 * stored procedure named in the CompanyInfo app setting on DB_Directory. GetResult acts only on a
 * MetadataIndexParameter and reads only the first returned row. Every other argument to GetResult
 * returns a default IndexMetadata, and GetResults returns an empty list for any argument.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using Newtonsoft.Json;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace SQLStorage.Repository.Index
{
    public class IndexMetadataRepository : DigitalStorageRepository.Index.IndexMetadataRepository
    {
        string jsonConfig;
        SQLStorage.Repository.SQLQM.DataContext _dataContext;

        public IndexMetadataRepository()
        {
            jsonConfig = string.Empty;
            _dataContext = new Repository.SQLQM.DataContext();
        }

        public override IndexMetadata GetResult<TParameter>(TParameter parametros)
        {
            IndexMetadata result = new IndexMetadata();
            string typeofParameter = parametros.GetType().ToString();

            switch (typeofParameter)
            {
                case "DigitalStorageRepository.Parameters.Index.MetadataIndexParameter":
                    {
                        List<IDataParameter> parameters = new List<IDataParameter>();
                        string spName = string.Empty;
                        MetadataIndexParameter param = parametros as MetadataIndexParameter;

                        // CompanyInfo must exist in appSettings; a missing key returns null and
                        // ToString then throws NullReferenceException.
                        spName = ConfigurationManager.AppSettings["CompanyInfo"].ToString();

                        parameters.Add(new SqlParameter("@pGuid", param.Index));

                        DataTable rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");
                        if (rs.Rows.Count > 0)
                        {
                            // Both timestamps are read as text first, so an empty cell (a database
                            // null turns into "") can be detected before parsing.
                            string syncronized = rs.Rows[0]["Syncronized"].ToString();
                            string timeStamp = rs.Rows[0]["TimeStamp"].ToString();

                            result.alias = rs.Rows[0]["Alias"].ToString();
                            result.guid = rs.Rows[0]["GuidCompany"].ToString();
                            result.version = rs.Rows[0]["Version"].ToString();
                            // An empty value becomes the current local time rather than the
                            // default; non-empty text that DateTime.Parse cannot read throws
                            // FormatException.
                            result.synchronized = syncronized == "" ? DateTime.Now : DateTime.Parse(syncronized);
                            result.timeStamp = timeStamp == "" ? DateTime.Now : DateTime.Parse(timeStamp);
                        }

                    }
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty list for any argument.
        /// </summary>
        public override IEnumerable<IndexMetadata> GetResults<TParameter>(TParameter parametros)
        {
            List<IndexMetadata> result = new List<IndexMetadata>();
            string typeofParameter = typeof(TParameter).GetType().ToString();

            return result;
        }
    }
}
