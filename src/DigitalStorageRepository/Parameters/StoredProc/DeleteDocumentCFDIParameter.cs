/*
 * Identifies a CFDI document to delete by its Guid and UUID.
 */
namespace DigitalStorageRepository.Parameters.StoredProc
{
    public class DeleteDocumentCFDIParameter
    {
        public string GuidDocumento { get; set; }
        public string UUID { get; set; }
    }
}
