/*
 * XML serialization model for a version 4 CFDI invoice, bound to the root namespace so
 * XmlSerializer only reads Comprobante elements in that namespace. Header fields map to
 * capitalized attributes, while the C# properties keep their own names. Emisor, Receptor and
 * Complemento map to child elements. Of the complement, only the TimbreFiscalDigital node is
 * modeled, in its own namespace, to expose the stamp's UUID and stamping date.
 */
using System;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class Comprobante
    {
        [XmlElement("Emisor")]
        public ComprobanteEmisor Emisor { get; set; }

        [XmlElement("Receptor")]
        public ComprobanteReceptor Receptor { get; set; }

        [XmlElement("Complemento")]
        public ComprobanteComplemento Complemento { get; set; }

        [XmlAttribute("Version")]
        public string version { get; set; }

        [XmlAttribute("Serie")]
        public string serie { get; set; }

        [XmlAttribute("Folio")]
        public string folio { get; set; }

        /// <summary>
        /// Parsed with XmlSerializer's date-time rules, so a malformed Fecha attribute makes
        /// deserialization fail.
        /// </summary>
        [XmlAttribute("Fecha")]
        public DateTime fecha { get; set; }

        [XmlAttribute("FormaPago")]
        public string formaDePago { get; set; }

        [XmlAttribute("CondicionesDePago")]
        public string condicionesDePago { get; set; }

        [XmlAttribute("Certificado")]
        public string certificado { get; set; }

        /// <summary>
        /// Non-numeric text in a decimal attribute makes deserialization fail; an absent Descuento
        /// stays 0.
        /// </summary>
        [XmlAttribute("SubTotal")]
        public decimal subTotal { get; set; }

        [XmlAttribute("Descuento")]
        public decimal descuento { get; set; }

        [XmlAttribute("Moneda")]
        public string Moneda { get; set; }

        [XmlAttribute("TipoCambio")]
        public string TipoCambio { get; set; }

        [XmlAttribute("Total")]
        public decimal total { get; set; }

        [XmlAttribute("MetodoPago")]
        public string metodoDePago { get; set; }

        [XmlAttribute("LugarExpedicion")]
        public string LugarExpedicion { get; set; }
    }

    public class ComprobanteEmisor
    {
        [XmlAttribute("Rfc")]
        public string rfc { get; set; }

        [XmlAttribute("Nombre")]
        public string nombre { get; set; }
    }

    public class ComprobanteReceptor
    {
        [XmlAttribute("Rfc")]
        public string rfc { get; set; }

        [XmlAttribute("Nombre")]
        public string nombre { get; set; }
    }

    public class ComprobanteComplemento
    {
        /// <summary>
        /// This namespace overrides the parent's, so the stamp binds only when the element carries
        /// it; otherwise the property stays null.
        /// </summary>
        [XmlElement("TimbreFiscalDigital", Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
        public TimbreFiscalDigital TimbreFiscalDigital { get; set; }
    }

    public class TimbreFiscalDigital
    {
        [XmlAttribute("UUID")]
        public string UUID { get; set; }

        [XmlAttribute("FechaTimbrado")]
        public DateTime FechaTimbrado { get; set; }
    }
}
