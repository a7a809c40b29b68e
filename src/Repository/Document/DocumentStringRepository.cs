/*
 * Sums the Total column of every document that matches a keyword search and returns the sum as
 * text. ParamKeywordParser turns the keyword from a SearchDocumentMultipleValuesParameter into the
 * condition part of a JSON query configuration. The company-bound DataContext then runs that
 * query.
 */
using System;
using System.Collections.Generic;
using SQLStorage.Repository.SQLQM;
using DigitalStorageRepository.Parameters.Index;

namespace SQLStorage.Repository.Document
{
    public class DocumentStringRepository : DigitalStorageRepository.Document.DocumentStringRepository
    {
        private string jsonConfig;
        DataContext _dataContext;

        public DocumentStringRepository(string GuidEmpresa = "")
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override string GetResult<TParameter>(TParameter parametros)
        {
            string result = string.Empty;
            Decimal Total=0;

            var p1 = (parametros as SearchDocumentMultipleValuesParameter);
            SQLStorage.Repository.Parameters.ParamKeywordParser prs = new Parameters.ParamKeywordParser();
            // The parser's output is placed unchanged between the COND brackets of the JSON text
            // below.
            string strKeyword = prs.Parse(p1.Keyword);

            jsonConfig = @"{'ATTR':['GuidDocument','Total'],
                                  'COND':[" + strKeyword+ @"]}";

            var dataTable = _dataContext.GetDataQuery(jsonConfig,"");
            if(dataTable.Rows.Count>0)
            {
                foreach (System.Data.DataRow dr in dataTable.Rows)
                {
                    // Each Total is parsed with the current culture, and an empty cell throws
                    // FormatException. Rows of 100.50 and 20 give "120.50", and no rows give "0".
                    Total = Total + Decimal.Parse(dr["Total"].ToString());
                }
            }

            return Total.ToString();
        }

        public override IEnumerable<string> GetResults<TParameter>(TParameter parametros)
        {
            List<string> result = new List<string>();



            var pname = parametros.GetType().ToString();
            return result;
        }
    }


}
