/*
 * Parameters for document lookups: a relation keyed by three Guids held as strings plus an
 * application type, a metadata lookup by document Guid string, and a status query that carries the
 * caller's session.
 */
using System;
using SaciEntities.Sessions.Etc;

namespace DigitalStorageRepository.Parameters.Document
{
    public class DocumentRefParameter
    {
        public string GuidDocumento { get; set; }
        public string GuidPertenece { get; set; }
        public string GuidRelacionado { get; set; }
        public string ApplicationType { get; set; }
    }

    public class MetadataDocumentRefParameter
    {
        public string GuidDocumento { get; set; }
    }

    public class DocumentStatusDSParameter
    {
        public Guid GuidDoc { get; set; }
        public ObSession Session { get; set; }
    }
}
