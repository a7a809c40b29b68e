/*
 * Query-mapping repository for document Metadata whose two read methods ignore their parameter:
 * GetResult returns a new, empty Metadata and GetResults an empty list, without touching the
 * DataContext.
 */
using System.Collections.Generic;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Document
{
    public class DocumentMetadataRespository : DigitalStorageRepository.Document.DocumentMetadataRespository
    {
        private string jsonConfig;
        DataContext _dataContext;

        /// <summary>
        /// Unlike the sibling repositories, it takes no company GUID, so the DataContext keeps
        /// whatever GuidEmpresa it starts with.
        /// </summary>
        public DocumentMetadataRespository() : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
        }

        public override DSLCommon.Metadata GetResult<TParameter>(TParameter parametros)
        {


            DSLCommon.Metadata result = new DSLCommon.Metadata();
            var pname = parametros.GetType().ToString();
            return result;
        }
        public override IEnumerable<DSLCommon.Metadata> GetResults<TParameter>(TParameter parametros)
        {


            IEnumerable<DSLCommon.Metadata> result = new List<DSLCommon.Metadata>();
            var pname = parametros.GetType().ToString();
            return result;
        }



    }
}
