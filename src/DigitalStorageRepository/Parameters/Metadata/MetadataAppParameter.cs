/*
 * Carries one value of a given metadata type for a document identified by its Guid string.
 */
using DSLCommon;

namespace DigitalStorageRepository.Parameters.Metadata
{
    public class MetadataAppParameter
    {
        public string GuidDocument { get; set; }
        public MetadataAppType MetadataType { get; set; }
        public string Value { get; set; }
    }
}
