/*
 * Upload payload for one document GUID: file name, compressed bytes, decompressed text and
 * metadata type.
 */
namespace DSLCommon.Add
{
    public class UploadDocument
    {
        public string guidDocument { get; set; }
        public string fileName { get; set; }
        public byte[] fileCompressed { get; set; }
        public string fileDecompressed { get; set; }
        public MetadataType type { get; set; }
    }
}
