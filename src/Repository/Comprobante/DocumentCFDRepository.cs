/*
 * Reads one CFD comprobante header by document GUID from the company store. It fills issuer,
 * receiver, payment, currency and amount fields from the first matching row. Descuento and Total
 * default to 0 when empty, and Fecha is left unset when empty. GetResults always returns an empty
 * list.
 */
using System;
using System.Collections.Generic;
using DigitalStorageRepository.Comprobante;
using DigitalStorageRepository.Parameters.Comprobante;
using DSLCommon.CFD;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Comprobante
{
    public class DocumentCFDRepository : DigitalStorageRepository.Comprobante.DocumentCFDRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;
        /// <summary>
        /// The company key defaults to empty when none is passed; it is not changed per call.
        /// </summary>
        public DocumentCFDRepository(string GuidEmpresa = "")
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;

		}
        public override DSLCommon.CFD.Comprobante GetResult<TParameter>(TParameter parametros)
        {
            DSLCommon.CFD.Comprobante comp = new DSLCommon.CFD.Comprobante();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Comprobante.DocumentCFDParameter":
                    DocumentCFDParameter docCFDParam = (DocumentCFDParameter)(object)parametros;
                    Guid guidDocument;
                    // A value that does not parse as a Guid stops before the query and returns the
                    // empty Comprobante.
                    if (!Guid.TryParse(Convert.ToString(docCFDParam.GuidDocument), out guidDocument))
                    {
                        break;
                    }
                    // ATTR lists the header columns to fetch; COND filters GuidDocument on the
                    // parameter's value with operator code 0.
                    jsonConfig = @"{'ATTR':['GuidDocument','RFCEmisor','NombreEmisor','RFCReceptor','NombreReceptor','Version','Serie','Folio','Fecha','FormaPago','NoCertificado',
                                'CondicionPago','SubTotal','Descuento','Moneda','TipoCambio','Total','MetodoPago','LugarExpedicion','UUID','FechaTimbrado'],
                                'COND':[{'C':'GuidDocument','V':['" + docCFDParam.GuidDocument.ToString() + @"'],'O':0}]}";
                    System.Data.DataTable res = _dataContext.GetDataQuery(jsonConfig,"");
                    // Only the first row is used; with no rows the Comprobante keeps its defaults
                    // and null Emisor and Receptor.
                    if (res.Rows.Count > 0)
                    {
                        comp.Emisor = new ComprobanteEmisor
                        {
                            rfc = res.Rows[0]["RFCEmisor"].ToString(),
                            nombre = res.Rows[0]["NombreEmisor"].ToString()
                        };

                        comp.Receptor = new ComprobanteReceptor
                        {
                            rfc = res.Rows[0]["RFCReceptor"].ToString(),
                            nombre = res.Rows[0]["NombreReceptor"].ToString()
                        };
                        comp.condicionesDePago = res.Rows[0]["CondicionesPago"].ToString();
                        comp.folio = res.Rows[0]["Folio"].ToString();
                        comp.Moneda = res.Rows[0]["Moneda"].ToString();
                        comp.formaDePago = res.Rows[0]["FormaPago"].ToString();
                        comp.serie = res.Rows[0]["Serie"].ToString();
                        comp.version = res.Rows[0]["Version"].ToString();
                        // SubTotal is parsed without an empty check, so a null column (DBNull
                        // gives "") throws FormatException.
                        comp.subTotal = decimal.Parse(res.Rows[0]["SubTotal"].ToString());
                        comp.metodoDePago = res.Rows[0]["MetodoPago"].ToString();
                        comp.LugarExpedicion = res.Rows[0]["LugarExp"].ToString();
                        comp.TipoCambio = res.Rows[0]["TipoCambio"].ToString();
                        // A null Fecha column converts to "", so fecha keeps its default instead
                        // of failing to parse.
                        if (!string.IsNullOrEmpty(res.Rows[0]["Fecha"].ToString()))
                        {
                            comp.fecha = DateTime.Parse(res.Rows[0]["Fecha"].ToString());
                        }
                        // An empty Descuento means no discount, e.g. a null column gives 0 instead
                        // of a FormatException.
                        if (string.IsNullOrEmpty(res.Rows[0]["Descuento"].ToString()))
                        {
                            comp.descuento = 0;
                        }
                        else
                        {
                            comp.descuento = decimal.Parse(res.Rows[0]["Descuento"].ToString());
                        }
                        // Total gets the same empty-to-zero handling as Descuento.
                        if (string.IsNullOrEmpty(res.Rows[0]["Total"].ToString()))
                        {
                            comp.total = 0;
                        }
                        else
                        {
                            comp.total = decimal.Parse(res.Rows[0]["Total"].ToString());
                        }
                        comp.certificado = res.Rows[0]["NumeroCertificado"].ToString();
                    }
                    break;
            }
            return comp;
        }
        public override IEnumerable<DSLCommon.CFD.Comprobante> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<DSLCommon.CFD.Comprobante> comp = new List<DSLCommon.CFD.Comprobante>();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                // The case is matched but does nothing, so the empty list is returned.
                case "DigitalStorageRepository.Parameters.Comprobante.DocumentCFDParameter":
                    break;
            }
            return comp;
        }
    }
}
