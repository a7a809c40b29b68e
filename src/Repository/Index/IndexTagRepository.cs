/*
 * Implements the index-tag repository contract with no database access: GetResult returns a newly
 * constructed IndexTag and GetResults an empty list, whatever the argument. Both call GetType on
 * the argument first, so a null argument throws NullReferenceException.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SQLStorage.Repository.Index
{
    public class IndexTagRepository : DigitalStorageRepository.Index.IndexTagRepository
    {
        string jsonConfig;
        SQLStorage.Repository.SQLQM.DataContext _dataContext;

        public IndexTagRepository()
        {
            jsonConfig = string.Empty;
            _dataContext = new Repository.SQLQM.DataContext();
        }

        public override IndexTag GetResult<TParameter>(TParameter parametros)
        {
            IndexTag result = new IndexTag();
            string typeofParameter = parametros.GetType().ToString();

            return result;
        }

        public override IEnumerable<IndexTag> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<IndexTag> result = new List<IndexTag>();
            string typeofParameter = parametros.GetType().ToString();

            return result;
        }
    }
}
