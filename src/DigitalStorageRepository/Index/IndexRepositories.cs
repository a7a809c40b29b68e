/*
 * Declares the abstract repository contracts for index data. Most derive from RepositoryBase with
 * a fixed entity type, so each exposes GetResult and GetResults that take any parameter object,
 * and the implementing storage back end supplies the queries. CreateIndexRepository and
 * ReIndexRepository use EmptyParameter as their entity type. The security-member and merge
 * repositories stand apart, each with its own abstract signatures.
 */
using System.Collections.Generic;
using DigitalStorageRepository.Parameters.Index;

namespace DigitalStorageRepository.Index
{
    public abstract class IndexRepository : RepositoryBase<StorageBaseEntities.Index>
    {
    }

    public abstract class IndexInfoRepository : RepositoryBase<StorageBaseEntities.IndexInfo>
    {
    }

    public abstract class IndexMetadataRepository : RepositoryBase<StorageBaseEntities.IndexMetadata>
    {
    }

    public abstract class IndexTagRepository : RepositoryBase<StorageBaseEntities.IndexTag>
    {
    }

    public abstract class QueryViewerRowsRepository : RepositoryBase<StorageBaseEntities.QueryViewerRows>
    {
    }

    public abstract class CreateIndexRepository : RepositoryBase<EmptyParameter>
    {
    }

    public abstract class ReIndexRepository : RepositoryBase<EmptyParameter>
    {
    }

    public abstract class IndexDocumentAssociatedRepository : RepositoryBase<DSLCommon.DocumentRef>
    {
    }

    public abstract class IndexDocumentRefRepository : RepositoryBase<DSLCommon.MetadataDocumentRef>
    {
    }

    public abstract class TextDocumentRepository : RepositoryBase<string>
    {
    }

    /// <summary>
    /// Not derived from RepositoryBase, so it offers only the list query, typed to
    /// IndexSecurityMember.
    /// </summary>
    public abstract class IndexSecurityMemberRepository
    {
        public abstract IEnumerable<StorageBaseEntities.IndexSecurityMember> GetResults<TParameter>(TParameter parametros);
    }

    public abstract class IndexMergeRepository
    {
        public abstract int GetResult<TParameter>(TParameter parametros);

        public abstract int Update<TParameter>(TParameter parametros);
    }
}
