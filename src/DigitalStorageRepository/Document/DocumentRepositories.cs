/*
 * Declares abstract repository bases for DSLCommon document types, plain strings and
 * EmptyParameter. Most add no members; DocumentStatusRepository adds generic Add and Delete that
 * return an int. Documento stands apart: it does not derive from RepositoryBase and declares only
 * a generic Add with no result.
 */
using DigitalStorageRepository.Parameters.Index;

namespace DigitalStorageRepository.Document
{
    public abstract class DocumentActualStatusRepository : RepositoryBase<DSLCommon.ActualStatus>
    {
    }

    public abstract class DocumentMetadataRespository : RepositoryBase<DSLCommon.Metadata>
    {
    }

    public abstract class DocumentRefRepository : RepositoryBase<DSLCommon.DocumentRef>
    {
    }

    public abstract class MetadataDocumentRefRepository : RepositoryBase<DSLCommon.MetadataDocumentRef>
    {
    }

    public abstract class DocumentStringRepository : RepositoryBase<string>
    {
    }

    /// <summary>
    /// EmptyParameter is the only type taken from the Parameters.Index namespace.
    /// </summary>
    public abstract class LockDocumentCertificateRepository : RepositoryBase<EmptyParameter>
    {
    }

    public abstract class DocumentStatusRepository : RepositoryBase<StorageBaseEntities.DocumentStatus>
    {
        /// <summary>
        /// Each implementation decides which parameter types it accepts and what the int result
        /// means.
        /// </summary>
        public abstract int Add<TParameter>(TParameter parametros);

        public abstract int Delete<TParameter>(TParameter parametros);
    }

    /// <summary>
    /// Not a RepositoryBase, so implementations get only this Add.
    /// </summary>
    public abstract class Documento
    {
        public abstract void Add<TParameter>(TParameter parametros);
    }
}
