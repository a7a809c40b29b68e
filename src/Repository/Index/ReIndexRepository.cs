/*
 * Meets the re-index repository contract without any database call: GetResult returns a new
 * EmptyParameter and GetResults an empty list for any argument. No result depends on the
 * argument's type or value. Both methods call GetType on the argument first, so passing null
 * throws NullReferenceException.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SQLStorage.Repository.Index
{
    public class ReIndexRepository : DigitalStorageRepository.Index.ReIndexRepository
    {
        string jsonConfig;
        SQLStorage.Repository.SQLQM.DataContext _dataContext;

        public ReIndexRepository()
        {
            jsonConfig = string.Empty;
            _dataContext = new Repository.SQLQM.DataContext();
        }

        public override EmptyParameter GetResult<TParameter>(TParameter parametros)
        {
            EmptyParameter result = new EmptyParameter();
            string typeofParameter = parametros.GetType().ToString();

            return result;
        }

        public override IEnumerable<DigitalStorageRepository.Parameters.Index.EmptyParameter> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<EmptyParameter> result = new List<EmptyParameter>();
            string typeofParameter = parametros.GetType().ToString();

            return result;
        }
    }
}
