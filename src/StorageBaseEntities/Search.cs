/*
 * Simple types for searching: a page range, rows of a query result with their total hit count, and
 * name/value index terms such as those DocumentMetaData reads from JSON.
 */
using System.Collections.Generic;

namespace StorageBaseEntities
{
    public class Paging
    {
        public Paging()
        {
        }

        public Paging(int from, int to)
        {
            beginRange = from;
            endRange = to;
        }

        public int beginRange { get; set; }
        public int endRange { get; set; }
    }

    public enum SortFieldType
    {
        Text
    }

    public enum IndexSortDataType
    {
        Guid
    }

    public enum SearcherParamType
    {
    }

    public class QueryViewerRows
    {
        /// <summary>
        /// Initialized so a result without rows holds an empty list rather than null.
        /// </summary>
        public List<string> rows { get; set; } = new List<string>();
        public int totalHits { get; set; }
    }

    public class IndexTerm
    {
        public IndexTerm()
        {
        }

        public IndexTerm(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
