/*
 * Two parameter shapes with identical fields: the index name, the document Guid and a time-zone
 * string, used for CFDI and CFD document queries.
 */
using System;

namespace DigitalStorageRepository.Parameters.Comprobante
{
    public class DocumentCFDIParameter
    {
        public string IndexName { get; set; }
        public Guid GuidDocument { get; set; }
        public string TimeZone { get; set; }
    }

    public class DocumentCFDParameter
    {
        public string IndexName { get; set; }
        public Guid GuidDocument { get; set; }
        public string TimeZone { get; set; }
    }
}
