/*
 * Repository whose two read methods ignore their parameter and never query: GetResult returns a
 * new EmptyParameter and GetResults an empty list.
 */
using System.Collections.Generic;
using DigitalStorageRepository.Parameters.Index;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Document
{
    public class LockDocumentCertificateRepository : DigitalStorageRepository.Document.LockDocumentCertificateRepository
    {
        private string jsonConfig;
        DataContext _dataContext;

        /// <summary>
        /// Takes no company GUID, so the DataContext keeps whatever GuidEmpresa it starts with and
        /// neither method uses it.
        /// </summary>
        public LockDocumentCertificateRepository()
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
        }

        public override EmptyParameter GetResult<TParameter>(TParameter parametros)
        {


            EmptyParameter result = new EmptyParameter();
            var pname = parametros.GetType().ToString();
            return result;
        }
        public override IEnumerable<EmptyParameter> GetResults<TParameter>(TParameter parametros)
        {      
            IEnumerable<EmptyParameter> result = new List<EmptyParameter>();
            var pname = parametros.GetType().ToString();
            return result;
        }


    }
}
