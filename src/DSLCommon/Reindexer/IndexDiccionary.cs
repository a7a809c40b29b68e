/*
 * Process-wide record of reindexing status text, keyed by index name and held in a concurrent
 * dictionary.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace DSLCommon.Reindexer
{
    public static class IndexDiccionary
    {
        private static readonly ConcurrentDictionary<string, string> _regIndex = new ConcurrentDictionary<string, string>();

        public static void setValueDictionaryRegIndex(string index, string value)
        {
            // The indexer adds or overwrites, so each index keeps only its latest value.
            _regIndex[index] = value;
        }

        public static string getStatusDictionaryRegIndex()
        {
            // Example: entries b=2 and a=1 render as a|1;b|2; because entries are sorted by key
            // before joining.
            return string.Concat(_regIndex.OrderBy(e => e.Key).Select(e => e.Key + "|" + e.Value + ";"));
        }
    }
}
