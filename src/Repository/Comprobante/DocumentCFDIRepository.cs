/*
 * Maps one CFDI document row from the SQL query-mapping layer into a Comprobante object. GetResult
 * recognizes its parameter by its full runtime type name and checks that the document id is a
 * GUID. It then builds a JSON query configuration with the wanted attributes and a GuidDocument
 * condition. The DataContext, bound to the company GUID given at construction, runs that query,
 * and the first returned row is copied into the emisor, receptor, header and amount fields.
 */
using System;
using System.Collections.Generic;
using DigitalStorageRepository.Parameters.Comprobante;
using DSLCommon.CFDI;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Comprobante
{
    public class DocumentCFDIRepository : DigitalStorageRepository.Comprobante.DocumentCFDIRepository
    {
        /// <summary>
        /// Holds the JSON configuration of the last query; GetResult overwrites it on every call.
        /// </summary>
        private string jsonConfig;
        DataContext _dataContext;

        /// <summary>
        /// GuidEmpresa defaults to empty and is stored on the DataContext that runs every query of
        /// this instance.
        /// </summary>
        public DocumentCFDIRepository(string GuidEmpresa = "")
            : base()
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override DSLCommon.CFDI.Comprobante GetResult<TParameter>(TParameter parametros)
        {
            DSLCommon.CFDI.Comprobante result = new DSLCommon.CFDI.Comprobante();
            string pname = parametros.GetType().ToString(); 


            // This is an exact type-name match, so a subclass of DocumentCFDIParameter or any
            // other type skips the lookup and the caller gets an empty Comprobante.
            if (pname == "DigitalStorageRepository.Parameters.Comprobante.DocumentCFDIParameter")
            {
                var auxP = (parametros as DocumentCFDIParameter);
                Guid guidDocument;
                // A GuidDocument that does not parse as a GUID returns the empty Comprobante
                // before any query is built, so only GUID text is spliced into the JSON below.
                if (!Guid.TryParse(auxP.GuidDocument.ToString(), out guidDocument))
                    return result;
                jsonConfig = @"{'ATTR':['GuidDocument','RFCEmisor','NombreEmisor','RFCReceptor','NombreReceptor','Version','Serie','Folio','Fecha','FormaPago','NoCertificado',
                                'CondicionPago','SubTotal','Descuento','Moneda','TipoCambio','Total','MetodoPago','LugarExpedicion','UUID','FechaTimbrado'],
                                'COND':[{'C':'GuidDocument','V':['" + auxP.GuidDocument.ToString() + @"'],'O':0}]}";
                var dtTemp = _dataContext.GetDataQuery(jsonConfig, "");
                // Only the first row is read; with no rows the Comprobante stays empty.
                if (dtTemp.Rows.Count > 0)
                {
                    result.Emisor = new ComprobanteEmisor
                    {
                        rfc = dtTemp.Rows[0]["RFCEmisor"].ToString(),
                        nombre = dtTemp.Rows[0]["NombreEmisor"].ToString()
                    };
                    result.Receptor = new ComprobanteReceptor
                    {
                        rfc = dtTemp.Rows[0]["RFCReceptor"].ToString(),
                        nombre = dtTemp.Rows[0]["NombreReceptor"].ToString()
                    };

                    result.condicionesDePago = dtTemp.Rows[0]["CondicionesPago"].ToString();
                    result.folio = dtTemp.Rows[0]["Folio"].ToString();
                    result.Moneda = dtTemp.Rows[0]["Moneda"].ToString();
                    result.formaDePago = dtTemp.Rows[0]["FormaPago"].ToString();
                    result.serie = dtTemp.Rows[0]["Serie"].ToString();
                    result.version = dtTemp.Rows[0]["Version"].ToString();
                    // A null or empty SubTotal cell becomes zero; otherwise decimal.Parse reads it
                    // with the current culture, so for example "1500.00" gives 1500.00 and ""
                    // gives 0.
                    if (string.IsNullOrEmpty(dtTemp.Rows[0]["SubTotal"].ToString()))
                        result.subTotal = decimal.Zero;
                    else
                        result.subTotal = decimal.Parse(dtTemp.Rows[0]["SubTotal"].ToString());

                    result.metodoDePago = dtTemp.Rows[0]["MetodoPago"].ToString();
                    result.LugarExpedicion = dtTemp.Rows[0]["LugarExp"].ToString();
                    result.TipoCambio = dtTemp.Rows[0]["TipoCambio"].ToString();
                    // An empty Fecha leaves fecha at its default value instead of failing in
                    // DateTime.Parse.
                    if (!string.IsNullOrEmpty(dtTemp.Rows[0]["Fecha"].ToString()))
                        result.fecha = DateTime.Parse(dtTemp.Rows[0]["Fecha"].ToString());

                    if (string.IsNullOrEmpty(dtTemp.Rows[0]["Descuento"].ToString()))
                        result.descuento = decimal.Zero;
                    else
                        result.descuento = decimal.Parse(dtTemp.Rows[0]["Descuento"].ToString());

                    if (string.IsNullOrEmpty(dtTemp.Rows[0]["Total"].ToString()))
                        result.total = decimal.Zero;
                    else
                        result.total = decimal.Parse(dtTemp.Rows[0]["Total"].ToString());

                    result.certificado = dtTemp.Rows[0]["NumeroCertificado"].ToString();
                }
            }
            return result;
        }


        public override IEnumerable<DSLCommon.CFDI.Comprobante> GetResults<TParameter>(TParameter parametros)
        {
            List<DSLCommon.CFDI.Comprobante> result = new List<DSLCommon.CFDI.Comprobante>();
            var pname = parametros.GetType().ToString();
            if (pname == "DigitalStorageRepository.Parameters.Comprobante.DocumentCFDIParameter")
            {
            }
            return result;
        }



    }
}
