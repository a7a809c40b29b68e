/*
 * Reads application metadata of a document by its Guid. GetResult maps the MetadataAppType of a
 * MetadataAppParameter to an attribute name, builds a JSON query description with an ATTR list and
 * a GuidDocument condition, runs it through DataContext.GetDataQuery and returns the first cell of
 * the first row as text. The DeclaracionInformativa type instead asks for five attributes and
 * returns them as the outer XML of a serialized AdditionalDoctoDigital. GetResults sends the same
 * query shape and returns every column of the first row. Any other argument type gives an empty
 * result.
 */
#region

using SQLStorage.Repository.SQLQM;
using Newtonsoft.Json;
using DSLCommon;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DigitalStorageRepository.Parameters.Index;
using DigitalStorageRepository.Parameters.Metadata;
using StorageBaseEntities;
using SQLStorage.Repository.Index;

#endregion

namespace SQLStorage.Repository.Metadata
{
    public class MetadaRepository : DigitalStorageRepository.Metadata.MetadaRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;

        /// <summary>
        /// The company Guid is set on this instance's DataContext, which every query of GetResult
        /// and GetResults runs through.
        /// </summary>
        public MetadaRepository(string GuidEmpresa = "")
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override string GetResult<TParameter>(TParameter parametros)
        {
            string resultado = string.Empty;

            var type = parametros.GetType().ToString();

            // Dispatch compares the full runtime type name, so a subclass of MetadataAppParameter
            // returns an empty string without querying.
            if (type == "DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter")
            {
                var metaParameters = parametros as DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter;


                string Atributo = string.Empty;
                // Several types map to an empty name. The query is still sent, with ATTR holding
                // one empty string. DateExpiration reads the SourceFile attribute.
                switch (metaParameters.MetadataType)
                {
                    case MetadataAppType.Status:
                        Atributo = @"Status";
                        break;

                    case MetadataAppType.Reference:
                        Atributo = @"ReferenceApp";
                        break;

                    case MetadataAppType.Notes:
                        Atributo = @"NotesApp";
                        break;

                    case MetadataAppType.UserResponsible:
                        Atributo = @"UserResponsibleApp";
                        break;

                    case MetadataAppType.NoPaymentStatus:
                        Atributo = @"NoPaymentStatusapp";
                        break;

                    case MetadataAppType.Before:
                        Atributo = @"";
                        break;

                    case MetadataAppType.DateExpiration:
                        Atributo = "SourceFile";
                        break;

                    case MetadataAppType.DateFrom:
                        Atributo = @"";
                        break;

                    case MetadataAppType.DateTo:
                        Atributo = @"";
                        break;

                    case MetadataAppType.Process:
                        Atributo = @"ProcessApp";
                        break;

                    case MetadataAppType.After:
                        Atributo = @"";
                        break;
                    case MetadataAppType.DeclaracionInformativa:
                        // This list already carries its own quotes, so it is inserted into ATTR
                        // without the extra quotes added by the generic query further down.
                        Atributo = @"'FileNameDeclaracion','EmisionDateDec','PdfAcknowledgementGuidDeclaracion','XmlAcknowledgementGuidDeclaracion','PeriodDescDeclaracion'";

                        // JsonConvert.ToString with a single-quote delimiter quotes and escapes
                        // the Guid to fit this single-quoted JSON. For example, Guid abc gives
                        // 'V':['abc'].
                        jsonConfig = @"{'ATTR':[" + Atributo + @"],'COND':[{'C':'GuidDocument','V':[" + JsonConvert.ToString(metaParameters.GuidDocument, '\'') + @"],'O':0}]}";

                        var resultDA = _dataContext.GetDataQuery(jsonConfig, "");

                        // When the declaration query finds no row, the attribute is cleared and
                        // the method falls through to the generic query below, which then asks for
                        // an empty attribute name.
                        if (resultDA.Rows.Count > 0)
                        {
                            return Serializer.GetXMLElement(Serializer.SerializeObject(new AdditionalDoctoDigital()
                            {
                                EmisionDate = resultDA.Rows[0]["EmisionDateDec"].ToString(),
                                PeriodDesc = resultDA.Rows[0]["PeriodDescDeclaracion"].ToString(),
                                PdfAcknowledgmentGuid = resultDA.Rows[0]["PdfAcknowledgementGuidDeclaracion"].ToString(),
                                XmlAcknowledgmentGuid = resultDA.Rows[0]["XmlAcknowledgementGuidDeclaracion"].ToString(),
                                FileName = resultDA.Rows[0]["FileNameDeclaracion"].ToString()
                            }, typeof(AdditionalDoctoDigital))).OuterXml;
                        }

                        Atributo = @"";

                        break;
                    default:
                        break;

                }
                // Here the attribute is wrapped in quotes: Status gives 'ATTR':['Status'] and an
                // empty name gives 'ATTR':[''].
                jsonConfig = @"{'ATTR':['" + Atributo + @"'],'COND':[{'C':'GuidDocument','V':[" + JsonConvert.ToString(metaParameters.GuidDocument, '\'') + @"],'O':0}]}";

                var result = _dataContext.GetDataQuery(jsonConfig, "");

                if (result.Rows.Count > 0)
                {
                    // Only the first column of the first row is returned. With no rows the result
                    // stays an empty string.
                    resultado = result.Rows[0][0].ToString();
                }
            }

            return resultado;
        }

        /// <summary>
        /// Only DeclaracionInformativa sets attributes. For every other type ATTR is sent empty, as
        /// [], and the columns then depend on GetDataQuery.
        /// </summary>
        public override IEnumerable<string> GetResults<TParameter>(TParameter parametros)
        {
            var resultado = new List<string>();

            var type = parametros.GetType().ToString();

            if (type == "DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter")
            {
                var metaParameters = parametros as DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter;


                string Atributo = string.Empty;

                switch (metaParameters.MetadataType)
                {
                    case MetadataAppType.DeclaracionInformativa:
                        Atributo = @"'FileNameDeclaracion','EmisionDateDec','PdfAcknowledgementGuidDeclaracion','XmlAcknowledgementGuidDeclaracion','PeriodDescDeclaracion'";
                        break;
                }

                jsonConfig = @"{'ATTR':[" + Atributo + @"],'COND':[{'C':'GuidDocument','V':[" + JsonConvert.ToString(metaParameters.GuidDocument, '\'') + @"],'O':0}]}";

                var result = _dataContext.GetDataQuery(jsonConfig, "");

                if (result.Rows.Count > 0)
                {
                    // Values follow the column order of the result, not the order listed in ATTR,
                    // and only the first row is read; with no rows the list is empty.
                    foreach (DataColumn column in result.Columns)
                    {
                        resultado.Add(result.Rows[0][column.ColumnName].ToString());
                    }
                }
            }

            return resultado;
        }
    }
}
