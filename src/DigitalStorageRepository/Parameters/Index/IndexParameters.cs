/*
 * Parameter objects for index operations. The search types form one chain: SearchDocumentParameter
 * names the index and keyword, SearchDocumentMultiReturnParameter adds a sort field and direction,
 * and the paging and multiple-value variants build on that. EmptyParameter carries no data and
 * serves as the entity type of the create and re-index repositories. The remaining classes name an
 * index, a Guid, or the fields of a merge run.
 */
using StorageBaseEntities;

namespace DigitalStorageRepository.Parameters.Index
{
    public class EmptyParameter
    {
    }

    public class SearchDocumentParameter
    {
        public string IndexName { get; set; }
        public string Keyword { get; set; }
    }

    public class SearchDocumentMultiReturnParameter : SearchDocumentParameter
    {
        public string SortKeyword { get; set; }
        public bool SortReverse { get; set; }
    }

    public class SearchDocumentMultipleValuesParameter : SearchDocumentMultiReturnParameter
    {
        /// <summary>
        /// Defaults to new Paging(0, int.MaxValue), so this property holds a value even when the
        /// caller never sets it; SearchDocumentPagingParameter and SearchDocumentRefParameter leave
        /// PagingParam null until it is set.
        /// </summary>
        public Paging PagingParam { get; set; } = new Paging(0, int.MaxValue);
        public SortFieldType IndexSortDataTypeParam { get; set; }
        public bool MultipleValuesReturn { get; set; }
    }

    public class SearchDocumentPagingParameter : SearchDocumentMultiReturnParameter
    {
        public Paging PagingParam { get; set; }
        public bool MultipleValuesReturn { get; set; }
    }

    public class SearchDocumentRefParameter : SearchDocumentParameter
    {
        public Paging PagingParam { get; set; }
        public bool MultipleValuesReturn { get; set; }
    }

    public class SearchInsideDocumentParameter
    {
        public string PathIndex { get; set; }
        public string IndexName { get; set; }
    }

    public class IndexInfoParameter
    {
        public string Index { get; set; }
        public string Name { get; set; }
        public bool IncludeDocs { get; set; }
    }

    public class MetadataIndexParameter
    {
        public string Index { get; set; }
    }

    public class CreateIndexParameter
    {
        public string Guid { get; set; }
    }

    /// <summary>
    /// Describes one merge run: the index, the process and migration Guids, the source and
    /// destination Guids, a procedure name, and a percentage with a description.
    /// </summary>
    public class IndexMergeRepositoryParameter
    {
        public string IndexName { get; set; }
        public string GuidProcess { get; set; }
        public string SPName { get; set; }
        public int Percentage { get; set; }
        public string Description { get; set; }
        public string GuidMigration { get; set; }
        public string GuidSource { get; set; }
        public string GuidDestination { get; set; }
    }
}
