/*
 * Parameter objects for certificate lookups: one by document Guid, index name and Rfc; one by
 * serial number, used by GetFullCSDStatus; and one by keyword with paging.
 */
using System;
using StorageBaseEntities;

namespace DigitalStorageRepository.Parameters.Certificado
{
    public class CertificadoDocumentParameter
    {
        public Guid GuidDocument { get; set; }
        public string IndexName { get; set; }
        public string Rfc { get; set; }
    }

    public class CertificadoPublicoParameter
    {
        public string Serial { get; set; }
    }

    public class HeaderPublicCertParameter
    {
        public string Keyword { get; set; }
        public Paging Paging { get; set; }
    }
}
