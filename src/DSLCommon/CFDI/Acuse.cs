/*
 * XML model of a cancellation acknowledgment: a root Acuse with Fecha and RfcEmisor attributes and
 * repeated Folios elements, each giving a UUID and its status.
 */
using System;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    [XmlRoot("Acuse", Namespace = "http://cancelacfd.sat.gob.mx")]
    public class Acuse
    {
        /// <summary>
        /// Repeated Folios siblings bind straight into the array, with no wrapper element.
        /// </summary>
        [XmlElement("Folios")]
        public AcuseFolios[] Folios { get; set; }

        [XmlAttribute("Fecha")]
        public DateTime Fecha { get; set; }

        [XmlAttribute("RfcEmisor")]
        public string RfcEmisor { get; set; }
    }

    public class AcuseFolios
    {
        [XmlElement("UUID")]
        public string UUID { get; set; }

        [XmlElement("EstatusUUID")]
        public string EstatusUUID { get; set; }
    }
}
