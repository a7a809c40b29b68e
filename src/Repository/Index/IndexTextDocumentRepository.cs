/*
 * Resolves a CFDI UUID to the GuidDocument of its stored document. Only a
 * DeleteDocumentCFDIParameter, matched by full runtime type name, triggers the query. Any other
 * parameter, a non-GUID UUID or an empty result yields an empty string, and GetResults returns an
 * empty list.
 */
using System;
using System.Collections.Generic;
using SQLStorage.Repository.SQLQM;
using DigitalStorageRepository.Parameters.StoredProc;
using DigitalStorageRepository.Parameters.Index;
namespace SQLStorage.Repository.Index
{
    public class TextDocumentRepository: DigitalStorageRepository.Index.TextDocumentRepository
    {
        private string jsonConfig;
        DataContext _dataContext;

        /// <summary>
        /// No company GUID is set on this DataContext, unlike the constructors that take
        /// GuidEmpresa.
        /// </summary>
        public TextDocumentRepository():base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
        }

        public override string GetResult<TParameter>(TParameter parametros)
        {

            var result = "";
            var pname = parametros.GetType().ToString();
            if (pname == "DigitalStorageRepository.Parameters.StoredProc.DeleteDocumentCFDIParameter")
            {
                var auxP = (parametros as DeleteDocumentCFDIParameter);
                Guid uuid;
                // The UUID must parse as a GUID before it is spliced into the JSON condition.
                if (!Guid.TryParse(Convert.ToString(auxP.UUID), out uuid))
                    return result;
                jsonConfig = @"{'ATTR':['GuidDocument', 'UUID'],
                                'COND':[{'C':'UUID','V':['"+auxP.UUID+@"'],'O':0}]}";
                var dtTemp = _dataContext.GetDataQuery(jsonConfig,"");
                // When several rows match the UUID, the first row's GuidDocument is returned.
                if (dtTemp.Rows.Count > 0)
                {
                    result = dtTemp.Rows[0]["GuidDocument"].ToString();
                }
            }
            return result;


        }

        public override IEnumerable<string> GetResults<TParameter>(TParameter parametros)
        {



            List<string> result = new List<string>();
            var pname = parametros.GetType().ToString();
            return result;
        }
    }

  
}
