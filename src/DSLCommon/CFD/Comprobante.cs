/*
 * Plain model of an older-format invoice with issuer, receiver, identifying fields and amounts. It
 * has no XML serialization attributes, so XmlSerializer would map its members by property name.
 */
using System;

namespace DSLCommon.CFD
{
    public class Comprobante
    {
        public ComprobanteEmisor Emisor { get; set; }
        public ComprobanteReceptor Receptor { get; set; }
        public string version { get; set; }
        public string serie { get; set; }
        public string folio { get; set; }
        public DateTime fecha { get; set; }
        public string formaDePago { get; set; }
        public string condicionesDePago { get; set; }
        public string certificado { get; set; }
        /// <summary>
        /// Amounts are decimal, which keeps currency values exact; TipoCambio alone is kept as a
        /// string.
        /// </summary>
        public decimal subTotal { get; set; }
        public decimal descuento { get; set; }
        public string Moneda { get; set; }
        public string TipoCambio { get; set; }
        public decimal total { get; set; }
        public string metodoDePago { get; set; }
        public string LugarExpedicion { get; set; }
    }

    public class ComprobanteEmisor
    {
        public string rfc { get; set; }
        public string nombre { get; set; }
    }

    public class ComprobanteReceptor
    {
        public string rfc { get; set; }
        public string nombre { get; set; }
    }
}
