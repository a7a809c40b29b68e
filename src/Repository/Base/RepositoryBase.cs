/*
 * Base for repositories that builds a data context bound to the given company key. spParams is
 * left null for subclasses to create.
 */
using System.Collections.Generic;

namespace SQLStorage.Repository.Base
{
    public class RepositoryBase
    {
        protected SQLQM.DataContext _dataContext;
        protected List<System.Data.IDataParameter> spParams;
        public RepositoryBase(string guidEmpresa)
        {
            _dataContext = new SQLQM.DataContext();
            _dataContext.GuidEmpresa = guidEmpresa;
        }
    }
}
