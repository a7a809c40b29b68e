using System.Collections.Generic;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Document
{
    public class DocumentMetadataRespository : DigitalStorageRepository.Document.DocumentMetadataRespository
    {
        private string jsonConfig;
        DataContext _dataContext;

        public DocumentMetadataRespository() : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
        }

        public override Metadata GetResult<TParameter>(TParameter parametros)
        {


            Metadata result = new Metadata();
            var pname = parametros.GetType().ToString();
            return result;
        }
        public override IEnumerable<Metadata> GetResults<TParameter>(TParameter parametros)
        {


            IEnumerable<Metadata> result = new List<Metadata>();
            var pname = parametros.GetType().ToString();
            return result;
        }



    }
}
