/*
 * Shared metadata model for stored documents. Enums cover document kind, status and
 * application-level fields. Metadata records a document's path, hash, status and timestamp, and
 * keeps its XML as a raw element so any payload passes through XmlSerializer as is. Document wraps
 * a body element with compression and format flags. The remaining classes carry app metadata
 * entries, status snapshots and payroll or digital-document extras.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// None is 0, so a Metadata created without a Type reads as None.
    /// </summary>
    public enum MetadataType
    {
        None,
        CFD,
        CFDI,
        Retenciones,
        Acuse,
        File,
        Binary,
        ValidationResult
    }

    /// <summary>
    /// A different enum from ContentManager.DocumentType; this one lists XML, Excel, Word and PDF.
    /// </summary>
    public enum DocumentType
    {
        XML,
        Excel,
        Word,
        PDF
    }

    public enum MetadataEstatus
    {
        NONE,
        Recibido
    }

    public enum MetadataAppType
    {
        Status,
        Reference,
        Notes,
        UserResponsible,
        NoPaymentStatus,
        Before,
        After,
        DateExpiration,
        DateFrom,
        DateTo,
        Process,
        Description,
        DeclaracionInformativa
    }

    public enum ProcessStatus
    {
        Processing,
        Completed
    }

    public class Metadata
    {
        /// <summary>
        /// Serialized as an attribute holding the member name, e.g. Type="CFDI".
        /// </summary>
        [XmlAttribute]
        public MetadataType Type { get; set; }
        public string GuidDocument { get; set; }
        public string Path { get; set; }
        public string Hash { get; set; }
        public MetadataEstatus Status { get; set; }
        public string MetadataApp { get; set; }
        public string Reference { get; set; }
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Captures a child element named Document as a raw XmlElement instead of mapping it to the
        /// Document class.
        /// </summary>
        [XmlAnyElement("Document")]
        public XmlElement Document { get; set; }
    }

    public class Document
    {
        /// <summary>
        /// An unnamed XmlAnyElement takes whatever element appears here as the body, whatever its
        /// name.
        /// </summary>
        [XmlAnyElement]
        public XmlElement Body { get; set; }
        [XmlAttribute]
        public bool Compressed { get; set; }
        [XmlAttribute]
        public DocumentType Type { get; set; }
    }

    public class Documento
    {
        public string IndexName { get; set; }
        public string FileContent { get; set; }
        public string Type { get; set; }
    }

    public class MetadataField
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }

    public class MetadataApp
    {
        public MetadataAppType AppType { get; set; }
        public string Value { get; set; }
    }

    public class MetadataAppObj
    {
        public string GuidDocument { get; set; }
        public MetadataApp DataApp { get; set; }
    }

    public class ActualStatus
    {
        public DateTime TimeStamp { get; set; }
        public MetadataEstatus Status { get; set; }
        public string CodeError { get; set; }
        public string Error { get; set; }
    }

    public class AdditionalNominas
    {
        public DateTime StartPeriodDate { get; set; }
        public DateTime EndPeriodDate { get; set; }
        public int Period { get; set; }
        public int Year { get; set; }
        public double TotalPayroll { get; set; }
        public string SalaryType { get; set; }
    }

    /// <summary>
    /// The same payroll fields, tagged with the GUID of the document they belong to.
    /// </summary>
    public class AdditionalNominasWDocGuid : AdditionalNominas
    {
        public string GuidDocument { get; set; }
    }

    public class AdditionalDoctoDigital
    {
        public string EmisionDate { get; set; }
        public string PdfAcknowledgmentGuid { get; set; }
        public string XmlAcknowledgmentGuid { get; set; }
        public string OperationNum { get; set; }
        public string PeriodDesc { get; set; }
        public string FileName { get; set; }
    }
}
