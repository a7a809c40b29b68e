/*
 * Index repository for document metadata references. Its query methods do not touch the database:
 * GetResult returns a new empty MetadataDocumentRef and GetResults returns an empty list for any
 * argument. The DataContext is created without a company Guid, unlike the sibling repositories
 * that take one in their constructor.
 */
#region

using System;
using System.Collections.Generic;
using DigitalStorageRepository.Index;
using DSLCommon;
using SQLStorage.Repository.SQLQM;

#endregion

namespace SQLStorage.Repository.Index
{
    public class IndexDocumentRefRepository : DigitalStorageRepository.Index.IndexDocumentRefRepository
    {
        #region Fields

        private string jsonConfig;
        private DataContext _dataContext;

        #endregion Fields

        #region Constructors

        public IndexDocumentRefRepository()
        {
            jsonConfig = string.Empty;

            _dataContext = new DataContext();
        }

        #endregion Constructors

        #region Methods

        public override MetadataDocumentRef GetResult<TParameter>(TParameter parametros)
        {
            var resultado = new MetadataDocumentRef();

            var parameterType = parametros.GetType().ToString();

            return resultado;
        }

        public override IEnumerable<MetadataDocumentRef> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<MetadataDocumentRef> resultados = new List<MetadataDocumentRef>();

            var parameterType = parametros.GetType().ToString();

            return resultados;
        }

        #endregion Methods
    }
}
