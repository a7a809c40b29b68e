/*
 * Looks up the documents related to a given GUID through the query-mapping DataContext bound to a
 * company GUID. GetResults reads Guid_Exp and Type_Exp for every row whose Guid_Rel matches and
 * turns each row into a DocumentRef. GetResult returns a new, empty DocumentRef whatever its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

using DigitalStorageRepository.Parameters.Document;
namespace SQLStorage.Repository.Document
{
    public class DocumentRefRepository : DigitalStorageRepository.Document.DocumentRefRepository
    {
        private string jsonConfig;
        DataContext _dataContext;
        public DocumentRefRepository(string GuidEmpresa = "")
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override DSLCommon.DocumentRef GetResult<TParameter>(TParameter parametros)
        {
            

            return new DocumentRef();
        }
        public override IEnumerable<DSLCommon.DocumentRef> GetResults<TParameter>(TParameter parametros)
        {
            


            List<DocumentRef> result = new List<DocumentRef>();
            // The parameter must be a DocumentRefParameter; any other type makes the as-cast yield
            // null, and the next member access throws NullReferenceException.
            var refParam = (parametros as DocumentRefParameter);
            Guid guidRelacionado;
            // A GuidRelacionado that is not a GUID returns the empty list before any query.
            if (!Guid.TryParse(Convert.ToString(refParam.GuidRelacionado), out guidRelacionado))
                return result;
            jsonConfig = @"{'ATTR':['Guid_Exp','Type_Exp'],
                                  'COND':[{'C':'Guid_Rel','V':['"+refParam.GuidRelacionado+"'],'O':0}]}";
            var dtTemp = _dataContext.GetDataQuery(jsonConfig,"");
            foreach (DataRow dr in dtTemp.Rows)
            {
                // Enum.Parse accepts a member name or its numeric text and throws
                // ArgumentException for any other Type_Exp value, which aborts the whole list.
                var docRef = new DocumentRef()
                {
                    DocumentType = (MetadataType)Enum.Parse(typeof(MetadataType), dr["Type_Exp"].ToString()),
                    GuidDocument = dr["Guid_Exp"].ToString()
                };

                result.Add(docRef);
            }
            return result;
        }

        
    }
}
