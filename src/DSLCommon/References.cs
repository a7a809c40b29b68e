/*
 * Models for references between documents: a target GUID, an aggregation type, the application
 * that made the link and a comment. DocumentRef pairs a document GUID with its type, and
 * BooleanStatusResult reports success and error text per GUID.
 */
namespace DSLCommon
{
    public enum MetadataDocumentRefApplicationType
    {
        Contabilidad,
        Comercial,
        Bancos
    }

    /// <summary>
    /// With a single member, every reference's AggregationType is aggregates, including the default
    /// value.
    /// </summary>
    public enum MetadataDocumentRefAggregationType
    {
        aggregates
    }

    public class MetadataDocumentRef
    {
        public string Guid { get; set; }
        public MetadataDocumentRefAggregationType AggregationType { get; set; }
        public MetadataDocumentRefApplicationType ApplicationType { get; set; }
        public string Comment { get; set; }
    }

    public class MetadataDocumentRefs
    {
        public string Guid { get; set; }
        public MetadataDocumentRef Reference { get; set; }
    }

    public class DocumentRef
    {
        public MetadataType DocumentType { get; set; }
        public string GuidDocument { get; set; }
    }

    public class BooleanStatusResult
    {
        public string guid { get; set; }
        public bool result { get; set; }
        public string error { get; set; }
    }
}
