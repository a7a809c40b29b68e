/*
 * Builds the inputs that the tests pass to IndexFile. Cfdi writes a minimal invoice XML, and
 * Metadata wraps a document in a Metadata envelope and base64-encodes its UTF-8 bytes. StoreCfdi
 * chains the two and indexes the result under a new guid.
 */
using System;
using System.Globalization;
using System.Text;

namespace Tests
{
    // Documents as the host sends them to IndexFile: the metadata XML, base64.
    public static class Samples
    {
        /// <summary>
        /// One total is written into SubTotal, Total, ValorUnitario and Importe, so each generated
        /// document has a single line item worth its whole total. The same fecha also serves as the
        /// stamp date.
        /// </summary>
        public static string Cfdi(string rfcEmisor, string rfcReceptor, DateTime fecha, decimal total, string uuid, string tipo = "I")
        {
            // The "0.00" format with invariant culture gives a dot and two decimals on any machine
            // locale. For example, 250m becomes "250.00", the form that the search tests compare
            // against.
            string t = total.ToString("0.00", CultureInfo.InvariantCulture);
            return "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\""
                + " Version=\"4.0\" Serie=\"A\" Folio=\"1\" Fecha=\"" + fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "\" SubTotal=\"" + t + "\" Total=\"" + t + "\""
                + " Moneda=\"MXN\" TipoDeComprobante=\"" + tipo + "\" LugarExpedicion=\"06000\" NoCertificado=\"00001000000500000001\">"
                + "<cfdi:Emisor Rfc=\"" + rfcEmisor + "\" Nombre=\"Emisor " + rfcEmisor + "\" RegimenFiscal=\"601\"/>"
                + "<cfdi:Receptor Rfc=\"" + rfcReceptor + "\" Nombre=\"Receptor " + rfcReceptor + "\" UsoCFDI=\"G03\"/>"
                + "<cfdi:Conceptos><cfdi:Concepto ClaveProdServ=\"01010101\" Cantidad=\"1\" ClaveUnidad=\"E48\" Descripcion=\"Servicio\" ValorUnitario=\"" + t + "\" Importe=\"" + t + "\"/></cfdi:Conceptos>"
                + "<cfdi:Complemento><tfd:TimbreFiscalDigital Version=\"1.1\" UUID=\"" + uuid + "\" FechaTimbrado=\"" + fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "\"/></cfdi:Complemento>"
                + "</cfdi:Comprobante>";
        }

        public static string Metadata(string type, string guidDocument, string document)
        {
            // The parts are joined without escaping, so arguments are expected to hold no
            // XML-special characters.
            string xml = "<Metadata Type=\"" + type + "\"><GuidDocument>" + guidDocument + "</GuidDocument><Document>" + document + "</Document></Metadata>";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }

        // Stores a CFDI in the company and returns its guid.
        public static string StoreCfdi(SQLStorage.Storage storage, string company, string rfcEmisor, DateTime fecha, decimal total, string tipo = "I")
        {
            // The guid names both the stored file and GuidDocument, while a second, upper-cased
            // guid becomes the stamp UUID, so the two never coincide.
            string guid = Guid.NewGuid().ToString();
            string uuid = Guid.NewGuid().ToString().ToUpper();
            // The receptor is the same for every stored document, so tests tell documents apart by
            // emisor, date, total and type.
            storage.IndexFile(company, guid + ".xml", Metadata("CFDI", guid, Cfdi(rfcEmisor, "XAXX010101000", fecha, total, uuid, tipo)));
            return guid;
        }
    }
}
