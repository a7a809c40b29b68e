/*
 * Reads a document's GuidDocument and Type through a DataContext bound to the company, using a
 * JSON query config. Each column of the first result row becomes a field/value pair, and
 * GetDocumentType picks out the Type pair.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IWCSQLStorage.Repository.Parameters;
using Newtonsoft.Json;
using SQLStorage.Repository.SQLQM;

namespace IWCSQLStorage.Repository
{
    public class DocumentRepository
    {
        private DataContext _dataContext;

        public DocumentRepository(string guidCompany)
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = guidCompany;
        }

        public OutPutParameter GetDocumentType(string guidDocument)
        {
            OutPutParameter type = DeletedOutPutValues(guidDocument).FirstOrDefault(p => p.Field == "Type");
            // An unknown document yields a Type pair with an empty string rather than null.
            return type ?? new OutPutParameter { Field = "Type", Value = string.Empty };
        }

        public List<OutPutParameter> DeletedOutPutValues(string guidDocument)
        {
            List<OutPutParameter> result = new List<OutPutParameter>();
            // JsonConvert.ToString with a single-quote delimiter escapes the Guid into a quoted
            // literal that matches the single-quoted config around it.
            string jsonConfig = @"{'ATTR':['GuidDocument','Type'],'COND':[{'C':'GuidDocument','V':[" + JsonConvert.ToString(guidDocument, '\'') + @"],'O':0}]}";
            DataTable table = _dataContext.GetDataQuery(jsonConfig, "");

            // Only the first row is used; no rows gives an empty list.
            if (table.Rows.Count > 0)
            {
                foreach (DataColumn column in table.Columns)
                {
                    result.Add(new OutPutParameter { Field = column.ColumnName, Value = table.Rows[0][column] });
                }
            }
            return result;
        }
    }
}
