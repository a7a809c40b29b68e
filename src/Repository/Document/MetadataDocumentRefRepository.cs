/*
 * Lists the rows linked to a given document GUID and describes each one's Guid_Rel as a
 * MetadataDocumentRef. GetResults handles only a MetadataDocumentRefParameter, matched by full
 * runtime type name, and queries rows whose Guid_Exp equals the document GUID through the
 * company-bound DataContext. GetResult returns a new, empty MetadataDocumentRef for any input.
 */
using System;
using System.Collections.Generic;
using SQLStorage.Repository.SQLQM;
using DSLCommon;
using DigitalStorageRepository.Parameters.Document;
namespace SQLStorage.Repository.Document
{
    public class MetadataDocumentRefRepository : DigitalStorageRepository.Document.MetadataDocumentRefRepository
    {
        private string jsonConfig;
        DataContext _dataContext;

        public MetadataDocumentRefRepository(string GuidEmpresa = "" )
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override MetadataDocumentRef GetResult<TParameter>(TParameter parametros)
        {
            

            return new MetadataDocumentRef();
        }
        public override IEnumerable<MetadataDocumentRef> GetResults<TParameter>(TParameter parametros)
        {



            List<MetadataDocumentRef> result = new List<MetadataDocumentRef>();
            var pname = parametros.GetType().ToString();
            
            if (pname == "DigitalStorageRepository.Parameters.Document.MetadataDocumentRefParameter")
            {
                var refParam = (parametros as MetadataDocumentRefParameter);
                Guid guidDocumento;
                // A GuidDocumento that is not a GUID returns the empty list without querying; any
                // other parameter type also gets an empty list.
                if (!Guid.TryParse(Convert.ToString(refParam.GuidDocumento), out guidDocumento))
                    return result;
                jsonConfig = @"{'ATTR':['Guid_Rel','Guid_Exp','Type_Exp','ApplicationType_Exp', 'Comment_Exp'],
                                  'COND':[{'C':'Guid_Exp','V':['"+refParam.GuidDocumento+"'],'O':0}]}";
                var dtTemp = _dataContext.GetDataQuery(jsonConfig);
                foreach (System.Data.DataRow dr in dtTemp.Rows)
                {
                    // Guid comes from Guid_Rel and AggregationType is always aggregates.
                    // ApplicationType_Exp must name a MetadataDocumentRefApplicationType member or
                    // its numeric value, else Enum.Parse throws ArgumentException and no list is
                    // returned. Guid_Exp and Type_Exp are queried but not copied.
                    var docRef = new MetadataDocumentRef()
                    {
                        Guid = dr["Guid_Rel"].ToString(),
                        AggregationType = MetadataDocumentRefAggregationType.aggregates,
                        ApplicationType = (MetadataDocumentRefApplicationType)Enum.Parse(typeof(MetadataDocumentRefApplicationType), dr["ApplicationType_Exp"].ToString()),
                        Comment = dr["Comment_Exp"].ToString()                        
                    };

                    result.Add(docRef);
                }
            }
            return result;
        }


    }
}
