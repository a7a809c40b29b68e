/*
 * Track a document's references in one index and delete the ones dropped. GetMetadata reads the
 * document Guid from a JSON list of terms and loads its references through the repository.
 * RemoveReferenceByAppType moves references into a pending list, and SetMetadata then deletes each
 * pending reference through stored procedures. SetMetadata needs the Guid from GetMetadata or the
 * Guid constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DigitalStorageRepository.Parameters.Document;
using DSLCommon;
using Newtonsoft.Json;
using SQLStorage.Repository.Document;
using SQLStorage.Repository.StoredProc;

namespace StorageBaseEntities
{
    public abstract class MetadataDocument
    {
        protected MetadataDocument(string IndexName)
        {
        }

        public abstract Metadata GetMetadata(string term, string value);
        public abstract Metadata GetMetadata();
        public abstract Metadata GetMetadata(string GuidDocument);
        public abstract void SetMetadata();
        public abstract void WorkerUpdateFile(string doctoSer);
    }

    public class DocumentMetaData
    {
        private readonly string indexName;
        private string guidDocument;
        private List<MetadataDocumentRef> references = new List<MetadataDocumentRef>();
        private readonly List<MetadataDocumentRef> removed = new List<MetadataDocumentRef>();

        public DocumentMetaData(string indexName)
        {
            this.indexName = indexName;
        }

        public DocumentMetaData(Guid guidDocument, string indexName)
        {
            this.indexName = indexName;
            this.guidDocument = guidDocument.ToString();
        }

        public void GetMetadata(string document)
        {
            // First throws if no term is named exactly GuidDocument, so the JSON must be an array
            // of Name/Value terms containing it.
            guidDocument = JsonConvert.DeserializeObject<List<IndexTerm>>(document).First(t => t.Name == "GuidDocument").Value;
            references = new MetadataDocumentRefRepository(indexName)
                .GetResults(new MetadataDocumentRefParameter { GuidDocumento = guidDocument }).ToList();
            // Clearing pending removals ties them to the freshly loaded document, so deletions
            // queued for an earlier document never run under this one's Guid.
            removed.Clear();
        }

        public void RemoveReferenceByAppType(MetadataDocumentRef reference)
        {
            // Matches on ApplicationType only, so every reference of that type is moved, not just
            // the given one: two of one type and one of another leave one. A second call with the
            // same type adds nothing.
            removed.AddRange(references.Where(r => r.ApplicationType == reference.ApplicationType));
            references.RemoveAll(r => r.ApplicationType == reference.ApplicationType);
        }

        public void SetMetadata()
        {
            var storedProcOps = new StoredProcOperations(indexName);
            // Rethrows the reported failure; if it is raised during Delete, the exception leaves
            // the loop before removed is cleared.
            storedProcOps.OnStoredProcFailEvenHandler += (sender, args) => { throw args.StoredProcException; };
            foreach (var reference in removed)
            {
                // Pairs the reference's own Guid with the owning document's Guid as the parent.
                storedProcOps.Delete(new DocumentRefParameter
                {
                    GuidDocumento = reference.Guid,
                    GuidPertenece = guidDocument,
                    ApplicationType = reference.ApplicationType.ToString()
                });
            }
            removed.Clear();
        }
    }
}
