/*
 * Index repository for associated document references. Its query methods do not touch the
 * database: GetResult returns a new empty DocumentRef and GetResults returns an empty list for any
 * argument. The DataContext is created without a company Guid, unlike the sibling repositories
 * that take one in their constructor.
 */
#region

using System;
using System.Collections.Generic;
using DigitalStorageRepository.Index;
using DSLCommon;
using SQLStorage.Repository.SQLQM;
using StorageBaseEntities;

#endregion

namespace SQLStorage.Repository.Index
{
    public class IndexDocumentAssociatedRepository : DigitalStorageRepository.Index.IndexDocumentAssociatedRepository
    {
        #region Fields

        private string jsonConfig;
        private DataContext _dataContext;

        #endregion Fields

        #region Constructors

        public IndexDocumentAssociatedRepository()
        {
            jsonConfig = string.Empty;

            _dataContext = new DataContext();
        }

        #endregion Constructors

        #region Methods

        public override DocumentRef GetResult<TParameter>(TParameter parametros)
        {
            var resultado = new DocumentRef();

            var parameterType = parametros.GetType().ToString();

            return resultado;
        }

        public override IEnumerable<DocumentRef> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<DocumentRef> resultados = new List<DocumentRef>();

            var parameterType = parametros.GetType().ToString();

            return resultados;
        }

        #endregion Methods
    }
}
