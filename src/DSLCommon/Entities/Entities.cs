/*
 * Transfer objects for linking one document to another with an application type and comment, and
 * for naming a storage index with its alias and RFC.
 */
namespace DSLCommon.Entities
{
    public class DocumentRefGeneric
    {
        public string guidRelacionado { get; set; }
        public string guidPertence { get; set; }
        public string guidDocument { get; set; }
        public string applicationType { get; set; }
        public string comment { get; set; }
        /// <summary>
        /// Held as an int, not a bool.
        /// </summary>
        public int forceSetReference { get; set; }
        public string forceTypeExp { get; set; }
    }

    public class StorageBasicInfo
    {
        public string guidIndex { get; set; }
        public string aliasIndex { get; set; }
        public string RFC { get; set; }
    }
}
