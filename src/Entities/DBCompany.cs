/*
 * Plain holder of four settable strings, a metadata and a content value for each of two groups.
 */
namespace SQLStorage.Entities
{
    public class DBCompany
    {
        public string DBDocumentMetadata { get; set; }
        public string DBDocumentContent { get; set; }
        public string DBOtherMetadata { get; set; }
        public string DBOtherContent { get; set; }

        public DBCompany()
        {
        }

    }
}
